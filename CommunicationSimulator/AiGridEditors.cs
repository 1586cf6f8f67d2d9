/*
 * Drop-down editor that lists model IDs fetched from the agent window. The list opens at once with
 * a placeholder while an async load fills it in. A pick is accepted only after the load has
 * succeeded. Closing the drop-down cancels the load and returns either the pick or the original
 * value.
 */
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;

namespace CommunicationSimulator;

public sealed class AiModelEditor : UITypeEditor
{
    public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext? context) => UITypeEditorEditStyle.DropDown;
    public override object? EditValue(ITypeDescriptorContext? context, IServiceProvider? provider, object? value)
    {
        var window = AiAgentGridEditors.Find(context);
        if (provider?.GetService(typeof(IWindowsFormsEditorService)) is not IWindowsFormsEditorService service || window == null) return value;
        using var cancellation = new CancellationTokenSource();
        using var list = new ListBox { Width = 360, Height = 190, IntegralHeight = false };
        // Stays the original value unless a model is clicked or chosen with Enter.
        object? selected = value;
        // Keeps the placeholder, empty-result and error texts from being picked.
        bool ready = false;
        list.Items.Add("Loading models...");
        list.Click += (_, _) =>
        {
            if (ready && list.SelectedItem is string id)
            {
                selected = id;
                service.CloseDropDown();
            }
        };
        list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && ready && list.SelectedItem is string id)
            {
                selected = id;
                service.CloseDropDown();
            }
        };
        async Task LoadAsync()
        {
            try
            {
                var models = await window.GetModelsAsync(cancellation.Token);
                // The drop-down may have closed during the await, and the list would then be
                // disposed.
                if (list.IsDisposed || cancellation.IsCancellationRequested) return;
                list.Items.Clear();
                if (models.Length == 0)
                {
                    list.Items.Add("No recommended models available; type an ID.");
                    return;
                }
                list.Items.AddRange(models);
                ready = true;
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                if (!list.IsDisposed && !cancellation.IsCancellationRequested)
                {
                    list.Items.Clear();
                    list.Items.Add(error.Message);
                }
            }
        }
        // The load is not awaited, since DropDownControl returns only when the drop-down closes;
        // the load fills the list in the meantime.
        _ = LoadAsync();
        service.DropDownControl(list);
        // Stops a load that is still running once the user is done.
        cancellation.Cancel();
        return selected;
    }
}
