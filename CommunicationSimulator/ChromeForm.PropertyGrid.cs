/*
 * Handles the chrome form's work around the send box, the settings property grid, user scripts and
 * simulator files. Send-box text flows through token resolution, a chosen byte converter and
 * terminator framing, then goes out on one of two communications handlers. The sent packet is then
 * filtered, printed and stored as the tracer's current command. The grid's settings object is
 * changed in place: browsable flags are rebuilt from the communication type, and read-only flags
 * follow the connection state, each pass ending with TypeDescriptor.Refresh. mCompiledScript is
 * set when script code is applied and then invoked by reflection for conversions and lifecycle
 * hooks, while saving copies state from the dockable windows into mSimulatorSettings before
 * writing it as XML.
 */
namespace CommunicationSimulator;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Serialization;
using Newtonsoft.Json;
using WeifenLuo.WinFormsUI.Docking;

using Common_DataTypes;
using Common;

public partial class ChromeForm : Form
{
    /// <summary>
    /// Returns true only when bytes were actually handed to a handler; every rejection returns
    /// false, and most of them log a reason first. The device argument picks the port: outside MITM
    /// buffer mode handler 1 is always used, while in that mode device 1 uses handler 1 and other
    /// values use handler 2. Device 0 with Ctrl held is the exception and uses handler 1, so for
    /// example device 0 with Ctrl goes to handler 1 and device 2 goes to handler 2.
    /// </summary>
    private bool CommunicationsFormSendToDevice(string message, int device)
    {
        // Called if the send or repeat button is enabled.
        if ((mCommunicationsDockableWindow.SendButton.Enabled) || (mCommunicationsDockableWindow.RepeatButton.Enabled))
        {
            // Resolve any text tokens against the current
            // send box text before applying send-box conversion and framing.
            string resolvedMessage;
            // A token that cannot be resolved stops the send before any conversion, so a partly
            // substituted message is never transmitted.
            try
            {
                resolvedMessage = mMessageHandler.ReplaceAllTokensInString(message, mSimulatorSettings.Bracket_DataType);
            }
            catch (Exception tokenEx)
            {
                mCommunicationsDockableWindow.AppendTextToLog("!!! Cannot resolve send-box tokens: " + tokenEx.Message + Environment.NewLine);
                return false;
            }

            byte[] message2;
            // The converter setting decides how the resolved text becomes bytes; an unrecognised
            // converter value returns false without logging anything.
            switch (mSimulatorSettings.Send_Box_Converter)
            {
                case SendBoxConverter.Standard_Encoded:
                    message2 = mStandardStringEncoder.GetBytes(resolvedMessage);
                    break;
                case SendBoxConverter.Hex:
                    {
                        // The separators are removed only for the length check. For example "0A 1"
                        // becomes "0A1", which has three digits and is rejected.
                        string hexDigits = resolvedMessage.Replace(" ", "").Replace("-", "");

                        if (hexDigits.Length % 2 != 0)
                        {
                            mCommunicationsDockableWindow.AppendTextToLog("!!! Resolved HEX text [" + resolvedMessage + "] must have an even number of hex digits" + Environment.NewLine);
                            return false;
                        }

                        // This runs on the text with its separators still present, so spaces and
                        // hyphens pass and any other character fails. Because the length check
                        // runs first, "GG1" is reported as odd-length rather than as invalid.
                        if (Regex.IsMatch(resolvedMessage, @"[^A-Fa-f0-9 -]"))
                        {
                            mCommunicationsDockableWindow.AppendTextToLog("!!! Resolved HEX text [" + resolvedMessage + "] contains invalid characters; use hex digits, spaces or hyphens" + Environment.NewLine);
                            return false;
                        }

                        // Text made only of spaces and hyphens passes both earlier checks, because
                        // zero digits is an even count, so it is caught here. For example "- -" is
                        // rejected as empty.
                        if (string.IsNullOrWhiteSpace(resolvedMessage.Replace("-", "")))
                        {
                            mCommunicationsDockableWindow.AppendTextToLog("!!! Resolved HEX text is empty; nothing sent" + Environment.NewLine);
                            return false;
                        }

                        // The converter receives the resolved text with its spaces and hyphens
                        // still in place, not the stripped hexDigits.
                        message2 = Common.Utilities.HexStringToByteArray(resolvedMessage);
                    }
                    break;
                case SendBoxConverter.Script:
                    // The script converter can return null, and the null check below turns that
                    // into a silent failed send.
                    message2 = mMessageHandler.SendBoxConverterViaScript(resolvedMessage);
                    break;
                default:
                    return false;
            }

            // This covers a null from any converter branch; no log line is written here.
            if (message2 == null)
            {
                return false;
            }

            // 65507 is the largest UDP payload over IPv4 (65535 minus the 8-byte UDP header and
            // the 20-byte IP header). The limit is checked on the framed size, so a 65500-byte
            // payload with 8 terminator bytes gives 65508 and is rejected. The framing is computed
            // here only to measure it; the bytes that are sent are framed again below.
            if (mSimulatorSettings.Communication_Type == CommunicationType.UDP_Multicast)
            {
                if (!mCommunicationsHandler1.UDP_Multicast_SendEnabled ||
                    mCommunicationsHandler1.AppendSendingTerminators(message2).Length > 65507)
                {
                    mCommunicationsDockableWindow.AppendTextToLog(
                        "UDP Multicast send rejected: ReceiveOnly or datagram exceeds 65507 bytes including terminators." +
                        Environment.NewLine);
                    return false;
                }
            }

            // This uses the same routing rule as the branch below; commsHandler is kept for the
            // open-port check and for the terminators recorded in the packet.
            CommunicationsHandlerSystem.CommunicationsHandler commsHandler = (IsMitmBufferMode && device != 1 && !(device == 0 && (Control.ModifierKeys & Keys.Control) != 0)) ? mCommunicationsHandler2 : mCommunicationsHandler1;
            // Only MITM buffer mode checks here that the chosen side is open; the heartbeat is not
            // reset when this check fails.
            if (IsMitmBufferMode && !commsHandler.PortsAlreadyOpen)
            {
                return false;
            }
            // The heartbeat timer restarts on every successful send path. The timestamp is taken
            // before sending, so it marks when the send began.
            ResetHeartbeatTimer();
            DateTime timestamp = DateTime.Now;
            if (!IsMitmBufferMode || device == 1 || (device == 0 && (Control.ModifierKeys & Keys.Control) != 0))
            {
                // message2 is replaced with the framed bytes, so the packet's Data includes the
                // terminators, and STX/ETX are also stored separately.
                message2 = mCommunicationsHandler1.AppendSendingTerminators(message2);
                mCommunicationsHandler1.SendData(message2);
            }
            else
            {
                message2 = mCommunicationsHandler2.AppendSendingTerminators(message2);
                mCommunicationsHandler2.SendData(message2);
            }
            // The sending side is labelled with the local nickname, not the remote one.
            MessagePacket messagePacket = new MessagePacket
            {
                Data = message2,
                TimeStamp = timestamp,
                STX = commsHandler.StartTerminatorsForSending,
                ETX = commsHandler.EndTerminatorsForSending,
                DataPacket = new Common.DataPacket
                {
                    DeviceNickname = mSimulatorSettings.Local_Nickname,
                }


            };
            // Filtering happens before printing, so the output window and the tracer both get the
            // filtered packet, not the raw one.
            messagePacket = mFilterHandlerSystem.Filter(messagePacket, mSimulatorSettings.Bracket_DataType, CommunicationsHandlerSystem.CommunicationsHandler.MessageSource.SendBox, mSimulatorSettings.FilterSystemEnabled);
            PrintMessagePacketToOutputWindow(messagePacket, CommunicationsHandlerSystem.CommunicationsHandler.MessageSource.SendBox);
            mMessageTracerDockableWindow.CommandAndResponsesHandler.CurrentCommand = messagePacket;
            return true;
        }
        // When both the send and repeat buttons are disabled, nothing is resolved or sent.
        return false;
    }


