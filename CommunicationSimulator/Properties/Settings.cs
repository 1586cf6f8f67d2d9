using System.Configuration;

namespace CommunicationSimulator.Properties
{
    /// <summary>The main window's position and size, kept per user (user.config) between runs.</summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("100, 100")]
        public Point MainForm_Location
        {
            get => (Point)this[nameof(MainForm_Location)];
            set => this[nameof(MainForm_Location)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("1200, 800")]
        public Size MainForm_Size
        {
            get => (Size)this[nameof(MainForm_Size)];
            set => this[nameof(MainForm_Size)] = value;
        }
    }
}
