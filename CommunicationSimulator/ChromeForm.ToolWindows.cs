/*
 * Builds the form's dockable tool windows, wires their events back into the form, and handles the
 * CAN, script and communications actions those windows raise. On the CAN side, a right-click on
 * the receive grid builds a context menu from the DBC descriptor loaded for the message's channel.
 * The chosen menu item becomes a RenderableCanMessage that is added to mCanBus's watch list.
 * WatchAsDataType does the same for a byte range read from a menu strip's Tag, and
 * ConvertBytesToString turns raw bytes into text for a chosen data type and byte order.
 * Script-facing methods first hop onto the UI thread with BeginInvoke, then show or hide windows
 * through the map built by ScriptWindows. Most edit and change events end in SetDirtyFlag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;
using WeifenLuo.WinFormsUI.Docking;
using System.Diagnostics;

using CanCommunication;
using Common;
using Common_UI;
using Process = System.Diagnostics.Process;
using FilterHandlerSystem;
using MessageHandlerSystem;
using ScriptingHandlerSystem;
using SequenceHandlerSystem;

using Newtonsoft.Json;
using DynamicTypeDescriptor;
using System.Reflection.Emit;

namespace CommunicationSimulator
{
    public partial class ChromeForm
    {
        /// <summary>
        /// Decodes a byte array as text for the given data type, reversing the bytes for
        /// MotorolaMSB so that BitConverter reads big-endian input correctly on a little-endian
        /// machine. Numeric types need an exact length; any other length returns "" rather than
        /// throwing. Data must not be null, because it is cloned before the try block.
        /// </summary>
        string ConvertBytesToString( byte[] Data, CanBusByteOrder ByteOrder, CanBusDataType DataType )
        {
            string s = "";
            // Works on a copy because Array.Reverse changes the array in place, so the caller's
            // bytes keep their order.
            byte[] data = (byte[])Data.Clone();
            int len = data.Length;

            try
            {
                switch( DataType )
                {
                    case CanBusDataType.HEX:
                        s = Common.Utilities.ByteArrayToHexString( data );
                        break;

                    case CanBusDataType.DECIMAL:
                        s = Common.Utilities.ByteArrayToDecString( data, " " );
                        break;

                    case CanBusDataType.SIGNED_FLOAT:
                        // An 8-byte double; a 4- or 7-byte input falls through with s still "".
                        if( len == 8 ) // requires 8 byte value
                        {
                            if( ByteOrder == CanBusByteOrder.MotorolaMSB )
                            {
                                Array.Reverse( data );
                            }

                            s = BitConverter.ToDouble( data, 0 ).ToString();
                        }
                        break;
                    // Each fixed-size case follows the same pattern: check the length, reverse the
                    // bytes if they are MSB, then call the matching BitConverter reader.
                    case CanBusDataType.SIGNED_INTEGER_64:
                        if( len == 8 ) // requires 8 byte value
                        {
                            if( ByteOrder == CanBusByteOrder.MotorolaMSB )
                            {
                                Array.Reverse( data );
                            }

                            s = BitConverter.ToInt64( data, 0 ).ToString();
                        }
                        break;
                    case CanBusDataType.UNSIGNED_INTEGER_64:
                        if( len == 8 ) // requires 8 byte value
                        {
                            if( ByteOrder == CanBusByteOrder.MotorolaMSB )
                            {
                                Array.Reverse( data );
                            }

                            s = BitConverter.ToUInt64( data, 0 ).ToString();
                        }
                        break;
                    case CanBusDataType.SIGNED_FLOAT32:
                        if( len == 4 ) // requires 4 byte value
                        {
                            if( ByteOrder == CanBusByteOrder.MotorolaMSB )
                            {
                                Array.Reverse( data );
                            }

                            s = BitConverter.ToSingle( data, 0 ).ToString();
                        }
                        break;
                    case CanBusDataType.SIGNED_INTEGER_32:
                        if( len == 4 ) // requires 4 byte value
                        {
                            if( ByteOrder == CanBusByteOrder.MotorolaMSB )
                            {
                                Array.Reverse( data );
                            }

                            s = BitConverter.ToInt32( data, 0 ).ToString();
                        }
                        break;
                    case CanBusDataType.UNSIGNED_INTEGER_32:
                        if( len == 4 ) // requires 4 byte value
                        {
                            if( ByteOrder == CanBusByteOrder.MotorolaMSB )
                            {
                                Array.Reverse( data );
                            }

                            s = BitConverter.ToUInt32( data, 0 ).ToString();
                        }
                        break;
                    // Example: UNSIGNED_INTEGER_16, MotorolaMSB, bytes 01 02 are reversed to 02
                    // 01, and ToUInt16 reads 0x0102, which is 258; with IntelLSB the same bytes
                    // give 0x0201, which is 513.
                    case CanBusDataType.SIGNED_INTEGER_16:
                        if( len == 2 ) // requires 2 byte value
                        {
                            if( ByteOrder == CanBusByteOrder.MotorolaMSB )
                            {
                                Array.Reverse( data );
                            }

                            s = BitConverter.ToInt16( data, 0 ).ToString();
                        }
                        break;
                    case CanBusDataType.UNSIGNED_INTEGER_16:
                        if( len == 2 ) // requires 2 byte value
                        {
                            if( ByteOrder == CanBusByteOrder.MotorolaMSB )
                            {
                                Array.Reverse( data );
                            }

                            s = BitConverter.ToUInt16( data, 0 ).ToString();
                        }
                        break;
                    // A single byte needs no reordering; the sbyte cast makes 0xFF read as -1.
                    case CanBusDataType.SIGNED_INTEGER_8:
                        if( len == 1 ) // requires 1 byte value
                        {
                            s = ((sbyte)data[0]).ToString();
                        }
                        break;

                    // The cast to byte is a no-op; 0xFF reads as 255.
                    case CanBusDataType.UNSIGNED_INTEGER_8:
                        if( len == 1 ) // requires 1 byte value
                        {
                            s = ((byte)data[0]).ToString();
                        }
                        break;

                    case CanBusDataType.STRING:
                        s = Common.Utilities.ByteArrayToString( data );
                        break;

                    // Types not listed here, such as the raw-bit type used by WatchAsDataType,
                    // give an empty string.
                    default:
                        s = "";
                        break;
                }

                return s;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Click handler for the "watch as" menu items. It finds the byte selection attached to the
        /// menu, reads the data type from the item's Tag and the byte order from its text, and adds
        /// a RenderableCanMessage to the bus watch list.
        /// </summary>
        void WatchAsDataType( object sender, EventArgs e )
        {

            // Climbs from the clicked item through each nested drop-down to the top strip. Only
            // that top strip carries the CanByteSelection in its Tag; a submenu's own Tag would
            // not.
            ToolStrip tsParent = ((ToolStripMenuItem)sender).Owner;
            while( tsParent is ToolStripDropDown drop && drop.OwnerItem != null )
            {
                tsParent = drop.OwnerItem.Owner;
            }

            // If the root is not a Control, or its Tag is not a CanByteSelection, nothing is
            // added.
            CanByteSelection result = ( tsParent as Control )?.Tag as CanByteSelection;
            if( result == null )
            {
                return;
            }

            CanBusDataType dataType = (CanBusDataType)( sender as ToolStripMenuItem ).Tag;

            string dataTypeText = (sender as ToolStripMenuItem).Text;
            // The byte order comes from the menu text: any text containing "MSB" selects MSB, and
            // everything else is treated as LSB.
            string orderText = "LSB";
            if( ( sender as ToolStripMenuItem ).Text.Contains( "MSB" ) )
            {
                orderText = "MSB";
            }

            int offset = result.Offset;
            int length = result.Length;
            CanRxMessage canMessage = result.Message;

            // For a raw-bit item, the 1-based bit number is parsed from the first eight characters
            // of the text. For example, "RawBit 5" becomes "5", then start is 4, the offset moves
            // by 4 and the length is forced to 1.
            if( dataType == CanBusDataType.RAWDATA_BIT )
            {
                int start = Convert.ToInt32( dataTypeText.Substring( 0, 8 ).Replace( "RawBit ", "" ) ) - 1;
                offset += start;
                length = 1;
             }

            RenderableCanMessage renderableMessage = new RenderableCanMessage( canMessage, offset, length, dataType, orderText, canMessage.Notes );
            mCanBus.AddMessageToWatchList( renderableMessage );
        }

        /// <summary>
        /// Binds the watch grid to the bus's watch list. A row added through AddMessageToWatchList
        /// can then appear in the grid, and its edits commit immediately through the shared
        /// dirty-state handler.
        /// </summary>
        void ConstructCanWatchDockableWindow()
        {
            mCanWatchDockableWindow = new CanWatchDockableWindow();
            mCanWatchDockableWindow.DataGridView.CurrentCellDirtyStateChanged += new EventHandler( dataGridView_CurrentCellDirtyStateChanged );
            mCanWatchDockableWindow.DataGridView.DataSource = ( mCanBus.CanMessagesWatchList );
            mCanWatchDockableWindow.DataGridView.SelectionChanged += new System.EventHandler( DataGridView_SelectionChanged );
            mCanWatchDockableWindow.CanBus = mCanBus;
        }

        /// <summary>
        /// The transmit grid is bound to mCanBus.CanTxMessages. Finishing a cell edit, removing
        /// rows and changing values all call RequestCanRepeatRecovery.
        /// </summary>
        void ConstructCanTransmitDockableWindow()
        {
            mCanTransmitDockableWindow = new CanTransmitDockableWindow();
            mCanTransmitDockableWindow.DataGridView.CellContentClick += new DataGridViewCellEventHandler( MCanTransmitDataGridView_CellContentClick );
            mCanTransmitDockableWindow.DataGridView.CellValueChanged += new DataGridViewCellEventHandler( MCanTransmitDataGridView_CellValueChanged );
            mCanTransmitDockableWindow.DataGridView.CurrentCellDirtyStateChanged += new EventHandler( dataGridView_CurrentCellDirtyStateChanged );
            mCanTransmitDockableWindow.DataGridView.CellEndEdit += ( s, e ) => RequestCanRepeatRecovery();
            mCanTransmitDockableWindow.DataGridView.RowsRemoved += ( s, e ) => RequestCanRepeatRecovery();
            mCanTransmitDockableWindow.CanBus = mCanBus;
            mCanTransmitDockableWindow.DataGridView.DataSource = ( mCanBus.CanTxMessages );
        }

        /// <summary>
        /// Negative indices come from header cells. A change to the DATATYPE or FUNCTION column
        /// regenerates that row's default transmit data before repeat recovery is requested.
        /// </summary>
        void MCanTransmitDataGridView_CellValueChanged( object sender, DataGridViewCellEventArgs e )
        {
            // clicked outside range
            if( e.RowIndex < 0 || e.ColumnIndex < 0 )
            {
                return;
            }

            if( e.ColumnIndex == ( sender as DataGridView ).Columns[ "DATATYPE" ].Index || e.ColumnIndex == ( sender as DataGridView ).Columns[ "FUNCTION" ].Index )//it's the datatype or function column
            {
                mCanTransmitDockableWindow.GenerateDefaultTransmitData( sender, e.RowIndex, 64 );
            }

            RequestCanRepeatRecovery();
        }

        /// <summary>
        /// Handles clicks on the TRANSMITBUTTON and REPEAT columns only. Before acting, it commits
        /// both the grid edit and the bound object's edit, so TransmitRowData sees the values the
        /// user just typed.
        /// </summary>
        void MCanTransmitDataGridView_CellContentClick( object sender, DataGridViewCellEventArgs e )
        {
            var dgv = (DataGridView)sender;
            bool transmitButtonClicked = e.ColumnIndex == dgv.Columns["TRANSMITBUTTON"].Index;
            bool repeatCheckboxClicked = e.ColumnIndex == dgv.Columns["REPEAT"].Index;

            if( e.RowIndex < 0 || ( !transmitButtonClicked && !repeatCheckboxClicked ) )
            {
                return;
            }

            try
            {
                // EndEdit returns false when the pending cell value fails validation; then nothing
                // is transmitted.
                if( !dgv.EndEdit() )
                {
                    return;
                }

                // CurrencyManager.EndCurrentEdit pushes the committed cell values into the bound
                // CanTxMessage. Without it, the object could still hold the values from before the
                // edit.
                if( dgv.BindingContext[ dgv.DataSource, dgv.DataMember ] is CurrencyManager cmgr )
                {
                    cmgr.EndCurrentEdit();
                }

                // Committing can change the row count, and the placeholder new row has no bound
                // message, so both cases stop here.
                if( e.RowIndex >= dgv.Rows.Count || dgv.Rows[ e.RowIndex ].IsNewRow )
                {
                    return;
                }
            }
            catch( System.Exception ex )
            {
                // A failure while committing is reported through ReportCanFailure as an
                // ArgumentException that wraps the original exception.
                ReportCanFailure( new ArgumentException( "Unable to finish the CAN row edit: " + ex.Message, ex ) );
                return;
            }

            // A REPEAT checkbox click stops after the commit; only the transmit button sends the
            // row.
            if( transmitButtonClicked )
            {
                TransmitRowData( dgv.Rows[ e.RowIndex ].DataBoundItem as CanTxMessage );
            }
        }

        /// <summary>
        /// On a right-click outside any edit, selects the clicked row and shows a menu with "Watch
        /// Message" plus the row's DBC signals. MiDbc_Click later reads that selection. Any
        /// exception, such as a click below the last row where the hit-test index is -1, is caught
        /// and no menu is shown.
        /// </summary>
        void CanReceive_DataGridView_MouseDown( object sender, MouseEventArgs e )
        {
            if( ((DataGridView)sender).EditingControl == null && e.Button == MouseButtons.Right )
            {
                // get hit test 
                DataGridView.HitTestInfo hitTestInfo = ((DataGridView)sender).HitTest( e.X, e.Y );
                ((DataGridView)sender).ClearSelection();
                try
                {
                    ((DataGridView)sender).Rows[ hitTestInfo.RowIndex ].Selected = true;
                    CanRxMessage canMessage = (CanRxMessage)((DataGridView)sender).Rows[ hitTestInfo.RowIndex ].DataBoundItem;
                    CanBusDescriptorFileDbc descriptorFile = null;

                    // Channels "1" and "2" each use their own descriptor file; a message on a
                    // channel with no descriptor loaded gets no menu.
                    if ( canMessage.ChannelNumber == "1" && mCanBus.Channel1CanBusDescriptorFile != null )
                    {
                        descriptorFile = mCanBus.Channel1CanBusDescriptorFile;
                    }
                    else if ( canMessage.ChannelNumber == "1" && mCanBus.Channel1CanBusDescriptorFile == null )
                    {
                        return;
                    }

                    if ( canMessage.ChannelNumber == "2" && mCanBus.Channel2CanBusDescriptorFile != null )
                    {
                        descriptorFile = mCanBus.Channel2CanBusDescriptorFile;
                    }
                    else if ( canMessage.ChannelNumber == "2" && mCanBus.Channel2CanBusDescriptorFile == null )
                    {
                        return;
                    }

                    ContextMenuStrip strip = new ContextMenuStrip();
                    ToolStripMenuItem item = new ToolStripMenuItem( "Watch Message" );
                    item.Click += new System.EventHandler( MiDbc_Click );
                    // Each item's Tag carries the channel number, so AddSignal can pick the same
                    // descriptor that built the menu.
                    item.Tag = canMessage.ChannelNumber;
                    strip.Items.Add( (ToolStripItem)item );

                    // Searches every descriptor message for the row's ID; a matching message adds
                    // either its signals or a "No signals found" entry.
                    foreach(DbcMessageDescriptor mSg in descriptorFile.MessageDescriptors )
                    {
                        if( mSg.MessageID == canMessage.MessageId  )
                        {
                            if(mSg.SignalDescriptors.Count > 0 )
                            {
                                strip.Items.Add( new ToolStripSeparator() );
                                item = new ToolStripMenuItem( "Watch All Signals" );
                                item.Click += new System.EventHandler( MiDbc_Click );
                                string signalNames = "";
                                foreach (DbcSignalDescriptor sg in mSg.SignalDescriptors)
                                {
                                    // Builds a comma list of signal names. For channel "1" with
                                    // signals A and B, the Tag becomes "1,A,B", which MiDbc_Click
                                    // splits back into the channel and the names.
                                    signalNames += "," + sg.SignalName;

                                    ToolStripMenuItem itemSignal = new ToolStripMenuItem( sg.SignalName );
                                    itemSignal.Click += new System.EventHandler( MiDbc_Click );
                                    itemSignal.Tag = canMessage.ChannelNumber;
                                    strip.Items.Add( itemSignal );
                                }

                                if( !String.IsNullOrEmpty( signalNames ) )
                                {
                                    item.Tag = canMessage.ChannelNumber + signalNames;
                                }

                                // "Watch All Signals" goes at the bottom, after this "-" item and
                                // the individual signal items.
                                ToolStripMenuItem separator = new ToolStripMenuItem( "-" );
                                strip.Items.Add( separator );
                                strip.Items.Add( item );
                            }
                            else
                            {
                                strip.Items.Add( new ToolStripSeparator() );
                                item = new ToolStripMenuItem( "No signals found for message in CAN descriptor" );
                                strip.Items.Add( item );
                            }
                        }
                    }

                    // The menu opens at the mouse position, relative to the grid.
                    strip.Show( (DataGridView)sender, new System.Drawing.Point( e.X, e.Y ) );
                }
                catch
                {
                    // do nothing, ignore the error
                }
            }
        }

        /// <summary>
        /// Acts on the first selected row of the CAN receive grid, which the right-click handler
        /// selected before showing the menu. The clicked item's text chooses the action.
        /// </summary>
        void MiDbc_Click( object sender, EventArgs e )
        {
            // get highlighted can message
            CanRxMessage canMessage = (CanRxMessage)mCanReceiveDockableWindow.DataGridView.SelectedRows[ 0 ].DataBoundItem;
 
            if(((ToolStripMenuItem)sender).Text == "Watch Message")
            {
                // "Watch Message" watches the whole message from offset 0 with length 64, in hex
                // and in Intel LSB order.
                RenderableCanMessage renderableCanMessage = new RenderableCanMessage( canMessage, 0, 64, CanBusDataType.HEX, CanBusByteOrder.IntelLSB.ToString(), canMessage.Notes );
                mCanBus.AddMessageToWatchList( renderableCanMessage );
            }
            else if ( ( ( ToolStripMenuItem )sender ).Text == "Watch All Signals" )
            {
                string[] channelNumberAndSignalNames = ((string)((ToolStripMenuItem)sender).Tag).Split(',');
                // Index 0 of the split Tag is the channel, so the signal names start at index 1.
                for(int i = 1; i < channelNumberAndSignalNames.Length; i++ )
                {
                    AddSignal( channelNumberAndSignalNames[0], canMessage, channelNumberAndSignalNames[i] );
                }
            }
            else
            {
                // An individual signal item's text is the signal name, and its Tag is just the
                // channel number.
                AddSignal( (string)((ToolStripMenuItem)sender).Tag, canMessage, ( (ToolStripMenuItem)sender ).Text );
            }
        }

        /// <summary>
        /// Looks up the signal in the descriptor for the channel and adds a RenderableCanMessage
        /// built from its start bit, length, data type and byte order. A signal the descriptor
        /// cannot find adds nothing.
        /// </summary>
        void AddSignal( string channelNumber, CanRxMessage canRxMessage, string SignalName )
        {
            // lookup the signal in the descriptor file
            DbcSignalDescriptor info;

            // Only "1" selects channel 1; every other value uses the channel 2 descriptor.
            if ( channelNumber == "1" )
            {
                info = mCanBus.Channel1CanBusDescriptorFile.GetSignalInfo( canRxMessage.MessageId, SignalName );
            }
            else
            {
                info = mCanBus.Channel2CanBusDescriptorFile.GetSignalInfo( canRxMessage.MessageId, SignalName );
            }

            if( info != null )
            {
                RenderableCanMessage renderableCanMessage = new RenderableCanMessage( canRxMessage, info.StartBit, info.Length, info.RenderDataType, info.ByteOrder, info.SignalName );
                // Offset and Gain are overwritten with the descriptor's Offset and Factor after
                // construction, and DescriptorSignalName records which signal this entry came
                // from.
                renderableCanMessage.Offset = info.Offset;
                renderableCanMessage.Gain = info.Factor;
                renderableCanMessage.DescriptorSignalName = info.SignalName;
                mCanBus.AddMessageToWatchList( renderableCanMessage );
            }
        }

        /// <summary>
        /// Shared by the watch and transmit grids. It commits a dirty cell at once, so checkbox and
        /// combo-box edits raise CellValueChanged without waiting for the cell to lose focus. It
        /// then marks the project as changed.
        /// </summary>
        void dataGridView_CurrentCellDirtyStateChanged( object sender, System.EventArgs e )
        {
            if( (sender as DataGridView).CurrentCell == null )
            {
                return;
            }

            // In the watch list, the VARIABLE column is left to commit the normal way, and editing
            // it does not set the dirty flag here.
            if((sender as DataGridView).Name == "dataGridView_CanBusWatchList")
            {
                if((sender as DataGridView).CurrentCell.ColumnIndex == (sender as DataGridView).Columns["VARIABLE"].Index)
                {
                    return;
                }
            }

            if( (sender as DataGridView).IsCurrentCellDirty )
            {
                (sender as DataGridView).CommitEdit( DataGridViewDataErrorContexts.Commit );
            }

            SetDirtyFlag();
        }

        /// <summary>
        /// Changes in the init-variables window only mark the project dirty; nothing is applied
        /// here.
        /// </summary>
        void ConstructInitVariablesWindow()
        {
            mInitVariablesDockableWindow = new InitVariablesDockableWindow();
            mInitVariablesDockableWindow.DataChanged += new System.EventHandler( mInitVariablesWindow_DataChanged );
        }

        void mInitVariablesWindow_DataChanged( object sender, System.EventArgs e )
        {
            SetDirtyFlag();
        }

        /// <summary>
        /// The tracer keeps the handler and editor references as they are at this moment, so
        /// mMessageHandler and mDeviceCommandEditorDockableWindow must be built before this call.
        /// Clearing the trace counts as a change to the project.
        /// </summary>
        void ConstructMessageTracerWindow()
        {
            mMessageTracerDockableWindow = new MessageTracerDockableWindow();
            mMessageTracerDockableWindow.TraceClearedByUser += (sender, e) => SetDirtyFlag();
            mMessageTracerDockableWindow.MessageHandlerRef = mMessageHandler;
            mMessageTracerDockableWindow.DeviceCommandsEditorDockableWindowRef = mDeviceCommandEditorDockableWindow;
        }

        /// <summary>
        /// Besides marking changes dirty, the script editor's save request reuses the toolbar Save
        /// handler, passing a null EventArgs.
        /// </summary>
        void ConstructScriptEditorWindow()
        {
            mScriptingSystemEditorDockableWindow = new ScriptingSystemEditorDockableWindow();
            mScriptingSystemEditorDockableWindow.ApplyCodeChange += new EventHandler( se_ApplyCodeChange );
            mScriptingSystemEditorDockableWindow.DataChanged += new EventHandler( mScriptingSystemEditorDockable_DataChanged );
            mScriptingSystemEditorDockableWindow.SaveFileEvent += new EventHandler( mScriptingSystemEditorDockable_SaveFileEvent );
        }

        void mScriptingSystemEditorDockable_SaveFileEvent( object sender, EventArgs e )
        {
            toolStripButton_Save_Click( sender, null );
        }
        void mScriptingSystemEditorDockable_DataChanged( object sender, System.EventArgs e )
        {
            SetDirtyFlag();
        }

        /// <summary>
        /// Changes in the device command editor mark the project dirty.
        /// </summary>
        void ConstructDeviceCommandEditorWindow()
        {
            mDeviceCommandEditorDockableWindow = new DeviceCommandsEditorDockableWindow();
            mDeviceCommandEditorDockableWindow.DataChanged += new EventHandler( mDeviceCommandEditorWindow_DataChanged );
        }


        void mDeviceCommandEditorWindow_DataChanged( object sender, System.EventArgs e )
        {
            SetDirtyFlag();
        }

        /// <summary>
        /// Builds the message handler from the settings. It gets the bracket data type in its
        /// constructor, then the initial variables and the auto-response lines, and ConstructEditor
        /// is called last, once the handler holds them. ScriptWindows later reads the auto-response
        /// window from this handler.
        /// </summary>
        void ConstructAutoResponseSystem()
        {
            // message handling classes
            mMessageHandler = new MessageHandler(mSimulatorSettings.Bracket_DataType);
            mMessageHandler.AutoResponseUpdated += new AutoResponseLinesUpdatedEventArgs( mAutoResponseHelper_AutoResponseUpdated );
            mMessageHandler.IntiVariables = mSimulatorSettings.InitVariableValues;
            mMessageHandler.AutoResponseLines = mSimulatorSettings.Autoresponses;
            mMessageHandler.ConstructEditor();
        }

        /// <summary>
        /// Applied filter edits reach mEditFiltersWindow_ChangesApplied.
        /// </summary>
        void ConstructEditFiltersWindow()
        {
            mEditFiltersDockableWindow = new EditFiltersDockableWindow();
            mEditFiltersDockableWindow.ChangesApplied += mEditFiltersWindow_ChangesApplied;
        }

        /// <summary>
        /// Creating the web client window also sets up the web sniffer.
        /// </summary>
        void ConstructWebClientWindow()
        {
            mWebHttpClientDockableWindow = new WebHttpClient.WebHttpClientDockableWindow();
            ConstructWebSniffer();
        }

        /// <summary>
        /// Creates the network statistics window; this method wires no events to it.
        /// </summary>
        void ConstructNetStatWindow()
        {
            mNetStatDockableWindow = new NetStatHelperSystem.NetStatDockableWindow();
        }

        /// <summary>
        /// Builds a display name for a man-in-the-middle TCP peer. Device 2 with the nickname
        /// "Gateway" gives "Device 2 (Gateway)"; a blank nickname gives just "Device 2". Any value
        /// other than 1 uses the device 2 nickname.
        /// </summary>
        string TcpMitmPeerName( int device )
        {
            string nickname = device == 1
                ? mSimulatorSettings.TCP_MITM_Device1_Nickname
                : mSimulatorSettings.TCP_MITM_Device2_Nickname;
            return "Device " + device.ToString() + (string.IsNullOrWhiteSpace( nickname ) ? "" : " (" + nickname + ")");
        }

        /// <summary>
        /// Logs the device 2 endpoint from the settings, then returns whatever
        /// mCommunicationsHandler2.OpenCommunications returns.
        /// </summary>
        bool OpenTcpMitmDestination()
        {
            mCommunicationsDockableWindow.AppendTextToLog(
                GenerateMessageHeader( "SYSTEM", DateTime.Now ) + "Waiting for outgoing TCP connection to " +
                TcpMitmPeerName( 2 ) + " at " + mSimulatorSettings.TCP_MITM_Device2_Connection_IP + ":" +
                mSimulatorSettings.TCP_MITM_Device2_Connection_Port.ToString() + "..." +
                Environment.NewLine );
            return mCommunicationsHandler2.OpenCommunications();
        }

        /// <summary>
        /// Lets a script start or stop recording the message window. The call is ignored once the
        /// form is disposing, and it is re-posted to the UI thread when needed. If the button is
        /// already in the requested state, nothing happens.
        /// </summary>
        void ScriptMessageWindowRecording( bool recording )
        {
            if( IsDisposed || Disposing ) { return; }
            if( InvokeRequired ) { BeginInvoke( (MethodInvoker)(() => ScriptMessageWindowRecording( recording )) ); return; }

            ToolStripButton_Ext button = mCommunicationsDockableWindow.LogToFileToolBarButton;
            if( button.Checked == recording ) { return; }

            // Checked is set before the click handler runs, so the handler sees the state the
            // script asked for.
            button.Checked = recording;
            LogToFileToolBarButton_Click( button,EventArgs.Empty );
        }

        /// <summary>
        /// Same disposal guard and UI-thread hop as above, then the communications display is
        /// cleared.
        /// </summary>
        void ScriptClearMessageWindow()
        {
            if( IsDisposed || Disposing ) { return; }
            if( InvokeRequired ) { BeginInvoke( (MethodInvoker)ScriptClearMessageWindow ); return; }
            mCommunicationsDockableWindow.ClearDisplay();
        }

        // Map of the windows that scripts can show or hide.
        Dictionary<SimulatorWindow, WeifenLuo.WinFormsUI.Docking.DockContent> ScriptWindows()
        {
            // A new map is built on every call, so it reflects the current fields, and a window
            // not yet constructed maps to null. mMessageHandler must already exist, because the
            // auto-response entry is read through it.
            var windows = new Dictionary<SimulatorWindow, WeifenLuo.WinFormsUI.Docking.DockContent>();
            windows[SimulatorWindow.Communications]=mCommunicationsDockableWindow; windows[SimulatorWindow.Properties]=mPropertyDockableWindow;
            windows[SimulatorWindow.DeviceCommandsSidebar]=mDeviceCommandsToolDockableWindow; windows[SimulatorWindow.DeviceCommandsEditor]=mDeviceCommandEditorDockableWindow;
            windows[SimulatorWindow.ScriptEditor]=mScriptingSystemEditorDockableWindow; windows[SimulatorWindow.AutoResponses]=mMessageHandler.are;
            windows[SimulatorWindow.Filters]=mEditFiltersDockableWindow; windows[SimulatorWindow.InitVariables]=mInitVariablesDockableWindow;
            windows[SimulatorWindow.LocalVariables]=mLocalVariableToolDockableWindow; windows[SimulatorWindow.SequenceBuilder]=mSequenceBuilderDockableWindow;
            windows[SimulatorWindow.MessageTracer]=mMessageTracerDockableWindow; windows[SimulatorWindow.CanReceive]=mCanReceiveDockableWindow;
            windows[SimulatorWindow.CanTransmit]=mCanTransmitDockableWindow; windows[SimulatorWindow.CanWatch]=mCanWatchDockableWindow;
            windows[SimulatorWindow.CanStatistics]=mCanStatisticsDockableWindow; windows[SimulatorWindow.WebClient]=mWebHttpClientDockableWindow;
            windows[SimulatorWindow.NetworkStatistics]=mNetStatDockableWindow; windows.Add(SimulatorWindow.AiAssistant,mAiAgentWindow);
            windows.Add(SimulatorWindow.RealtimeGraph,mVariableGraphWindow); return windows;
        }

        /// <summary>
        /// Shows or hides one mapped window. When this call is re-posted from another thread, an
        /// unknown or null window throws later on the UI thread rather than to the original caller.
        /// </summary>
        void ScriptWindowVisibilityRequested( SimulatorWindow window, bool visible )
        {
            if( IsDisposed || Disposing ) { return; }
            if( InvokeRequired ) { BeginInvoke( (MethodInvoker)(() => ScriptWindowVisibilityRequested( window, visible )) ); return; }

            WeifenLuo.WinFormsUI.Docking.DockContent dock;
            if( !ScriptWindows().TryGetValue( window, out dock ) || dock == null )
            {
                throw new InvalidOperationException( "Simulator window is unavailable in this host: " + window.ToString() );
            }

            // Do not dock a second CommunicationsDockableWindow or any other known window.
            if( visible )
            {
                // A window that was never docked is docked into dockPanel1. One already in a panel
                // is shown there again, so the same window instance is reused.
                if( dock.DockPanel == null ) { dock.Show( dockPanel1 ); }
                else { dock.Show(); }
                dock.Activate();
            }
            else
            {
                // Hide keeps the window's content, so showing it again restores it.
                dock.Hide();
            }
        }

        /// <summary>
        /// Applies a whole layout: every mapped window not in the list is hidden, then the listed
        /// windows are shown in order. For example, {Communications, CanWatch, Communications}
        /// hides all the others, shows Communications and then CanWatch, and leaves CanWatch
        /// active.
        /// </summary>
        void ScriptWindowLayoutRequested( SimulatorWindow[] visibleWindows )
        {
            if( IsDisposed || Disposing ) { return; }
            if( InvokeRequired ) { BeginInvoke( (MethodInvoker)(() => ScriptWindowLayoutRequested( visibleWindows )) ); return; }
            var windows = ScriptWindows();
            foreach( SimulatorWindow w in visibleWindows )
            {
                // Fail before changing dock visibility when a layout names a missing window,
                // so a layout is never partially applied.
                if( !windows.ContainsKey(w) || windows[w] == null ) { throw new InvalidOperationException( "Simulator window is unavailable in this host: " + w.ToString() ); }
            }
            // These calls are already on the UI thread, so ScriptWindowVisibilityRequested runs
            // them directly; each call rebuilds the map.
            foreach( SimulatorWindow window in windows.Keys )
            {
                if( !visibleWindows.Contains( window ) && windows[window] != null ) { ScriptWindowVisibilityRequested( window, false ); }
            }
            // Distinct shows a repeated entry only once, at its first position.
            foreach( SimulatorWindow window in visibleWindows.Distinct() ) { ScriptWindowVisibilityRequested( window, true ); }
        }

        /// <summary>
        /// The builder window is owned by mSequenceHandler, which must already exist. Both the
        /// applied changes and the draft edits mark the project dirty.
        /// </summary>
        void ConstructSeqBuilderWindow()
        {
            mSequenceBuilderDockableWindow = mSequenceHandler.SequenceBuilderDockableWindow;
            mSequenceHandler.ChangesApplied += new SequenceHandler.SequenceTableUpdatedEventArgs( MSequenceHandler_ChangesApplied );
            mSequenceBuilderDockableWindow.DraftChanged += (sender, e) => SetDirtyFlag();
        }

        void MSequenceHandler_ChangesApplied( object sender )
        {
            SetDirtyFlag();
        }

        /// <summary>
        /// Stores the new filter mode and rules in the settings, then pushes the same values to the
        /// live filter handler, so the saved project and the running filter stay in step.
        /// </summary>
        void mEditFiltersWindow_ChangesApplied( object sender, FilterSystemMode filterMode, FilterRuleLines filterRuleLines )
        {
            // handle and apply any changes made in the FilterHelperWindow
            mSimulatorSettings.FilteringMode = filterMode;
            mSimulatorSettings.FilterRules = filterRuleLines;
            mFilterHandlerSystem.FilterRuleLines = mSimulatorSettings.FilterRules;
            mFilterHandlerSystem.FilterSystemMode = mSimulatorSettings.FilteringMode;
            SetDirtyFlag();
        }

        /// <summary>
        /// Creates the communications window, gives it a back-reference to this form and wires its
        /// send, repeat and toolbar controls to form handlers. It returns the new window, which is
        /// also kept in mCommunicationsDockableWindow.
        /// </summary>
        CommunicationsDockableWindow ConstructCommunicationsForm()
        {
            mCommunicationsDockableWindow = new CommunicationsDockableWindow();
            mCommunicationsDockableWindow.ParentChromeForm = this;
            mCommunicationsDockableWindow.OutputWindow.SelectionChanged += mCommunicationsFormOutputWindow_SelectionChanged;
            // send events
            mCommunicationsDockableWindow.SendText.KeyDown += CommunicationsFormSendTextCombobox_KeyDown;
            mCommunicationsDockableWindow.SendButton.Click += CommunicationsFormSendButton_Click;
            mCommunicationsDockableWindow.SendDevice1Button.Click += delegate( object sender, EventArgs args )
            {
                // The send text is added to the combo box history only if it is not there already,
                // then it is sent to device 1.
                if( !mCommunicationsDockableWindow.SendText.Items.Contains( mCommunicationsDockableWindow.SendText.Text ) )
                {
                    mCommunicationsDockableWindow.SendText.Items.Add( mCommunicationsDockableWindow.SendText.Text );
                }

                CommunicationsFormSendToDevice( mCommunicationsDockableWindow.SendText.Text, 1 );
            };

            mCommunicationsDockableWindow.RepeatButton.Click += CommunicationsFormRepeatButton_Click;
            mCommunicationsDockableWindow.RepeatDelayTextbox.KeyPress += CommunicationsFormRepeatDelayTextbox_KeyPress;

            // toolbar events
            mCommunicationsDockableWindow.PauseOutputWindowToolBarButton.CheckStateChanged += PauseOutputWindowToolBarButton_CheckStateChanged;
            mCommunicationsDockableWindow.FilterOutputWindowToolBarButton.CheckStateChanged += FilterOutputWindowToolBarButton_CheckStateChanged;
            mCommunicationsDockableWindow.EditFilterWindowToolBarButton.Click += EditFilterWindowToolBarButton_Click;
            mCommunicationsDockableWindow.FilterOutputWindowToolBarButton.Click += FilterOutputWindowToolBarButton_Click;
            mCommunicationsDockableWindow.ShowWhiteSpaceToolBarButton.Click += ShowWhiteSpaceToolBarButton_Click;
            mCommunicationsDockableWindow.LogToFileToolBarButton.Click += LogToFileToolBarButton_Click;
            mCommunicationsDockableWindow.ShowLogFolderToolBarButton.Click += ShowLogFolderToolBarButton_Click;

            return mCommunicationsDockableWindow;
        }



        /// <summary>
        /// The log-folder toolbar button opens the recording folder.
        /// </summary>
        void ShowLogFolderToolBarButton_Click( object sender, EventArgs e )
        {
            OpenRecordingFolder();
        }
    }
}