    /// <summary>
    /// Only ever turns properties on, so it depends on an earlier pass that hid everything. The
    /// category match is ordinal and case-sensitive. Some properties stay hidden even inside a
    /// matching category: the sniffer Modbus fields outside their own sniffer type, the EtherCAT
    /// adapter IP outside EtherCATECAT, AI_RememberKey always, TCP_Remote_IP for a TCP server and
    /// AutoTCPListenDisconnectTimeMS for a TCP client.
    /// </summary>
    void IfInCatagoryMakeBrowsable(CommunicationSimulatorSettings css,string CatagoryName, PropertyDescriptor pd )
    {
        if (string.Equals(pd.Category, CatagoryName, StringComparison.Ordinal))
        {
            if (pd.Name == "Sniffer_Modbus_ClientChannel" && css.Communication_Type != CommunicationType.SERIAL_Sniffer)
            {
                return;
            }

            if ((pd.Name == "Sniffer_Modbus_Port" || pd.Name == "Sniffer_Modbus_ServerIP") && css.Communication_Type != CommunicationType.ETHERNET_Sniffer)
            {
                return;
            }

            // This check uses EffectiveCommunicationType, while the other type checks here use
            // Communication_Type.
            if (pd.Name == "EtherCAT_Sniffer_DefaultLocalAdapterIP" && css.EffectiveCommunicationType != CommunicationType.EtherCATECAT)
            {
                return;
            }

            // AI_RememberKey is never made visible by this method, even though the AI Agent
            // category is shown for every type.
            if (pd.Name == "AI_RememberKey")
            {
                return;
            }

            if (css.Communication_Type == CommunicationType.TCP_Server && pd.Name == "TCP_Remote_IP")
            {
                return;
            }

            if (css.Communication_Type == CommunicationType.TCP_Client && pd.Name == "AutoTCPListenDisconnectTimeMS")
            {
                return;
            }

            // This assumes the dynamic descriptor holds a property with every name taken from the
            // type's descriptors.
            css.m_dctd.GetProperty(pd.Name).SetIsBrowsable(true);
        }
    }

