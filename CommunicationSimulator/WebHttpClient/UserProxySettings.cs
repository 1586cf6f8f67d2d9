using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WebHttpClient;

/// <summary>The current user's WinINet proxy settings (HKCU Internet Settings), read before and restored after the sniffer.</summary>
public sealed class UserProxySettings
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    public bool Enabled { get; set; }
    public string Server { get; set; } = "";
    public string Bypass { get; set; } = "";
    public string AutoConfigUrl { get; set; } = "";

    public static UserProxySettings Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Key);
        return new() { Enabled = Convert.ToInt32(key?.GetValue("ProxyEnable") ?? 0) != 0, Server = key?.GetValue("ProxyServer") as string ?? "",
            Bypass = key?.GetValue("ProxyOverride") as string ?? "", AutoConfigUrl = key?.GetValue("AutoConfigURL") as string ?? "" };
    }

    public void Write()
    {
        using (var key = Registry.CurrentUser.CreateSubKey(Key))
        {
            key.SetValue("ProxyEnable", Enabled ? 1 : 0, RegistryValueKind.DWord);
            foreach (var (name, value) in new[] { ("ProxyServer", Server), ("ProxyOverride", Bypass), ("AutoConfigURL", AutoConfigUrl) })
                if (string.IsNullOrEmpty(value)) key.DeleteValue(name, false); else key.SetValue(name, value);
        }
        if (OperatingSystem.IsWindows()) { InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0); InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0); } // settings changed, refresh
    }

    [DllImport("wininet.dll")] static extern bool InternetSetOption(IntPtr handle, int option, IntPtr buffer, int length);
}
