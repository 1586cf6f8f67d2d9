using System;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Common;
using System.Drawing;

namespace Common_UI
{
    public class Common_UI
    {
        /// <summary>
        /// Shows an editor for this <see cref="Common.DeviceCommands"/>.
        /// </summary>
        public class DeviceCommandsEditorUI : UITypeEditor
        {
            /// <summary>
            /// This type of UIEditor needs a modal dialog box
            /// </summary>
            /// <param name="context">An System.ComponentModel.ITypeDescriptorContext that can be used to gain additional context information.</param>
            /// <returns>A System.Drawing.Design.UITypeEditorEditStyle value that indicates the style of editor used by EditValue method. If the System.Drawing.Design.UITypeEditor does not support this method, then GetEditStyle will return System.Drawing.Design.UITypeEditorEditStyle.None.</returns>
            public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
            {

                return UITypeEditorEditStyle.Modal;
            }

            /// <summary>
            /// Override the Edit function
            /// </summary>
            /// <param name="context">An System.ComponentModel.ITypeDescriptorContext that can be used to gain additional context information.</param>
            /// <param name="provider">A service provider object through which editing services may be obtained.</param>
            /// <param name="value">An instance of the value being edited.</param>
            /// <returns>The new value of the object. If the value of the object has not changed, this should return the same object it was passed.</returns>
            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                IWindowsFormsEditorService edSvc = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));

                if (edSvc == null)
                    return value;

                DeviceCommandsEditorDockableWindow editor = new DeviceCommandsEditorDockableWindow();

                // Make a copy in case the user cancels.
                editor.DeviceCommands = new DeviceCommands((DeviceCommands)value);

                edSvc.ShowDialog(editor);
                if (editor.DialogResult == DialogResult.OK)
                {
                    value = editor.DeviceCommands;
                }