    /// <summary>
    /// Rebuilds which settings are visible in three steps: hide all properties, show the categories
    /// that belong to the effective communication type, then reapply the per-protocol locks. The
    /// grid's selected object must be a CommunicationSimulatorSettings, because the cast result is
    /// used without a check.
    /// </summary>
    private void HideOrExposePropertyGridSections()
    {
        mCommunicationsDockableWindow.SetMitmSendMode(IsMitmBufferMode);
        CommunicationSimulatorSettings css = mSimulatorSettingsPropertyGrid.SelectedObject as CommunicationSimulatorSettings;
        css.m_dctd.PropertySortOrder = DynamicTypeDescriptor.CustomSortOrder.AscendingByName;
        css.m_dctd.CategorySortOrder = DynamicTypeDescriptor.CustomSortOrder.AscendingByName;

        css.RefreshBracketCodeDescriptions();
        
        // Descriptors are read from the type, not the instance, so the list of names is fixed;
        // each name is then looked up in the instance's dynamic descriptor.
        PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(typeof(CommunicationSimulatorSettings));

        //First hide everything...
        foreach (PropertyDescriptor pd in pdc)
        {
            // Hiding everything first lets the show pass only add properties, so nothing from a
            // previously selected type stays visible.
            css.m_dctd.GetProperty(pd.Name).SetIsBrowsable(false);
        }

        //Then enable the parts that are in the category being used.
        foreach (PropertyDescriptor pd in pdc)
        {
            IfInCatagoryMakeBrowsable(css, "AI Agent", pd);

            // Sniffer types leave out Heartbeat Settings, and the protocol-specific types show
            // only Simulator Settings plus their own category, filtered property by property.
            switch (mSimulatorSettings.EffectiveCommunicationType)
            {
                case CommunicationType.WebSocketClient:
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Web Sniffer", pd);
                    break;
                case CommunicationType.TCP_Client:
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "TCP Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Send And Auto Response Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Window", pd);
                    IfInCatagoryMakeBrowsable(css, "Auto Response System", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Termination", pd);
                    IfInCatagoryMakeBrowsable(css, "Heartbeat Settings", pd);
                    break;
                case CommunicationType.TCP_Server:
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "TCP Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Send And Auto Response Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Window", pd);
                    IfInCatagoryMakeBrowsable(css, "Auto Response System", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Termination", pd);
                    IfInCatagoryMakeBrowsable(css, "Heartbeat Settings", pd);
                    break;
                case CommunicationType.UDP_Multicast:
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "UDP Multicast", pd);
                    IfInCatagoryMakeBrowsable(css, "Send And Auto Response Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Window", pd);
                    IfInCatagoryMakeBrowsable(css, "Auto Response System", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Termination", pd);
                    IfInCatagoryMakeBrowsable(css, "Heartbeat Settings", pd);
                    break;
                case CommunicationType.UDP:
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "UDP", pd);
                    IfInCatagoryMakeBrowsable(css, "Send And Auto Response Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Window", pd);
                    IfInCatagoryMakeBrowsable(css, "Auto Response System", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Termination", pd);
                    IfInCatagoryMakeBrowsable(css, "Heartbeat Settings", pd);
                    break;
                case CommunicationType.UDP_MITM:
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "UDP MITM Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Send And Auto Response Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Window", pd);
                    IfInCatagoryMakeBrowsable(css, "Auto Response System", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Termination", pd);
                    IfInCatagoryMakeBrowsable(css, "Heartbeat Settings", pd);
                    break;
                case CommunicationType.SERIAL:
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Primary Serial Port Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Send And Auto Response Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Window", pd);
                    IfInCatagoryMakeBrowsable(css, "Auto Response System", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Termination", pd);
                    IfInCatagoryMakeBrowsable(css, "Heartbeat Settings", pd);
                    break;
                case CommunicationType.SERIAL_Sniffer:
                    // The Modbus Sniffer category appears for any serial decode protocol other
                    // than Raw.
                    IfInCatagoryMakeBrowsable(css, "Serial Sniffer", pd);

                    if (css.Serial_Decode_Protocol != SerialDecodeProtocol.Raw)
                    {
                        IfInCatagoryMakeBrowsable(css, "Modbus Sniffer", pd);
                    }
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Primary Serial Port Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Secondary Serial Port Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Send And Auto Response Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Window", pd);
                    IfInCatagoryMakeBrowsable(css, "Auto Response System", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Termination", pd);
                    break;
                case CommunicationType.ETHERNET_Sniffer:
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Ethernet Capture", pd);

                    // The IP filter is shown only for Raw decoding and the Modbus Sniffer section
                    // only for Modbus_TCP, so other decode protocols show neither.
                    if (css.Ethernet_Decode_Protocol == EthernetDecodeProtocol.Raw)
                    {
                        IfInCatagoryMakeBrowsable(css, "Ethernet IP Filter", pd);
                    }

                    if (css.Ethernet_Decode_Protocol == EthernetDecodeProtocol.Modbus_TCP)
                    {
                        IfInCatagoryMakeBrowsable(css, "Modbus Sniffer", pd);
                    }
                    IfInCatagoryMakeBrowsable(css, "Send And Auto Response Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Window", pd);
                    IfInCatagoryMakeBrowsable(css, "Auto Response System", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Termination", pd);

                    break;
                case CommunicationType.EtherCATECAT:
                    // Sniffer_DefaultLocalAdapterIP is kept hidden for EtherCATECAT, whatever
                    // category it belongs to.
                    if (!(pd.Name == "Sniffer_DefaultLocalAdapterIP"))
                    {
                        IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                        IfInCatagoryMakeBrowsable(css, "Ethernet Capture", pd);
                        IfInCatagoryMakeBrowsable(css, "EtherCAT Sniffer Settings", pd);
                    }

                    break;
                case CommunicationType.EtherCATMaster:
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    // The EtherCAT master section also depends on a feature flag; without it, only
                    // Simulator Settings is shown.
                    if (ApplicationFeatures.EtherCatMasterEnabled)
                    {
                        IfInCatagoryMakeBrowsable(css, "EtherCAT Master Settings", pd);
                    }
                    break;
                case CommunicationType.ProfinetController:
                case CommunicationType.ProfinetDevice:
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    // ShowProfinetProperty filters individual properties inside the PROFINET
                    // category; the FDX, Modbus and OPC UA cases below work the same way with
                    // their own predicates.
                    if (css.ShowProfinetProperty(pd.Name))
                    {
                        IfInCatagoryMakeBrowsable(css, "PROFINET Settings", pd);
                    }
                    break;
                case CommunicationType.FDXSimulator:
                case CommunicationType.FDXSniffer:
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    if (css.ShowFdxProperty(pd.Name)) IfInCatagoryMakeBrowsable(css, "FDX Settings", pd);
                    break;
                case CommunicationType.ModbusClient:
                case CommunicationType.ModbusServer:
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    if (css.ShowModbusProperty(pd.Name)) IfInCatagoryMakeBrowsable(css, "Modbus Settings", pd);
                    break;
                case CommunicationType.OpcUaClient:
                case CommunicationType.OpcUaServer:
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    if (css.ShowOpcUaProperty(pd.Name)) IfInCatagoryMakeBrowsable(css, "OPC UA Settings", pd);
                    break;
                case CommunicationType.TCP_MITM:
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "MITM Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Send And Auto Response Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Window", pd);
                    IfInCatagoryMakeBrowsable(css, "Auto Response System", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Termination", pd);
                    IfInCatagoryMakeBrowsable(css, "Heartbeat Settings", pd);
                    break;
                case CommunicationType.Serial_MITM:
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Primary Serial Port Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Secondary Serial Port Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Send And Auto Response Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Window", pd);
                    IfInCatagoryMakeBrowsable(css, "Auto Response System", pd);
                    IfInCatagoryMakeBrowsable(css, "Message Termination", pd);
                    IfInCatagoryMakeBrowsable(css, "Heartbeat Settings", pd);
                    break;
                case CommunicationType.CAN:
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    IfInCatagoryMakeBrowsable(css, "CAN Settings", pd);
                    break;
                // Any type not listed above shows only Simulator Settings and AI Agent.
                default:
                    IfInCatagoryMakeBrowsable(css, "Simulator Settings", pd);
                    break;
            }


        }

        // CAN capabilities and the protocol locks run after the browsable pass so they act on the
        // final visibility.
        if (mSimulatorSettings.Communication_Type == CommunicationType.CAN)
            ApplyCanCapabilities(mCanBus.AvailableChannels);
        // Reapply the FDX field locks now that everything has been made
        // (non-)browsable above.
        ApplyFdxPropertyLocks();
        // Same for PROFINET.
        ApplyProfinetPropertyLocks();
        // Same for Modbus.
        ApplyModbusPropertyLocks();
        // Same for OPC UA.
        ApplyOpcUaPropertyLocks();

        // The receive end mode is fixed for UDP Multicast.
        css.m_dctd.GetProperty("Receive_End_Mode").SetIsReadOnly(mSimulatorSettings.Communication_Type == CommunicationType.UDP_Multicast);
        // Multicast forces the UDP receive end mode as well as locking the field, so a value
        // stored earlier cannot stay active.
        if (mSimulatorSettings.Communication_Type == CommunicationType.UDP_Multicast)
            mSimulatorSettings.Receive_End_Mode = ReceiveTermMode.UDP;

        // The grid only picks up the changed descriptor flags after this refresh.
        TypeDescriptor.Refresh(css);
    }


    /// <summary>
    /// Builds a fresh map from "Category,DisplayName" to the property name, replacing any previous
    /// map. For example, category "UDP" with display name "X" gives the key "UDP,X". Dictionary.Add
    /// throws if two properties share both category and display name.
    /// </summary>
    private void PopulateDisplayNameToPropertyTable()
    {
        mDisplayNameToPropertyTable = new Dictionary<string, string>();
        PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(typeof(CommunicationSimulatorSettings));

        foreach (PropertyDescriptor pd in pdc)
        {
            mDisplayNameToPropertyTable.Add(pd.Category + "," + pd.DisplayName, pd.Name);
        }
    }


    /// <summary>
    /// Passing true locks the settings that cannot change on an open link, and false unlocks them.
    /// Nickname fields are explicitly left editable in both states.
    /// </summary>
    private void SetConnectDisconnectReadonlys(Boolean Connected)
    {
        CommunicationSimulatorSettings css = mSimulatorSettingsPropertyGrid.SelectedObject as CommunicationSimulatorSettings;

        css.m_dctd.GetProperty("Communication_Type").SetIsReadOnly(Connected);

        // CAN settings are fixed for the lifetime of an open connection.
        foreach (string canProperty in new[] { "CAN_Device_ID", "CAN_Channel_1_Enabled", "CAN_Channel_1_Baud",
                                                "CAN_Channel_2_Enabled", "CAN_Channel_2_Baud" })
            css.m_dctd.GetProperty(canProperty).SetIsReadOnly(Connected);
        // This runs after the CAN locks above are set, so the channel capabilities are applied on
        // top of them.
        ApplyCanCapabilities(mCanBus.AvailableChannels);

        //Serial
        css.m_dctd.GetProperty("Serial_Remote_Nickname").SetIsReadOnly(false);
        css.m_dctd.GetProperty("Serial_Port_Name").SetIsReadOnly(Connected);
        css.m_dctd.GetProperty("Serial_BaudRate").SetIsReadOnly(Connected);
        css.m_dctd.GetProperty("Serial_DataBits").SetIsReadOnly(Connected);
        css.m_dctd.GetProperty("Serial_Parity").SetIsReadOnly(Connected);
        css.m_dctd.GetProperty("Serial_StopBits").SetIsReadOnly(Connected);
        css.m_dctd.GetProperty("Serial_Handshake").SetIsReadOnly(Connected);



        css.m_dctd.GetProperty("Serial2_Remote_Nickname").SetIsReadOnly(false);
        css.m_dctd.GetProperty("Serial2_Port_Name").SetIsReadOnly(Connected);

        //TCP
        css.m_dctd.GetProperty("TCP_Remote_IP").SetIsReadOnly(Connected);
        css.m_dctd.GetProperty("TCP_Port").SetIsReadOnly(Connected);
        css.m_dctd.GetProperty("AutoTCPListenDisconnectTimeMS").SetIsReadOnly(Connected);

        //UDP
        css.m_dctd.GetProperty("UDP_Remote_IP").SetIsReadOnly(Connected);
        css.m_dctd.GetProperty("UDP_Destination_Port").SetIsReadOnly(Connected);
        css.m_dctd.GetProperty("UDP_Receive_Port").SetIsReadOnly(Connected);


        // Sniffer, MITM and multicast settings are matched by name prefix or category rather than
        // listed one by one. A matching name that ends in "_Nickname" stays editable while
        // connected; any other match follows Connected.
        foreach (PropertyDescriptor pd in TypeDescriptor.GetProperties(typeof(CommunicationSimulatorSettings)))
        {
            if (pd.Name == "Ethernet_Decode_Protocol" || pd.Name == "Serial_Decode_Protocol" || pd.Name.StartsWith("Sniffer_Modbus_", StringComparison.Ordinal) || pd.Category == "Ethernet Capture" || pd.Category == "Ethernet IP Filter" || pd.Category == "EtherCAT Sniffer Settings" || pd.Name.StartsWith("UDP_MITM_", StringComparison.Ordinal) || pd.Name.StartsWith("TCP_MITM_", StringComparison.Ordinal) || pd.Name.StartsWith("UDP_Multicast_", StringComparison.Ordinal))
            {
                css.m_dctd.GetProperty(pd.Name).SetIsReadOnly(Connected && !pd.Name.EndsWith("_Nickname", StringComparison.Ordinal));
            }
        }

        // The receive end mode is fixed for UDP Multicast.
        css.m_dctd.GetProperty("Receive_End_Mode").SetIsReadOnly(mSimulatorSettings.Communication_Type == CommunicationType.UDP_Multicast);

        // This refresh makes the grid show the new read-only flags at once.
        TypeDescriptor.Refresh(css);

    }

    private void toolStripButtonEditAutoResponses_Click(object sender, EventArgs e)
    {
        // Acts as a toggle: a hidden auto-response editor is docked into dockPanel1, and a visible
        // one is hidden.
        if (mMessageHandler.are.IsHidden)
        {
            mMessageHandler.DisplayEditor(dockPanel1);
        }
        else
        {
            mMessageHandler.are.Hide();
        }
    }



    private void toolStripButtonEnableAutoResponse_CheckedChanged(object sender, EventArgs e)
    {
        // This only starts mUpdateDataPropertyGridDelay; any grid update happens where that
        // timer's handler runs.
        mUpdateDataPropertyGridDelay.Start();
    }

    private void toolStripButton_Advanced_Click(object sender, EventArgs e)
    {
        // The window is shown in the dock panel first and then moved to the right dock.
        mPropertyDockableWindow.Show(dockPanel1);
        mPropertyDockableWindow.DockState = DockState.DockRight;
    }

    private void toolStripButton_AutoResponseScript_Click(object sender, EventArgs e)
    {
        mScriptingSystemEditorDockableWindow.Show(dockPanel1);
    }

    /// <summary>
    /// The sender must be the scripting editor window, because it is cast directly. The new code is
    /// stored in the settings before compiling, so if CompileScript throws, the settings hold the
    /// new code while the old compiled script stays in use. On a normal return, the form and the
    /// message handler both get the new compiled assembly.
    /// </summary>
    private void se_ApplyCodeChange(object sender, EventArgs e)
    {
        ScriptingHandlerSystem.ScriptingSystemEditorDockableWindow se = (ScriptingHandlerSystem.ScriptingSystemEditorDockableWindow)sender;

        mSimulatorSettings.ScriptingCode.ScriptCode = se.ScriptCode;

        ScriptingHandlerSystem.CompilerResult cr = CompileScript(mSimulatorSettings.ScriptingCode.ScriptCode, "SimulatorScripting");

        // This is assigned even when the compile reported errors; HasErrors is only logged inside
        // CompileScript.
        mCompiledScript = cr.CompiledAssembly;
        mMessageHandler.CompiledScript = mCompiledScript;

        this.SetDirtyFlag();
    }

    /// <summary>
    /// Returns the compiler result whether or not it has errors, logging WARN for errors and INFO
    /// for success. Exceptions are logged as ERROR and rethrown with their original stack.
    /// </summary>
    public ScriptingHandlerSystem.CompilerResult CompileScript(string SourceString, string ClassName)
    {
        try
        {
            ScriptingHandlerSystem.CompilerResult compilerResult = ScriptingHandlerSystem.ScriptingHelpers.CompileAndCreateScript(SourceString, ClassName, mAllowDebug, mAppTempFolderCurrentInstancePath);
            DiagnosticLog.Write(compilerResult.CompilerResults.Errors.HasErrors ? "WARN" : "INFO", "Scripting", compilerResult.CompilerResults.Errors.HasErrors ? "Script compilation failed" : "Script compiled and constructed", null);
            return compilerResult;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("ERROR", "Scripting", "Script compilation or initialization failed", ex);
            throw;
        }
    }



    /// <summary>
    /// Calls the script's MessageWindowConverter by reflection on the raw bytes. Any failure,
    /// including a missing method or a null script, comes back as an "Error in Script:" string
    /// instead of an exception, so the message window shows it.
    /// </summary>
    private string MessageWindowConverterViaScript(byte[] data)
    {
        // The scope from EnterScriptSendCallback is disposed when the method returns, on both the
        // success and the error path.
        using var _ = Common.Utilities.EnterScriptSendCallback();
        try
        {
            return (string)mCompiledScript.GetType().GetMethod("MessageWindowConverter").Invoke(mCompiledScript, new object[] { data });
        }
        catch (Exception ex)
        {
            return "Error in Script:" + ex.Message;
        }
    }

    /// <summary>
    /// If the script is null, has no SimulatorConnected method or throws, the call fails silently;
    /// a missing method surfaces as a null reference that the empty catch absorbs. The disconnect
    /// and file-loaded hooks below behave the same way.
    /// </summary>
    private void ConnectionMadeCallScriptEvent()
    {
        try
        {
            mCompiledScript.GetType().GetMethod("SimulatorConnected").Invoke(mCompiledScript, null);
        }
        catch { }
    }

    private void DisonnectionMadeCallScriptEvent()
    {
        try
        {
            mCompiledScript.GetType().GetMethod("SimulatorDisconnected").Invoke(mCompiledScript, null);
        }
        catch { }
    }

    private void SimulatorFileLoadedCallScriptEvent()
    {
        try
        {
            mCompiledScript.GetType().GetMethod("SimulatorFileLoaded").Invoke(mCompiledScript, null);
        }
        catch { }
    }




    /// <summary>
    /// The click only marks the simulator as changed; the toggle state is read elsewhere.
    /// </summary>
    private void toolStripButton_AutoRespond_Click(object sender, EventArgs e)
    {
        this.SetDirtyFlag();
    }
    /// <summary>
    /// Save failures are logged and shown to the user but not rethrown, so the form stays usable.
    /// </summary>
    private void toolStripButton_Save_Click(object sender, EventArgs e)
    {
        try
        {
            SaveSimulatorFileCore(sender, e);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("ERROR", "File", "Simulator save failed", ex);
            MessageBox.Show("Could not save the simulator file: " + ex.Message, mAppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Copies live state from the repeat box, script editor, tracer, CAN bus and sequence builder
    /// into mSimulatorSettings, then writes the whole object as XML. A cancelled dialog writes
    /// nothing and leaves the dirty flag set.
    /// </summary>
    private void SaveSimulatorFileCore(object sender, EventArgs e)
    {
        DiagnosticLog.Write("INFO", "File", "Simulator save requested", null);
        //First check the repeat interval and set the variable in settings with it 
        float value = 1.0f;
        // float.TryParse uses the current culture; unparsable text leaves the previous RepeatValue
        // in place.
        if (float.TryParse(mCommunicationsDockableWindow.RepeatDelayTextbox.Text, out value))
        {
            mSimulatorSettings.RepeatValue = value;
        }

        mSimulatorSettings.ScriptingCode.ScriptCode = mScriptingSystemEditorDockableWindow.ScriptCode;

        mSimulatorSettings.CommandsAndResponses = mMessageTracerDockableWindow.CommandAndResponsesHandler.CommandsAndResponses;
        mSimulatorSettings.CanBus = mCanBus;

        Common.Sequences seqs;
        // A failed sequence capture stops before any file is written, but the assignments made
        // above remain in mSimulatorSettings.
        if (!mSequenceBuilderDockableWindow.TryCaptureSequences(out seqs))
            return;   // nothing saved
        mSimulatorSettings.Sequences = seqs;
        mSimulatorSettings.SelectedSeqIndex = mSequenceBuilderDockableWindow.SelectedSeqIndex;

        // The dialog opens when the sender's text is "Save As..." or when no path has been chosen
        // yet.
        if (sender.ToString() == "Save As..." || string.IsNullOrEmpty(mCurrentFullPathForSimulator))
        {

            // Set filter for file extension and default file name 
            saveFileDialog1.Filter = "Simulator|*.Simulator";
            saveFileDialog1.Title = "Save Simulator File";
            // With no current path, this suggests an empty file name.
            saveFileDialog1.FileName = System.IO.Path.GetFileName(mCurrentFullPathForSimulator);

            //Set the initial directory to the Simulator Folder by Default
            string SimulatorFolder = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), "Simulators");
            // The Simulators folder next to the executable is created on demand so the dialog has
            // a valid starting directory.
            if (!System.IO.Directory.Exists(SimulatorFolder))
                System.IO.Directory.CreateDirectory(SimulatorFolder);
            saveFileDialog1.InitialDirectory = SimulatorFolder;

            // Call the ShowDialog method to show the dialog box.
            DialogResult saveResult = saveFileDialog1.ShowDialog();

            // If the file name is not an empty string open it for saving.
            if (saveResult == DialogResult.OK && saveFileDialog1.FileName != "")
            {

                // Open the selected file to write.
                //Write the Scenario XML File along with all Sim Settings


                mSimulatorSettings.SimulatorVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // The serializer is built from the runtime type, so every public serializable
                // member of the settings object ends up in the file, including the version stamp
                // set just before.
                XmlSerializer xml = new XmlSerializer(mSimulatorSettings.GetType());
                TextWriter textWriter = new StreamWriter(saveFileDialog1.FileName);
                xml.Serialize(textWriter, mSimulatorSettings);
                textWriter.Close();

                // The current path is updated only after the write succeeds, and then the dirty
                // flag is cleared and the program state is saved.
                mCurrentFullPathForSimulator = saveFileDialog1.FileName;

                this.ClearDirtyFlag();
                SaveProgramState();
            }
        }
        else
        {
            if (!string.IsNullOrEmpty(mCurrentFullPathForSimulator))
            {

                mSimulatorSettings.SimulatorVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                XmlSerializer xml = new XmlSerializer(mSimulatorSettings.GetType());
                TextWriter textWriter = new StreamWriter(mCurrentFullPathForSimulator);
                xml.Serialize(textWriter, mSimulatorSettings);
                textWriter.Close();
                this.ClearDirtyFlag();
                SaveProgramState();

            }
            else
            {
                MessageBox.Show("Error saving file");
            }

        }
    }

    /// <summary>
    /// Opens a simulator file from the Simulators folder, creating the folder if it is missing.
    /// </summary>
    private void toolStripButton_Open_Click(object sender, EventArgs e)
    {
        // Set filter for file extension and default file name 
        openFileDialog1.Filter = "Simulator|*.Simulator";
        openFileDialog1.FileName = "";
        openFileDialog1.Title = "Open Simulator File";

        //Set the initial directory to the Simulator Folder by Default
        string SimulatorFolder = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), "Simulators");
        if (!System.IO.Directory.Exists(SimulatorFolder))
            System.IO.Directory.CreateDirectory(SimulatorFolder);

        openFileDialog1.InitialDirectory = SimulatorFolder;


        if (openFileDialog1.ShowDialog() == DialogResult.OK)
        {
            string FileName = openFileDialog1.FileName;

            try
            {
                // The path, dirty flag and program state change only after LoadSimulatorFile
                // returns. Any exception it throws is swallowed, leaving those three as they were
                // with no message shown.
                LoadSimulatorFile(FileName);
                mCurrentFullPathForSimulator = FileName;
                this.ClearDirtyFlag();
                SaveProgramState();
            }
            catch
            {

            }
        }
    }



}
