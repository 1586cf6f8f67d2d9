/*
 * Property-grid editors for the AI settings: a converter that blocks typing, a modal API-key
 * dialog, and a button that opens MCP setup. Each editor finds its AiAgentWindow through
 * AiAgentGridEditors and returns the value unchanged when no window is registered. The key dialog
 * writes straight into the window's configuration and then has the window apply and announce the
 * change. The value it hands back to the grid is the key status, not the key.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Design;

namespace CommunicationSimulator;

/// <summary>
/// Refusing every source type stops the grid from parsing typed text into this value, so it changes
/// only through the editor.
/// </summary>
public sealed class AiKeyStatusConverter : StringConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => false;
}

public sealed class AiApiKeyEditor : UITypeEditor
{
    public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext? context) => UITypeEditorEditStyle.Modal;

    public override object? EditValue(ITypeDescriptorContext? context, IServiceProvider? provider, object? value)
    {
        var window = AiAgentGridEditors.Find(context);
        if (window == null) return value;
        using var dialog = new Form
        {
            Text = "AI provider API key",
            Width = 530,
            Height = 180,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            FormBorderStyle = FormBorderStyle.FixedDialog
        };
        var key = new TextBox { Dock = DockStyle.Top, UseSystemPasswordChar = true, Text = window.Configuration.AI_ApiKey, Margin = new(8) };
        var remember = new CheckBox
        {
            Text = "Remember API key",
            AutoSize = true,
            Left = 12,
            Top = 38,
            Checked = window.Configuration.AI_RememberKey
        };
        using var rememberHint = new ToolTip();
        rememberHint.SetToolTip(remember, "Save this provider key in Windows Credential Manager. Checked by default; uncheck to remove the stored key when you press OK.");
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40 };
        var get = new Button { Text = "Get API key", AutoSize = true };
        // Starts the provider's key page through the shell so that the default handler opens the
        // URL.
        get.Click += (_, _) => Process.Start(new ProcessStartInfo(AiProviderClient.KeyWebsite(window.Configuration.AI_Provider)) { UseShellExecute = true });
        var forget = new Button { Text = "Forget stored key", AutoSize = true };
        var save = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        // Forget deletes the stored key and closes with OK, so the caller returns the refreshed
        // status without the user pressing OK.
        forget.Click += (_, _) =>
        {
            AiKeyVault.Forget(window.Configuration.AI_Provider);
            window.Configuration.AI_RememberKey = false;
            key.Clear();
            window.NotifyConfigurationChanged();
            dialog.DialogResult = DialogResult.OK;
            dialog.Close();
        };
        // There is no Close call here, because the button's DialogResult ends the modal loop after
        // this handler runs.
        save.Click += (_, _) =>
        {
            window.Configuration.AI_ApiKey = key.Text.Trim();
            window.Configuration.AI_RememberKey = remember.Checked;
            // The key and remember flag are set first, so ApplyConfiguration sees them when told
            // that the key property changed.
            window.ApplyConfiguration(nameof(AiConfiguration.AI_ApiKey));
            window.NotifyConfigurationChanged();
        };
        actions.Controls.AddRange(new Control[] { get, forget, save, cancel });
        dialog.Controls.Add(remember);
        dialog.Controls.Add(key);
        dialog.Controls.Add(actions);
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        // On OK the grid gets AI_ApiKeyStatus, so the cell never shows the key itself; Cancel
        // keeps the old value.
        return dialog.ShowDialog() == DialogResult.OK ? window.Configuration.AI_ApiKeyStatus : value;
    }
}

public sealed class AiMcpSetupEditor : UITypeEditor
{
    public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext? context) => UITypeEditorEditStyle.Modal;
    public override object? EditValue(ITypeDescriptorContext? context, IServiceProvider? provider, object? value)
    {
        AiAgentGridEditors.Find(context)?.ShowMcpSetup();
        return value;
    }
}