                return value;
            }
        }

        /// <summary>
        /// Provides a UITypeEditor view for the Memo text box
        /// </summary>
        public class MemoEditorUI : UITypeEditor
        {
            /// <summary>
            /// Defines the type of UI Editor (use a modal dialog box)
            /// </summary>
            /// <param name="context">An System.ComponentModel.ITypeDescriptorContext that can be used to gain additional context information.</param>
            /// <returns>A System.Drawing.Design.UITypeEditorEditStyle value that indicates the style of editor used by EditValue method. If the System.Drawing.Design.UITypeEditor does not support this method, then GetEditStyle will return System.Drawing.Design.UITypeEditorEditStyle.None.</returns>
            public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
            {
                return UITypeEditorEditStyle.Modal;
            }

            /// <summary>
            /// Edit (actually create, open the Editor)
            /// </summary>
            /// <param name="context">An System.ComponentModel.ITypeDescriptorContext that can be used to gain additional context information.</param>
            /// <param name="provider">A service provider object through which editing services may be obtained.</param>
            /// <param name="value">An instance of the value being edited.</param>
            /// <returns>The new value of the object. If the value of the object has not changed, this should return the same object it was passed.</returns>
            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                IWindowsFormsEditorService edSvc = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));

                if (edSvc == null)
                    return value;

                MemoEditor objMemoEditor = new MemoEditor();
                objMemoEditor.NoteText = (string)((string)value ?? "").Clone();
                edSvc.ShowDialog(objMemoEditor);

                if (objMemoEditor.DialogResult == DialogResult.OK)
                    return objMemoEditor.NoteText;

                return value;
            }
        }

        /// <summary>
        /// This is a UI Editor for the ComPort property
        /// </summary>
        public class ComPortEditorUI : UITypeEditor
        {
            /// <summary>
            /// Defines the type of UI Editor (use a modal dialog box)
            /// </summary>
            /// <param name="context">An System.ComponentModel.ITypeDescriptorContext that can be used to gain additional context information.</param>
            /// <returns>A System.Drawing.Design.UITypeEditorEditStyle value that indicates the style of editor used by EditValue method. If the System.Drawing.Design.UITypeEditor does not support this method, then GetEditStyle will return System.Drawing.Design.UITypeEditorEditStyle.None.</returns>
            public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
            {
                return UITypeEditorEditStyle.Modal;
            }

            /// <summary>
            /// Edit (actually create, open the Editor)
            /// </summary>
            /// <param name="context">An System.ComponentModel.ITypeDescriptorContext that can be used to gain additional context information.</param>
            /// <param name="provider">A service provider object through which editing services may be obtained.</param>
            /// <param name="value">An instance of the value being edited.</param>
            /// <returns>The new value of the object. If the value of the object has not changed, this should return the same object it was passed.</returns>
            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                IWindowsFormsEditorService edSvc = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));

                if (edSvc == null)
                    return value;

                ComPortSelector objComPortSelector = new ComPortSelector();
                edSvc.ShowDialog(objComPortSelector);

                if (objComPortSelector.DialogResult == DialogResult.OK && objComPortSelector.SelectedComPort != "")
                    return objComPortSelector.SelectedComPort;

                return value;
            }
        }

        public class CanDeviceSelectorUI : UITypeEditor
        {
            public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) => UITypeEditorEditStyle.Modal;

            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                if (provider.GetService(typeof(IWindowsFormsEditorService)) is not IWindowsFormsEditorService editor)
                    return value;
                using var selector = new CanDeviceSelector(value as string);
                editor.ShowDialog(selector);
                return selector.DialogResult == DialogResult.OK && selector.SelectedDevice != null ? selector.SelectedDevice.HardwareID : value;
            }
        }

        /// <summary>
        /// This is a UI Editor for an IP Address
        /// </summary>
        public class LocalIPEditorUI : UITypeEditor
        {
            private IWindowsFormsEditorService mEditorService;

            public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
            {
                return UITypeEditorEditStyle.DropDown;
            }

            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                mEditorService = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
                if (mEditorService == null)
                    return value;

                var listBox = new ListBox { BorderStyle = BorderStyle.None };

                listBox.Items.Add("0.0.0.0");

                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus == OperationalStatus.Up || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback) // Mono reports lo as Unknown
                    {
                        foreach (var ipInfo in networkInterface.GetIPProperties().UnicastAddresses)
                        {
                            if (ipInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                listBox.Items.Add(ipInfo.Address.ToString());
                            }
                        }
                    }
                }

                listBox.Height = Math.Min(listBox.Items.Count * listBox.ItemHeight + 2, 200);

                listBox.SelectedIndexChanged += (s, e) =>
                {
                    if (listBox.SelectedItem != null)
                    {
                        value = listBox.SelectedItem.ToString();
                    }
                    mEditorService.CloseDropDown();
                };

                mEditorService.DropDownControl(listBox);

                return value;
            }
        }
    }

    /// <summary>
    /// Provides methods for creating common modal dialog boxes.
    /// </summary>
    public static class Dialogs
    {
        /// <summary>
        /// Creates an input box for getting user input - use instead of VB InputBox function.
        /// </summary>
        /// <param name="title">The title for the modal dialog box.</param>
        /// <param name="promptText">The prompt text that explains what is expected of the user.</param>
        /// <param name="value">The value to be presented to the user for correction, consideration and/or alteration.</param>
        /// <returns></returns>
        public static DialogResult InputBox(string title, string promptText, ref string value)
        {
            Form form = new Form();
            Label label = new Label();
            TextBox textBox = new TextBox();
            Button buttonOk = new Button();
            Button buttonCancel = new Button();

            form.Text = title;
            label.Text = promptText;
            textBox.Text = value;
            buttonOk.Text = "OK";
            buttonCancel.Text = "Cancel";

            buttonOk.DialogResult = DialogResult.OK;
            buttonCancel.DialogResult = DialogResult.Cancel;

            label.SetBounds(9, 20, 372, 13);
            textBox.SetBounds(12, 36, 372, 20);
            buttonOk.SetBounds(228, 72, 75, 23);
            buttonCancel.SetBounds(309, 72, 75, 23);

            label.AutoSize = true;
            textBox.Anchor = textBox.Anchor | AnchorStyles.Right;
            buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            form.ClientSize = new Size(396, 107);
            form.Controls.AddRange(new Control[] { label, textBox, buttonOk, buttonCancel });
            form.ClientSize = new Size(Math.Max(300, label.Right + 10), form.ClientSize.Height);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.AcceptButton = buttonOk;
            form.CancelButton = buttonCancel;

            DialogResult dialogResult = form.ShowDialog();
            value = textBox.Text;
            return dialogResult;
        }
    }

    public static class RandomTokenMenu
    {
        public static ContextMenuStrip Attach(Control control)
        {
            var menu = new ContextMenuStrip();
            int start = 0, length = 0; string selection = "";
            Func<string> selected = () => control is ComboBox c ? c.SelectedText : ((TextBoxBase)control).SelectedText;
            Action<string> replace = value => {
                if (control is ComboBox c) { c.Select(start, length); c.SelectedText = value; }
                else { var t = (TextBoxBase)control; t.Select(start, length); t.SelectedText = value; }
            };
            var cut = menu.Items.Add("Cut", null, (s, e) => { var text = selection; if (text.Length > 0) { Clipboard.SetText(text); replace(""); } });
            var copy = menu.Items.Add("Copy", null, (s, e) => { if (selection.Length > 0) Clipboard.SetText(selection); });
            menu.Items.Add("Paste", null, (s, e) => { if (Clipboard.ContainsText()) replace(Clipboard.GetText()); });
            menu.Items.Add(new ToolStripSeparator());
            var floating = menu.Items.Add("Insert Random Float");
            var integer = menu.Items.Add("Insert Random Integer");
            floating.Click += (s, e) => Edit(control, selection, false, replace);
            integer.Click += (s, e) => Edit(control, selection, true, replace);
            menu.Opening += (s, e) => {
                start = control is ComboBox co ? co.SelectionStart : ((TextBoxBase)control).SelectionStart;
                length = control is ComboBox co2 ? co2.SelectionLength : ((TextBoxBase)control).SelectionLength;
                selection = selected();
                cut.Enabled = copy.Enabled = length > 0;
                floating.Text = length > 0 ? "Replace with Random Float" : "Insert Random Float";
                integer.Text = length > 0 ? "Replace with Random Integer" : "Insert Random Integer";
                bool numeric = length == 0 || (System.Text.RegularExpressions.Regex.IsMatch(selection,
                    @"^-?\d+(?:\.\d+)?$") && double.TryParse(selection, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double number) && !double.IsInfinity(number));
                floating.Enabled = numeric;
                integer.Enabled = numeric && (length == 0 || int.TryParse(selection, System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out _));
            };
            control.ContextMenuStrip = menu;
            control.Disposed += (s, e) => menu.Dispose();
            return menu;
        }

        private static void Edit(Control owner, string selection, bool integer, Action<string> replace)
        {
            using var dialog = new Form { Text = integer ? "Random Integer" : "Random Float", ClientSize = new System.Drawing.Size(330, 175), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
            static Label P(string t, int y) => new Label { Text = t, Left = 15, Top = y + 3 };
            TextBox center = new TextBox { Text = selection.Length == 0 ? "100" : selection, Left = 145, Top = 15, Width = 165 };
            TextBox band = new TextBox { Text = "2", Left = 145, Top = 48, Width = 165 };
            NumericUpDown decimals = new NumericUpDown { Minimum = 0, Maximum = 8, Value = selection.Contains(".") ? Math.Min(8, selection.Length - selection.IndexOf('.') - 1) : 2, Left = 145, Top = 81, Width = 165, Enabled = !integer };
            dialog.Controls.AddRange(new Control[] { P("Center", 15), center, P("Variation (±)", 48), band, P("Decimal places", 81), decimals });
            var ok = new Button { Text = "OK", Left = 145, Top = 130 };
            var cancel = new Button { Text = "Cancel", Left = 235, Top = 130, DialogResult = DialogResult.Cancel };
            using var tips = new ToolTip();
            tips.SetToolTip(center, "Center value for the random token");
            tips.SetToolTip(band, "Non-negative variation below and above the center");
            tips.SetToolTip(decimals, "Decimal places for random floats (0 to 8)");
            tips.SetToolTip(ok, "Insert or replace the selected text with the random token");
            tips.SetToolTip(cancel, "Cancel without changing the text");
            dialog.Controls.AddRange(new Control[] { ok, cancel });
            dialog.AcceptButton = ok; dialog.CancelButton = cancel;
            ok.Click += (s, e) => {
                if (!TryCreateToken(center.Text, band.Text, integer, (int)decimals.Value, out string token))
                {
                    MessageBox.Show(dialog, "Enter a valid center and a non-negative variation using a decimal point. Integer values and their bounds must fit a 32-bit integer.", "Invalid random value");
                    return;
                }
                replace(token);
                dialog.DialogResult = DialogResult.OK;
            };
            dialog.ShowDialog(owner.FindForm());
        }

        public static bool TryCreateToken(string center, string band, bool integer, int decimals, out string token)
        {
            token = null;
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            if (!System.Text.RegularExpressions.Regex.IsMatch(center, integer ? @"^-?\d+$" : @"^-?\d+(?:\.\d+)?$") ||
                !System.Text.RegularExpressions.Regex.IsMatch(band, integer ? @"^\d+$" : @"^\d+(?:\.\d+)?$") ||
                decimals < 0 || decimals > 8) return false;
            if (!double.TryParse(center, System.Globalization.NumberStyles.Float, culture, out double middle) ||
                !double.TryParse(band, System.Globalization.NumberStyles.Float, culture, out double margin) ||
                double.IsInfinity(middle) || double.IsInfinity(margin) ||
                double.IsInfinity(middle - margin) || double.IsInfinity(middle + margin)) return false;
            if (integer && (margin > int.MaxValue || middle < int.MinValue || middle > int.MaxValue ||
                middle - margin < int.MinValue || middle + margin > int.MaxValue))
                return false;
            token = integer
                ? "%RandomIntegerBand(" + center + "," + band + "," + band + ")%"
                : "%RandomFloatBand(" + center + "," + band + "," + band + "," + decimals + ")%";
            return true;
        }
    }

  public class CanDeviceSelector : Form
    {
        private System.Windows.Forms.Timer mRefresh;
        private bool scanning, closing;
        private readonly string savedIdentity;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListBox listBox1;
        private readonly System.Windows.Forms.Button select = new()
        {
            Text = "Select",
            Dock = System.Windows.Forms.DockStyle.Right,
            Width = 85,
            Enabled = false
        };

        private readonly System.Windows.Forms.Label status = new()
        {
            Dock = System.Windows.Forms.DockStyle.Bottom,
            Height = 65,
            AutoEllipsis = true
        };

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public CanCommunication.CanDeviceDescriptor SelectedDevice => listBox1.SelectedItem as CanCommunication.CanDeviceDescriptor;

        public CanDeviceSelector()
            : this(null)
        {
        }

        public CanDeviceSelector(string identity)
        {
            savedIdentity = identity;
            InitializeComponent();
            Width = 620;

            var actions = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 35 };
            var cancel = new System.Windows.Forms.Button
            {
                Text = "Cancel",
                Dock = System.Windows.Forms.DockStyle.Right,
                Width = 85,
                DialogResult = System.Windows.Forms.DialogResult.Cancel
            };
            actions.Controls.Add(select);
            actions.Controls.Add(cancel);
            Controls.Add(status);
            Controls.Add(actions);
            listBox1.DisplayMember = "DeviceFriendlyName";
            select.Click += (s, e) =>
            {
                if (SelectedDevice != null)
                {
                    DialogResult = System.Windows.Forms.DialogResult.OK;
                    Close();
                }
            };
            listBox1.DoubleClick += (s, e) =>
            {
                if (SelectedDevice != null)
                    select.PerformClick();
            };
            AcceptButton = select;
            CancelButton = cancel;
        }
        private void listBox1_SelectedValueChanged(object sender, EventArgs e)
        {
            select.Enabled = SelectedDevice != null;
        }

        private void ComPortSelector_Load(object sender, EventArgs e)
        {
            components ??= new System.ComponentModel.Container();
			mRefresh = new System.Windows.Forms.Timer(components) { Interval = 1500 };
            mRefresh.Tick += Refresh_Tick;
            mRefresh.Start();
            Refresh_Tick(this, EventArgs.Empty);
        }
        private async void Refresh_Tick(object sender, EventArgs e)
        {
            if (scanning || closing) return;
            scanning = true;
            string identity = SelectedDevice == null ? savedIdentity : SelectedDevice.HardwareID;
            try
            {
                var result = await System.Threading.Tasks.Task.Run(CanCommunication.CanDeviceRegistry.Discover);
                if (closing || IsDisposed) return;
                listBox1.DataSource = result.Devices;
                listBox1.SelectedItem = result.Devices.FirstOrDefault(d => d.HardwareID == identity || d.HardwareID == "intrepid:" + identity);
                status.Text = result.Devices.Count == 0 ? "No CAN adapters found. Connect an adapter and install its driver." : "Select an adapter, then choose Select.";
            }
            catch (Exception ex)
            {
                if (!closing && !IsDisposed) status.Text = ex.Message;
            }
            finally
            {
                scanning = false;
            }
        }

        private void ComPortSelector_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            closing = true;
            mRefresh?.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // listBox1
            // 
            this.listBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listBox1.FormattingEnabled = true;
            this.listBox1.Location = new System.Drawing.Point(0, 0);
            this.listBox1.Name = "listBox1";
            this.listBox1.Size = new System.Drawing.Size(199, 290);
            this.listBox1.TabIndex = 0;
            this.listBox1.SelectedValueChanged += new System.EventHandler(this.listBox1_SelectedValueChanged);
            // 
            // CanDeviceSelector
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(199, 290);
            this.Controls.Add(this.listBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "CanDeviceSelector";
            this.Text = "Can Device Selector";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ComPortSelector_FormClosing);
            this.Load += new System.EventHandler(this.ComPortSelector_Load);
            this.ResumeLayout(false);
        }
    }

    /// <summary>
    /// This is a dialog box for selecting a Com Port
    /// </summary>
    public class ComPortSelector : Form
    {
        private System.Windows.Forms.Timer mRefresh;
        private string[] mCurrentComPorts;


        /// <summary>
        /// This contains the selected Com Port name
        /// </summary>
        public string SelectedComPort = "";

        public ComPortSelector()
        {
            InitializeComponent();

            // Fill the listBox
            mCurrentComPorts = SerialPort.GetPortNames();
            NumericComparer comparer = new NumericComparer();
            Array.Sort(mCurrentComPorts, comparer);
            listBox1.Items.AddRange(mCurrentComPorts);
        }

        /// <summary>
        /// The selected value changed handler for setting the current Com Port name
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void listBox1_SelectedValueChanged(object sender, EventArgs e)
        {
            this.SelectedComPort = listBox1.SelectedItem.ToString();
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// The Load handler, Create the Timer and start it
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ComPortSelector_Load(object sender, EventArgs e)
        {
            mRefresh = new System.Windows.Forms.Timer();
            mRefresh.Interval = 300;
            mRefresh.Tick += new EventHandler(Refresh_Tick);
            mRefresh.Start();
        }

        /// <summary>
        /// The Refresh tick handler for refreshing the list of comm ports when COMPort.GetPortNames changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Refresh_Tick(object sender, EventArgs e)
        {
            // Check for changes
            string[] newComPorts = SerialPort.GetPortNames();
            if (listBox1.Items.Count != newComPorts.Length) // different length so clear and repopulate
            {
                mCurrentComPorts = newComPorts;
                NumericComparer comparer = new NumericComparer();
                Array.Sort(mCurrentComPorts, comparer);
                listBox1.Items.Clear();
                listBox1.Items.AddRange(mCurrentComPorts);
            }
            mRefresh.Start();
        }

        /// <summary>
        /// Stop the Timer on form close so the event of losing a selected device doesn't cause errors
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ComPortSelector_FormClosing(object sender, FormClosingEventArgs e)
        {
            mRefresh.Stop();
        }

        #region Set up by Designer

        // VS generated code.
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ListBox listBox1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Do not modify this method with the code editor or regenerate it with Visual Studio's Forms editor!
        /// Make changes in the Forms editor only.
        /// </summary>
        private void InitializeComponent()
        {
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // listBox1
            // 
            this.listBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listBox1.FormattingEnabled = true;
            this.listBox1.Location = new System.Drawing.Point(0, 0);
            this.listBox1.Name = "listBox1";
            this.listBox1.Size = new System.Drawing.Size(128, 301);
            this.listBox1.TabIndex = 0;
            this.listBox1.SelectedValueChanged += new System.EventHandler(this.listBox1_SelectedValueChanged);
            // 
            // ComPortSelector
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(128, 301);
            this.Controls.Add(this.listBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "ComPortSelector";
            this.Text = "Com Port Selector";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ComPortSelector_FormClosing);
            this.Load += new System.EventHandler(this.ComPortSelector_Load);
            this.ResumeLayout(false);
        }

        #endregion Set up by Designer
    }
}
