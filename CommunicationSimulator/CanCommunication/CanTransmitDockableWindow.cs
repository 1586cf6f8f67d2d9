/*
 * Shows an editable, dockable grid of CAN transmit messages whose rows bind to CanTxMessage
 * objects and whose row list is edited through the CanTxMessages collection of the assigned
 * CanBus. The constructor builds every column in code and links each one to a message property by
 * DataPropertyName; the combo-box columns list enum members by their Description text and store
 * the member name. CellBeginEdit records the bus's MessageIDRenderType in editingIdFormat, and
 * ParseMessageId later uses that value, while CellFormatting uses the live setting to render
 * message IDs and single-byte data. Picking a signal from the ID column's browser fills in the row
 * and then calls GenerateDefaultTransmitData. The toolbar and the right-click menu delete, move
 * and duplicate rows, and closing the window only hides it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using CanCommunication.CommonForms;
using Common;
using WeifenLuo.WinFormsUI.Docking;

namespace CanCommunication
{
    public partial class CanTransmitDockableWindow : DockContent
    {
        /// <summary>
        /// May be null until a bus is assigned; every handler that reads the render type then falls
        /// back to CanBusDataType.RawHex.
        /// </summary>
        private CanBus canBus;
        /// <summary>
        /// Render type captured when a cell edit begins, so text typed in one number format is
        /// parsed in that same format even if the setting changes before the edit is committed.
        /// </summary>
        private CanBusDataType editingIdFormat;
        /// <summary>
        /// Exposes the grid so that callers can bind a data source or read rows; the toolbar
        /// handlers below also reach the grid through this property.
        /// </summary>
        public DataGridView DataGridView => dataGridView_CanBusTransmit;

        /// <summary>
        /// Hidden from designer serialization so the forms designer never writes a runtime bus
        /// reference into InitializeComponent.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public CanBus CanBus
        {
            get => canBus;
            set
            {
                // Detaching from the previous bus keeps a bus that has been replaced from
                // repainting this window.
                if(canBus != null)
                    canBus.MessageIDRenderTypeChanged -= CanBus_MessageIDRenderTypeChanged;
                canBus = value;
                if(canBus != null)
                {
                    // Removing the handler before adding it leaves at most one subscription, even
                    // when the same bus is assigned twice.
                    canBus.MessageIDRenderTypeChanged -= CanBus_MessageIDRenderTypeChanged;
                    canBus.MessageIDRenderTypeChanged += CanBus_MessageIDRenderTypeChanged;
                }
            }
        }

        /// <summary>
        /// Both columns are drawn through CellFormatting, which depends on the render type: IDs are
        /// formatted with it, and single-byte data is shown as hex only under RawHex. Invalidating
        /// them makes the new setting appear without rebuilding any rows.
        /// </summary>
        private void CanBus_MessageIDRenderTypeChanged(object sender, EventArgs e)
        {
            dataGridView_CanBusTransmit.InvalidateColumn(dataGridView_CanBusTransmit.Columns["MESSAGEID"].Index);
            dataGridView_CanBusTransmit.InvalidateColumn(dataGridView_CanBusTransmit.Columns["DATA"].Index);
        }

        #region Constructor ------------------------------------------------------------------
        public CanTransmitDockableWindow()
        {
            InitializeComponent();
            PikaIcons.Watch(this);
            // The fallback matches the RawHex default used in CellFormatting, so text is parsed in
            // the same format it was displayed in.
            dataGridView_CanBusTransmit.CellBeginEdit += (s, e) => editingIdFormat = canBus == null ? CanBusDataType.RawHex : canBus.MessageIDRenderType;
            dataGridView_CanBusTransmit.CellParsing += ParseMessageId;
            // The bus may outlive this window, so the handler is detached on dispose to stop the
            // bus from invalidating columns of a disposed grid.
            Disposed += (s, e) =>
            {
                if(canBus != null)
                    canBus.MessageIDRenderTypeChanged -= CanBus_MessageIDRenderTypeChanged;
            };
            // Without this, binding a data source would add a column for every public property of
            // the bound items next to the hand-built columns below.
            dataGridView_CanBusTransmit.AutoGenerateColumns = false;
            // A fixed-width font keeps the hyphen-separated byte groups and the ID text lined up
            // from row to row.
            dataGridView_CanBusTransmit.DefaultCellStyle.Font = new Font("Courier New", 8.0f);

            //------------------------------------------------------
            // C# Column
            //------------------------------------------------------
            DataGridViewTextBoxColumn CanChannelColumn = new DataGridViewTextBoxColumn();
            // Column Name strings are the keys used by every Columns["..."] lookup in this class,
            // so renaming one here breaks those lookups.
            CanChannelColumn.Name = "CHANNELNUMBER";
            CanChannelColumn.HeaderText = "C#";
            CanChannelColumn.ToolTipText = "Channel number of CAN device to send message out.";
            CanChannelColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            CanChannelColumn.Width = 30;
            // ChannelNumber holds text; the ID button handler parses it with int.TryParse before
            // opening the channel browser.
            CanChannelColumn.DataPropertyName = "ChannelNumber"; // This is the datasource property's name.
            dataGridView_CanBusTransmit.Columns.Add(CanChannelColumn);
            // Only the channel column is checked, and only once a bus exists and the row is not
            // the new-row placeholder. Example: with AvailableChannels {1, 2}, typing 3 cancels
            // the commit, keeps the cell in edit, and sets the row error to "Choose an available
            // CAN channel: 1, 2". A valid entry clears that error text.
            dataGridView_CanBusTransmit.CellValidating += (s,e) =>
            {
                if(dataGridView_CanBusTransmit.Columns[e.ColumnIndex].Name != "CHANNELNUMBER" || canBus == null || e.RowIndex == dataGridView_CanBusTransmit.NewRowIndex) return;
                if(!int.TryParse(Convert.ToString(e.FormattedValue), out int channel) || !canBus.AvailableChannels.Contains(channel))
                {
                    e.Cancel = true;
                    dataGridView_CanBusTransmit.Rows[e.RowIndex].ErrorText = "Choose an available CAN channel: " + string.Join(", ", canBus.AvailableChannels.Select(c => c.ToString()).ToArray());
                    return;
                }
                dataGridView_CanBusTransmit.Rows[e.RowIndex].ErrorText = "";
            };

            //------------------------------------------------------
            // Message ID Column
            //------------------------------------------------------
            DataGridViewTextButtonColumn messageIdColumn = new DataGridViewTextButtonColumn();
            messageIdColumn.Name = "MESSAGEID";
            messageIdColumn.HeaderText = "ID";
            messageIdColumn.ToolTipText = "Message ID uses Settings > CAN Settings > Number format; h forces hex, d: forces decimal, and trailing x denotes an extended ID";
            messageIdColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            messageIdColumn.Width = 120;
            // Runs when the button inside an ID cell is clicked. If the row's channel text is not
            // a whole number, nothing happens. Otherwise a CanChannelBrowser is shown modally, and
            // when the user picks a signal, its message ID, data type, DLC, start bit, byte order
            // and name are copied onto the bound CanTxMessage. Closing the browser without a
            // selection leaves the row as it was.
            messageIdColumn.ButtonClickHandler = delegate(object o, DataGridViewTextButton.DataGridViewElements.TextButton.TextButtonEventArgs e)
            {
                // Marking the cell dirty raises CurrentCellDirtyStateChanged, whose handler
                // commits pending edits when the current cell is in the MESSAGEID column.
                dataGridView_CanBusTransmit.NotifyCurrentCellDirty(true);
                CanTxMessage currentRow = (CanTxMessage)dataGridView_CanBusTransmit.CurrentRow.DataBoundItem;
                int channelNumber = 0;
                // A row whose channel is blank or not numeric never opens the browser.
                if(int.TryParse(currentRow.ChannelNumber, out channelNumber))
                {
                    CanChannelBrowser canMessageBrowser = new CanChannelBrowser(channelNumber, this.CanBus);
                    canMessageBrowser.ShowDialog();
                    DbcSignalDescriptor canSignalDescriptor = canMessageBrowser.SelectedSignalDescriptor;
                    if(canSignalDescriptor != null)
                    {
                        // The cell text is produced with the same formatter and render type that
                        // CellFormatting uses, so the value shown at once matches what later
                        // repaints show.
                        e.Text = CanMessageIdText.Format(canSignalDescriptor.MessageID, canBus.MessageIDRenderType);
                        e.Handled = true;
                        currentRow.MessageId = canSignalDescriptor.MessageID;
                        currentRow.DataType = canSignalDescriptor.RenderDataTypeStr;
                        currentRow.Dlc = canSignalDescriptor.MessageDescriptor.Dlc;
                        currentRow.StartBit = canSignalDescriptor.StartBit;
                        currentRow.ByteOrder = canSignalDescriptor.ByteOrder;
                        currentRow.Notes = canSignalDescriptor.SignalName;
                        // The signal's bit length is passed as totalBits;
                        // GenerateDefaultTransmitData uses it only to size an empty RawBin
                        // pattern.
                        GenerateDefaultTransmitData(dataGridView_CanBusTransmit, dataGridView_CanBusTransmit.CurrentRow.Index, canSignalDescriptor.Length);
                        // The selection is cleared and the grid redrawn so that the values copied
                        // into the row become visible right away.
                        dataGridView_CanBusTransmit.ClearSelection();
                        dataGridView_CanBusTransmit.Update();
                        dataGridView_CanBusTransmit.Refresh();
                    }
                }
            };
            // Stored IDs go through ParseMessageId on the way in and through CellFormatting on the
            // way out.
            messageIdColumn.DataPropertyName = "MessageId";  // This is the database property's name.
            dataGridView_CanBusTransmit.Columns.Add(messageIdColumn);


            //------------------------------------------------------
            // DataType Column
            //------------------------------------------------------
            DataGridViewComboBoxColumn dataTypeComboBoxColumn = new DataGridViewComboBoxColumn();
            dataTypeComboBoxColumn.Name = "DATATYPE";
            dataTypeComboBoxColumn.HeaderText = "Data Type";
            dataTypeComboBoxColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            dataTypeComboBoxColumn.Width = 100;            
            dataTypeComboBoxColumn.DataPropertyName = "DataType";  // This is the database property's name.
            // Each list entry pairs an enum member's Description text (shown to the user) with its
            // name (stored in the DataType property), so the data type strings compared elsewhere
            // are names such as "RawHex". Distinct drops members that share an underlying value.
            // Every member needs a DescriptionAttribute, because FirstOrDefault returns null for a
            // member without one and reading .Description would then throw.
            dataTypeComboBoxColumn.DataSource = Enum.GetValues(typeof(CanBusDataType)).Cast<CanBusDataType>().Distinct().Select(p => new NameValuePair<string, string> (((DescriptionAttribute)p.GetType().GetField(p.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault()).Description, p.ToString())).ToList();
            dataTypeComboBoxColumn.DisplayMember = "Name";
            dataTypeComboBoxColumn.ValueMember = "Value";
            dataGridView_CanBusTransmit.Columns.Add(dataTypeComboBoxColumn);

            //------------------------------------------------------
            // Function Column
            //------------------------------------------------------
            DataGridViewComboBoxColumn FunctionColumn = new DataGridViewComboBoxColumn();
            FunctionColumn.Name = "FUNCTION";
            FunctionColumn.HeaderText = "Generator";
            FunctionColumn.ToolTipText = "Choose Sine, Square, Sawtooth or Triangle; numeric parameters are Hz,Min,Max. Clone ID copies a received frame.";
            FunctionColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            FunctionColumn.Width = 90;
            FunctionColumn.DataPropertyName = "Function";  // This is the database property's name.
            // Built like the data type list, but without Distinct; the stored names such as
            // "SineWave", "None" and "CloneChannel" are the strings that
            // GenerateDefaultTransmitData compares against.
            FunctionColumn.DataSource = Enum.GetValues(typeof(CanBusTransmitFunction)).Cast<CanBusTransmitFunction>().Select(p => new NameValuePair<string, string> (((DescriptionAttribute)p.GetType().GetField(p.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault()).Description, p.ToString())).ToList();
            FunctionColumn.DisplayMember = "Name";
            FunctionColumn.ValueMember = "Value";
            dataGridView_CanBusTransmit.Columns.Add(FunctionColumn);

            //------------------------------------------------------
            // Data Column
            //------------------------------------------------------
            DataGridViewTextBoxColumn DataColumn = new DataGridViewTextBoxColumn();
            DataColumn.Name = "DATA";
            DataColumn.HeaderText = "Data / Parameters";
            // For the waveform generators this column holds a Hz,Min,Max triple rather than bytes,
            // and GenerateDefaultTransmitData writes "0.1,0,10" when it needs a default.
            DataColumn.ToolTipText = "Waveform: positive Hz,Min,Max with decimal points (0.1,0,10); variables are allowed. Clone: channel_ID, for example 2_h123x.";
            DataColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            DataColumn.Width = 250;
            DataColumn.DataPropertyName = "Data";  // This is the database property's name.
            dataGridView_CanBusTransmit.Columns.Add(DataColumn);

            //------------------------------------------------------
            // DLC
            //------------------------------------------------------
            DataGridViewTextBoxColumn dlcComboBoxColumn = new DataGridViewTextBoxColumn();
            dlcComboBoxColumn.Name = "DLC";
            dlcComboBoxColumn.HeaderText = "DLC";
            dlcComboBoxColumn.ToolTipText = "Total Byte Count For Message";
            dlcComboBoxColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            dlcComboBoxColumn.Width = 35;
            dlcComboBoxColumn.DataPropertyName = "Dlc";  // This is the database property's name.
            dataGridView_CanBusTransmit.Columns.Add(dlcComboBoxColumn);

            //------------------------------------------------------
            // ByteOrder Column
            //------------------------------------------------------
            DataGridViewComboBoxColumn byteOrderComboBoxColumn = new DataGridViewComboBoxColumn();
            byteOrderComboBoxColumn.Name = "BYTEORDER";
            byteOrderComboBoxColumn.HeaderText = "Byte Order";
            byteOrderComboBoxColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            byteOrderComboBoxColumn.ToolTipText = "Endianness: MSB (Motorola) / LSB (Intel)";
            byteOrderComboBoxColumn.Width = 80;
            // Byte order is stored by enum member name in the same way as the data type; a null
            // value is displayed as "LSB" by CellFormatting.
            byteOrderComboBoxColumn.DataSource = Enum.GetValues(typeof(CanBusByteOrder)).Cast<CanBusByteOrder>().Distinct().Select(p => new NameValuePair<string, string> (((DescriptionAttribute)p.GetType().GetField(p.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault()).Description, p.ToString())).ToList();
            byteOrderComboBoxColumn.DisplayMember = "Name";
            byteOrderComboBoxColumn.ValueMember = "Value";
            byteOrderComboBoxColumn.DataPropertyName = "ByteOrder";  // This is the database property's name.
            dataGridView_CanBusTransmit.Columns.Add(byteOrderComboBoxColumn);

            DataGridViewTextBoxColumn startBitColumn = new DataGridViewTextBoxColumn();
            startBitColumn.Name = "STARTBIT";
            startBitColumn.HeaderText = "Start Bit";
            startBitColumn.ToolTipText = "Number of bits to offset in to data";
            startBitColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            startBitColumn.Width = 40;
            startBitColumn.DataPropertyName = "StartBit";  // This is the database property's name.
            dataGridView_CanBusTransmit.Columns.Add(startBitColumn);

            DataGridViewTextBoxColumn gainColumn = new DataGridViewTextBoxColumn();
            gainColumn.Name = "GAIN";
            gainColumn.HeaderText = "Gain";
            gainColumn.ToolTipText = "Gain value";
            gainColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            gainColumn.Width = 45;
            gainColumn.DataPropertyName = "Gain";  // This is the database property's name.
            dataGridView_CanBusTransmit.Columns.Add(gainColumn);

            DataGridViewTextBoxColumn offsetCorrecitonColumn = new DataGridViewTextBoxColumn();
            offsetCorrecitonColumn.Name = "OFFSET";
            offsetCorrecitonColumn.HeaderText = "Offset";
            offsetCorrecitonColumn.ToolTipText = "Offset value";
            offsetCorrecitonColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            offsetCorrecitonColumn.Width = 45;
            offsetCorrecitonColumn.DataPropertyName = "Offset";  // This is the database property's name.
            dataGridView_CanBusTransmit.Columns.Add(offsetCorrecitonColumn);


            //------------------------------------------------------
            // Transmit Button Column
            //------------------------------------------------------
            DataGridViewButtonColumn buttonColumn = new DataGridViewButtonColumn();
            buttonColumn.Name = "TRANSMITBUTTON";
            buttonColumn.HeaderText = "Send";
            buttonColumn.ToolTipText = "Click to send a single message";
            // The button column has no DataPropertyName, so every row shows the fixed "Transmit"
            // text and the button is not bound to any message property.
            buttonColumn.UseColumnTextForButtonValue = true;
            buttonColumn.Text = "Transmit";
            buttonColumn.Width = 80;
            dataGridView_CanBusTransmit.Columns.Add(buttonColumn);


            //------------------------------------------------------
            // Repeat Dropdown
            //------------------------------------------------------
            DataGridViewComboBoxColumn repeatComboBoxColumn = new DataGridViewComboBoxColumn();
            repeatComboBoxColumn.Name = "REPEATMS";
            repeatComboBoxColumn.HeaderText = "Repeat MS";
            repeatComboBoxColumn.ToolTipText = "Send message every x milliseconds";
            repeatComboBoxColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            repeatComboBoxColumn.Width = 75;
            // Interval choices come from the CanBusRepeatMS members' Description texts, and the
            // member name is stored in RepeatMS.
            repeatComboBoxColumn.DataSource = Enum.GetValues(typeof(CanBusRepeatMS)).Cast<CanBusRepeatMS>().Select(p => new NameValuePair<string, string> (((DescriptionAttribute)p.GetType().GetField(p.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault()).Description, p.ToString())).ToList();
            repeatComboBoxColumn.DisplayMember = "Name";
            repeatComboBoxColumn.ValueMember = "Value";
            repeatComboBoxColumn.DataPropertyName = "RepeatMS";  // This is the database property's name.
            dataGridView_CanBusTransmit.Columns.Add(repeatComboBoxColumn);


            //------------------------------------------------------
            // Repeat CheckBox
            //------------------------------------------------------
            DataGridViewCheckBoxColumn repeatCheckBoxColumn = new DataGridViewCheckBoxColumn();
            repeatCheckBoxColumn.Name = "REPEAT";
            repeatCheckBoxColumn.HeaderText = "Repeat";
            repeatCheckBoxColumn.ToolTipText = "Enable Repeat";
            repeatCheckBoxColumn.Width = 50;
            // The check box is committed as soon as it is toggled, through
            // CurrentCellDirtyStateChanged, rather than when the cell loses focus.
            repeatCheckBoxColumn.DataPropertyName = "RepeatEnabled";
            dataGridView_CanBusTransmit.Columns.Add(repeatCheckBoxColumn);


            //------------------------------------------------------
            // Notes Column
            //------------------------------------------------------
            DataGridViewTextBoxColumn textboxColumnNodes = new DataGridViewTextBoxColumn();
            textboxColumnNodes.Name = "NOTES";
            textboxColumnNodes.HeaderText = "Notes";
            textboxColumnNodes.SortMode = DataGridViewColumnSortMode.NotSortable;
            textboxColumnNodes.Width = 150;
            textboxColumnNodes.DataPropertyName = "Notes";  // This is the database property's name.
            dataGridView_CanBusTransmit.Columns.Add(textboxColumnNodes);



            // DoubleBuffered is protected on Control, so it can only be set from outside through
            // reflection with BindingFlags.NonPublic. It is turned off while a column header is
            // pressed and turned back on by the MouseUp and MouseLeave handlers.
            typeof(Control).InvokeMember(
                "DoubleBuffered",
                System.Reflection.BindingFlags.SetProperty
                | System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic,
                null,
                dataGridView_CanBusTransmit,
                new object[] { true });

        }

        /// <summary>
        /// Fills a row's DATA cell with a default that suits its generator and data type. Waveform
        /// generators need a Hz,Min,Max parameter list, so raw and ASCII types are switched to
        /// UInt16, and empty data, placeholder data or a bare number is replaced by "0.1,0,10".
        /// Otherwise, data is rewritten only when it is empty or the hex placeholder. The method
        /// reads the FUNCTION and DATATYPE cells rather than the bound object, so they must already
        /// hold enum name strings.
        /// </summary>
        public void GenerateDefaultTransmitData(object sender, int rowIndex, int totalBits)
        {
            DataGridView canBusDataGridView = ((DataGridView)sender);
            // rowIndex must be a valid row index; the null test only guards against a missing row
            // object.
            if(canBusDataGridView.Rows[rowIndex] != null)
            {
                String function = (String)canBusDataGridView.Rows[rowIndex].Cells[canBusDataGridView.Columns["FUNCTION"].Index].Value;
                String dataType = (String)canBusDataGridView.Rows[rowIndex].Cells[canBusDataGridView.Columns["DATATYPE"].Index].Value;
            DataGridViewCell dataCell = canBusDataGridView.Rows[rowIndex].Cells[canBusDataGridView.Columns["DATA"].Index];

                if (function == "SineWave" || function == "SquareWave" || function == "SawtoothWave" || function == "TriangleWave")
            {
                // Raw and ASCII forms cannot carry a waveform parameter list, so the type is
                // changed to UInt16 and the method returns before the per-type defaults below can
                // overwrite the new value.
                if (dataType == "RawHex" || dataType == "RawDec" || dataType == "RawBin" || dataType == "RawBit" || dataType == "Ascii")
                {
                    canBusDataGridView.Rows[rowIndex].Cells["DATATYPE"].Value = "UInt16";
                    dataCell.Value = "0.1,0,10";
                    return;
                }
                var waveformData = Convert.ToString(dataCell.Value);
                // NumberStyles.Float does not allow commas, so a triple like "0.1,0,10" fails
                // TryParse and is kept. A single number such as "5" parses and is replaced with
                // the default triple.
                if(string.IsNullOrWhiteSpace(waveformData) || waveformData == "00-00-00-00 - 00-00-00-00" || double.TryParse(waveformData, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    dataCell.Value = "0.1,0,10";
                    return;
                }
            }

            // Only empty data or the hex placeholder is rewritten. Any other text, including the
            // decimal and binary placeholders written below, is left unchanged when the type
            // changes.
            if ((String)dataCell.Value == "00-00-00-00 - 00-00-00-00" || (String)dataCell.Value == "")
            {
                // Each branch compares against the enum member name, which is the value stored by
                // the DATATYPE combo box.
                if (dataType == CanBusDataType.RawHex.ToString())
                {
                    dataCell.Value = "00-00-00-00 - 00-00-00-00";
                    // Raw types reset the generator to None unless it is CloneChannel, whose data
                    // is a channel_ID source rather than bytes. The FUNCTION cell must not be null
                    // here, because its ToString is called.
                    if(canBusDataGridView.Rows[rowIndex].Cells[canBusDataGridView.Columns["FUNCTION"].Index].Value.ToString() != "CloneChannel")
                        canBusDataGridView.Rows[rowIndex].Cells[canBusDataGridView.Columns["FUNCTION"].Index].Value = "None";
                }
                else if (dataType == CanBusDataType.RawDec.ToString())
                {
                    dataCell.Value = "000-000-000-000 - 000-000-000-000";
                    if(canBusDataGridView.Rows[rowIndex].Cells[canBusDataGridView.Columns["FUNCTION"].Index].Value.ToString() != "CloneChannel")
                        canBusDataGridView.Rows[rowIndex].Cells[canBusDataGridView.Columns["FUNCTION"].Index].Value = "None";
                }
                else if (dataType == CanBusDataType.RawBin.ToString())
                {          
                    // Example: totalBits 12 gives "000000000000", while 64 gives eight grouped
                    // bytes. A negative totalBits makes the String constructor throw
                    // ArgumentOutOfRangeException.
                    if(totalBits != 64)
                        dataCell.Value = new String('0', totalBits);
                    else
                        dataCell.Value = "00000000-00000000-00000000-00000000 - 00000000-00000000-00000000-00000000";
                    if(canBusDataGridView.Rows[rowIndex].Cells[canBusDataGridView.Columns["FUNCTION"].Index].Value.ToString() != "CloneChannel")
                        canBusDataGridView.Rows[rowIndex].Cells[canBusDataGridView.Columns["FUNCTION"].Index].Value = "None";
                }
                else if (dataType == CanBusDataType.Float32.ToString() || dataType == CanBusDataType.Float64.ToString())
                {
                    // Floating types take the waveform triple under a waveform generator and "0.0"
                    // otherwise, and they keep their generator setting.
                    if (function == CanBusTransmitFunction.SineWave.ToString() || function == CanBusTransmitFunction.SquareWave.ToString() || function == CanBusTransmitFunction.TriangleWave.ToString() || function == CanBusTransmitFunction.SawtoothWave.ToString())
                        dataCell.Value = "0.1,0,10";
                    else
                        dataCell.Value = "0.0";
                }
                else if (dataType == CanBusDataType.SInt8.ToString() || dataType == CanBusDataType.SInt16.ToString() || dataType == CanBusDataType.SInt32.ToString() || dataType == CanBusDataType.SInt64.ToString() || dataType == CanBusDataType.UInt8.ToString() || dataType == CanBusDataType.UInt16.ToString() || dataType == CanBusDataType.UInt32.ToString() || dataType == CanBusDataType.UInt64.ToString())
                {
                    // The integer types follow the same rule as the floating types, but their
                    // non-waveform default is "0".
                    if (function == CanBusTransmitFunction.SineWave.ToString() || function == CanBusTransmitFunction.SquareWave.ToString() || function == CanBusTransmitFunction.TriangleWave.ToString() || function == CanBusTransmitFunction.SawtoothWave.ToString())
                        dataCell.Value = "0.1,0,10";
                    else
                        dataCell.Value = "0";
                }
                else if (dataType == CanBusDataType.Ascii.ToString())
                {
                    // ASCII data starts as an empty string, and the generator is reset in the same
                    // way as for the raw types.
                    dataCell.Value = "";
                    if(canBusDataGridView.Rows[rowIndex].Cells[canBusDataGridView.Columns["FUNCTION"].Index].Value.ToString() != "CloneChannel")
                        canBusDataGridView.Rows[rowIndex].Cells[canBusDataGridView.Columns["FUNCTION"].Index].Value = "None";
                }
                else
                {
                    // Any other data type, including a null one, receives the hex placeholder, and
                    // the generator is left as it was.
                    dataCell.Value = "00-00-00-00 - 00-00-00-00";
                }
            }
            }
        }

        #endregion ---------------------------------------------------------------------------

        #region Methods --------------------------------------------------------

        /// <summary>
        /// Entering a combo-box cell starts editing and opens its drop-down list at once, so a
        /// single click is enough to choose a value. validCell excludes header cells, which have
        /// index -1.
        /// </summary>
        private void dataGridView_CanBusTransmit_CellEnter(object sender, DataGridViewCellEventArgs e)
        {
            bool validCell = e.RowIndex != -1 && e.ColumnIndex != -1;
            DataGridView grid = sender as DataGridView;
            if (grid.Columns[e.ColumnIndex] is DataGridViewComboBoxColumn && validCell)
            {
                grid.BeginEdit(true);
                ((ComboBox)grid.EditingControl).DroppedDown = true;
            }
        }

        /// <summary>
        /// Changes only what is displayed, never the bound values. IDs are rendered in the bus's
        /// current number format. Null combo-box and button values show default text. Single-byte
        /// data is shown as two hex digits when the render type is RawHex.
        /// </summary>
        private void dataGridView_CanBusTransmit_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.ColumnIndex == dataGridView_CanBusTransmit.Columns["MESSAGEID"].Index)
            {
                e.Value = CanMessageIdText.Format(Convert.ToString(e.Value), canBus == null ? CanBusDataType.RawHex : canBus.MessageIDRenderType);
                e.FormattingApplied = true;
            }
            if (e.ColumnIndex == dataGridView_CanBusTransmit.Columns["DATATYPE"].Index && e.Value == null)
                e.Value = "Raw Hex";
            if (e.ColumnIndex == dataGridView_CanBusTransmit.Columns["FUNCTION"].Index && e.Value == null)
                e.Value = "None";
            if (e.ColumnIndex == dataGridView_CanBusTransmit.Columns["BYTEORDER"].Index && e.Value == null)
                e.Value = "LSB";
            if (e.ColumnIndex == dataGridView_CanBusTransmit.Columns["TRANSMITBUTTON"].Index && e.Value == null)
                e.Value = "Transmit";
            if (e.ColumnIndex == dataGridView_CanBusTransmit.Columns["DATA"].Index)
            {
                // The range -128 to 255 covers both signed and unsigned bytes. Example: SInt8 -1
                // casts to byte 255 and shows as "FF", and UInt8 200 shows as "C8".
                if (canBus != null && canBus.MessageIDRenderType == CanBusDataType.RawHex && IsByteValueRow(e.RowIndex)
                    && int.TryParse(Convert.ToString(e.Value), out int byteValue) && byteValue >= -128 && byteValue <= 255)
                {
                    e.Value = ((byte)byteValue).ToString("X2");
                    e.FormattingApplied = true;
                }
            }
        }

        /// <summary>
        /// True only for a bound CanTxMessage with no generator and an 8-bit type; these are the
        /// rows whose data is shown and parsed as one hex byte. A row with no bound item, such as
        /// the new-row placeholder, gives false.
        /// </summary>
        private bool IsByteValueRow(int index)
        {
            CanTxMessage message = dataGridView_CanBusTransmit.Rows[index].DataBoundItem as CanTxMessage;
            return message != null && message.Function == "None" && (message.DataType == "SInt8" || message.DataType == "UInt8");
        }

        /// <summary>
        /// Turns edited text back into the stored form and is the reverse of CellFormatting. Byte
        /// data typed as hex under RawHex becomes a decimal string, while message IDs go through
        /// CanMessageIdText.ParseEditor. Both cases use editingIdFormat, the format that was in
        /// effect when the edit started.
        /// </summary>
        private void ParseMessageId(object sender, DataGridViewCellParsingEventArgs e)
        {
            if (e.ColumnIndex == dataGridView_CanBusTransmit.Columns["DATA"].Index && editingIdFormat == CanBusDataType.RawHex && IsByteValueRow(e.RowIndex))
            {
                // Hex text that is not valid, or that is above FF, makes byte.Parse throw.
                byte rawByte = byte.Parse(Convert.ToString(e.Value).Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                CanTxMessage message = (CanTxMessage)dataGridView_CanBusTransmit.Rows[e.RowIndex].DataBoundItem;
                // Example: "FF" on an SInt8 row becomes sbyte -1 and is stored as "-1"; on a UInt8
                // row it is stored as "255".
                int value = message.DataType == "SInt8" ? (int)(sbyte)rawByte : rawByte;
                e.Value = value.ToString(CultureInfo.InvariantCulture);
                e.ParsingApplied = true;
                return;
            }
            // Cells in any other column keep the grid's default parsing.
            if (e.ColumnIndex != dataGridView_CanBusTransmit.Columns["MESSAGEID"].Index)
                return;
            e.Value = CanMessageIdText.ParseEditor(Convert.ToString(e.Value), editingIdFormat);
            e.ParsingApplied = true;
        }

        /// <summary>
        /// Commits combo-box, check-box and ID edits as soon as the cell becomes dirty, so the
        /// bound message changes when a value is picked rather than when focus leaves the cell. The
        /// ID button handler relies on this through NotifyCurrentCellDirty.
        /// </summary>
        private void dataGridView_CanBusTransmit_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (dataGridView_CanBusTransmit.CurrentCell == null)
                return;
            int columnIndex = ((DataGridView)sender).CurrentCell.ColumnIndex;
            if (columnIndex == dataGridView_CanBusTransmit.Columns["REPEAT"].Index
                || columnIndex == dataGridView_CanBusTransmit.Columns["REPEATMS"].Index
                || columnIndex == dataGridView_CanBusTransmit.Columns["BYTEORDER"].Index
                || columnIndex == dataGridView_CanBusTransmit.Columns["DATATYPE"].Index
                || columnIndex == dataGridView_CanBusTransmit.Columns["FUNCTION"].Index
                || columnIndex == dataGridView_CanBusTransmit.Columns["MESSAGEID"].Index)
            {
                if (dataGridView_CanBusTransmit.IsCurrentCellDirty)
                    dataGridView_CanBusTransmit.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// The bus must be assigned before this runs. The item is removed from
        /// canBus.CanTxMessages, which is the list the grid is expected to be bound to.
        /// </summary>
        private void toolStripButton_Delete_Click(object sender, EventArgs e)
        {
            if ( DataGridView.CurrentRow != null )
            {
                canBus.CanTxMessages.Remove( ( CanTxMessage ) DataGridView.CurrentRow.DataBoundItem );
            }
        }

        /// <summary>
        /// The index is read from the grid's DataSource, but the move is made on
        /// canBus.CanTxMessages, so both must refer to the same list.
        /// </summary>
        private void toolStripButton_MoveUp_Click(object sender, EventArgs e)
        {
            if ( this.DataGridView.CurrentRow != null )
            {
                CanTxMessage row = (CanTxMessage)this.DataGridView.CurrentRow.DataBoundItem;
                int currentIndex = ((CanTxMessages)this.DataGridView.DataSource).IndexOf(row);
                // The top row is left where it is. Example: a row at index 3 is removed and
                // reinserted at index 2, and the current cell moves to column 0 of row 2 so the
                // selection follows it.
                if(currentIndex != 0)
                {
                    canBus.CanTxMessages.Remove(row);
                    canBus.CanTxMessages.Insert(currentIndex - 1, row);
                    this.DataGridView.CurrentCell = this.DataGridView[0, currentIndex - 1];
                }
            }

        }

        private void toolStripButton_MoveDown_Click(object sender, EventArgs e)
        {
            if ( this.DataGridView.CurrentRow != null )
            {
                CanTxMessage row = (CanTxMessage)this.DataGridView.CurrentRow.DataBoundItem;
                int currentIndex = ((CanTxMessages)this.DataGridView.DataSource).IndexOf(row);
                // The last row is left where it is; any other row moves to currentIndex + 1 and
                // the current cell follows it.
                if(currentIndex != ((CanTxMessages)DataGridView.DataSource).Count - 1)
                {
                    canBus.CanTxMessages.Remove(row);
                    canBus.CanTxMessages.Insert(currentIndex + 1, row);
                    this.DataGridView.CurrentCell = this.DataGridView[0, currentIndex + 1];
                }
            }
        }

        /// <summary>
        /// Builds a new message from the current one and inserts it at the current index, so the
        /// new row appears above and the original row moves down by one.
        /// </summary>
        private void toolStripButton_Duplicate_Click(object sender, EventArgs e)
        {
            if ( this.DataGridView.CurrentRow != null )
            {
                CanTxMessage row = (CanTxMessage)this.DataGridView.CurrentRow.DataBoundItem;
                int currentIndex = ((CanTxMessages)this.DataGridView.DataSource).IndexOf(row);
                ((CanTxMessages)this.DataGridView.DataSource).Insert(currentIndex, new CanTxMessage(row));
            }
        }

        /// <summary>
        /// A left press on a column header turns double buffering off until MouseUp or MouseLeave
        /// turns it back on. A right click selects the row under the pointer, makes its first cell
        /// current, and opens a menu whose Delete and Duplicate items call the toolbar handlers.
        /// </summary>
        private void dataGridView_CanBusTransmit_MouseDown(object sender, MouseEventArgs e)
        {
           DataGridView.HitTestInfo info = ((DataGridView)sender).HitTest(e.X, e.Y);

            if ( e.Button == MouseButtons.Left && info.ColumnIndex >= 0 && info.RowIndex == -1)
            {
                typeof(Control).InvokeMember(
                    "DoubleBuffered",
                    System.Reflection.BindingFlags.SetProperty
                    | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic,
                    null,
                    dataGridView_CanBusTransmit,
                    new object[] { false });
            }

            if(e.Button == MouseButtons.Right)
            {
                ((DataGridView)sender).ClearSelection();
                // A right click outside the data rows gives RowIndex -1, so the Rows indexer
                // throws; the empty catch then means no menu appears.
                try{
                    ((DataGridView)sender).Rows[info.RowIndex].Selected = true;
                    ((DataGridView)sender).CurrentCell = ((DataGridView)sender).Rows[info.RowIndex].Cells[0] ;
                    ContextMenuStrip ctms = new ContextMenuStrip();
                    ToolStripMenuItem Deletebtn = new ToolStripMenuItem("Delete");
                    ctms.Items.Add(Deletebtn);
                    Deletebtn.Click += (o,a)=> this.toolStripButton_Delete_Click(null,null);
                    ToolStripMenuItem Duplicatebtn = new ToolStripMenuItem("Duplicate");
                    ctms.Items.Add(Duplicatebtn);
                    Duplicatebtn.Click += (o,a)=> this.toolStripButton_Duplicate_Click(null,null);
                    ctms.Show((DataGridView)sender, new Point(e.X, e.Y));
                }
                catch{}
            }
        }

        /// <summary>
        /// Turns double buffering back on after a header press.
        /// </summary>
        private void dataGridView_CanBusTransmit_MouseUp(object sender, MouseEventArgs e)
        {
            typeof(Control).InvokeMember(
                "DoubleBuffered",
                System.Reflection.BindingFlags.SetProperty
                | System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic,
                null,
                dataGridView_CanBusTransmit,
                new object[] { true });
        }

        /// <summary>
        /// Also turns double buffering back on when the pointer leaves the grid, which covers a
        /// press that ends outside it.
        /// </summary>
        private void dataGridView_CanBusTransmit_MouseLeave(object sender, EventArgs e)
        {
            typeof(Control).InvokeMember(
                "DoubleBuffered",
                System.Reflection.BindingFlags.SetProperty
                | System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic,
                null,
                dataGridView_CanBusTransmit,
                new object[] { true });
        }

        /// <summary>
        /// Cancelling the close and hiding instead keeps this instance and its grid alive, so the
        /// window can be shown again later.
        /// </summary>
        private void CanTransmitDockableWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            e.Cancel = true;
            this.Hide();

        }

        #endregion -------------------------------------------------------------
    }

    public partial class CanTransmitDockableWindow
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer-owned components container, if one was created, before the
            // base class releases the form.
            if(disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.Windows.Forms.ToolStrip toolStrip1;

        /// <summary>
        /// Created in InitializeComponent as a Common_UI.BoundDataGridView, but all code in this
        /// class uses it only through the DataGridView API.
        /// </summary>
        private System.Windows.Forms.DataGridView dataGridView_CanBusTransmit;
		private System.Windows.Forms.ToolStripButton toolStripButton_Delete;
		private System.Windows.Forms.ToolStripButton toolStripButton_MoveUp;
		private System.Windows.Forms.ToolStripButton toolStripButton_MoveDown;
		private System.Windows.Forms.ToolStripButton toolStripButton_Duplicate;
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CanTransmitDockableWindow));
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.toolStripButton_Delete = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_MoveUp = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_MoveDown = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_Duplicate = new System.Windows.Forms.ToolStripButton();
            this.dataGridView_CanBusTransmit = new Common_UI.BoundDataGridView();
            this.toolStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView_CanBusTransmit)).BeginInit();
            this.SuspendLayout();
            // 
            // toolStrip1
            // 
            this.toolStrip1.GripMargin = new System.Windows.Forms.Padding(0);
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButton_Delete,
            this.toolStripButton_MoveUp,
            this.toolStripButton_MoveDown,
            this.toolStripButton_Duplicate});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Padding = new System.Windows.Forms.Padding(0);
            this.toolStrip1.Size = new System.Drawing.Size(1065, 25);
            this.toolStrip1.Stretch = true;
            this.toolStrip1.TabIndex = 47;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // toolStripButton_Delete
            // 
            this.toolStripButton_Delete.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton_Delete.Image = CANBusHandlerSystem.Properties.Resources.deleteFlat_16;
            this.toolStripButton_Delete.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton_Delete.Name = "toolStripButton_Delete";
            this.toolStripButton_Delete.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton_Delete.Text = "toolStripButton1";
            this.toolStripButton_Delete.Click += new System.EventHandler(this.toolStripButton_Delete_Click);
            // 
            // toolStripButton_MoveUp
            // 
            this.toolStripButton_MoveUp.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton_MoveUp.Image = CANBusHandlerSystem.Properties.Resources.upFlat_16;
            this.toolStripButton_MoveUp.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton_MoveUp.Name = "toolStripButton_MoveUp";
            this.toolStripButton_MoveUp.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton_MoveUp.Text = "toolStripButton2";
            this.toolStripButton_MoveUp.Click += new System.EventHandler(this.toolStripButton_MoveUp_Click);
            // 
            // toolStripButton_MoveDown
            // 
            this.toolStripButton_MoveDown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton_MoveDown.Image = CANBusHandlerSystem.Properties.Resources.downFlat_16;
            this.toolStripButton_MoveDown.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton_MoveDown.Name = "toolStripButton_MoveDown";
            this.toolStripButton_MoveDown.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton_MoveDown.Text = "toolStripButton3";
            this.toolStripButton_MoveDown.Click += new System.EventHandler(this.toolStripButton_MoveDown_Click);
            // 
            // toolStripButton_Duplicate
            // 
            this.toolStripButton_Duplicate.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton_Duplicate.Image = CANBusHandlerSystem.Properties.Resources.copyFlat_16;
            this.toolStripButton_Duplicate.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton_Duplicate.Name = "toolStripButton_Duplicate";
            this.toolStripButton_Duplicate.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton_Duplicate.Text = "toolStripButton4";
            this.toolStripButton_Duplicate.Click += new System.EventHandler(this.toolStripButton_Duplicate_Click);
            // 
            // dataGridView_CanBusTransmit
            // 
            this.dataGridView_CanBusTransmit.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dataGridView_CanBusTransmit.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.dataGridView_CanBusTransmit.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView_CanBusTransmit.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter;
            this.dataGridView_CanBusTransmit.Location = new System.Drawing.Point(0, 23);
            this.dataGridView_CanBusTransmit.Name = "dataGridView_CanBusTransmit";
            this.dataGridView_CanBusTransmit.Size = new System.Drawing.Size(1065, 394);
            this.dataGridView_CanBusTransmit.TabIndex = 134;
            this.dataGridView_CanBusTransmit.CellEnter += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridView_CanBusTransmit_CellEnter);
            this.dataGridView_CanBusTransmit.CellFormatting += new System.Windows.Forms.DataGridViewCellFormattingEventHandler(this.dataGridView_CanBusTransmit_CellFormatting);
            this.dataGridView_CanBusTransmit.CurrentCellDirtyStateChanged += new System.EventHandler(this.dataGridView_CanBusTransmit_CurrentCellDirtyStateChanged);
            this.dataGridView_CanBusTransmit.MouseDown += new System.Windows.Forms.MouseEventHandler(this.dataGridView_CanBusTransmit_MouseDown);
            this.dataGridView_CanBusTransmit.MouseLeave += new System.EventHandler(this.dataGridView_CanBusTransmit_MouseLeave);
            this.dataGridView_CanBusTransmit.MouseUp += new System.Windows.Forms.MouseEventHandler(this.dataGridView_CanBusTransmit_MouseUp);
            // 
            // CanTransmitDockableWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1065, 417);
            this.Controls.Add(this.dataGridView_CanBusTransmit);
            this.Controls.Add(this.toolStrip1);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "CanTransmitDockableWindow";
            this.Text = "CAN Transmit";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CanTransmitDockableWindow_FormClosing);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView_CanBusTransmit)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
