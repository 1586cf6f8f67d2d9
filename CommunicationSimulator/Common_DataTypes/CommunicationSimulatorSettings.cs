/*
 * Holds the options of one simulator file, both for XML saving and for editing in a property grid,
 * with XmlIgnore and Browsable attributes deciding what is stored and what is shown. Most members
 * are plain auto-properties. The ones with logic do one of three things: validate a range and
 * throw, fold an old EtherCAT sniffer type into the Ethernet sniffer plus a decode protocol, or
 * forward to a per-role settings object for FDX, PROFINET, Modbus and OPC UA chosen by
 * Communication_Type. The constructor installs a dynamic type descriptor into m_dctd and then
 * assigns defaults, which a deserializer later overwrites with saved values. Seven setters raise
 * PropertyChanged; all other changes are silent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.IO;
using System.Drawing.Design;
using Common;
using DynamicTypeDescriptor;
using ScriptingHandlerSystem;
using CanCommunication;

namespace Common_DataTypes
{
    
    /// <summary>
    /// Listeners hear only seven properties: Communication_Type, PacketLogging_Options,
    /// Send_Start_Chars, Receive_Start_Chars, Auto_Respond, CAN_NumberFormat and
    /// CAN_TimeDeltaFormat. Code bound to any other property must refresh itself after a change.
    /// XmlIgnore members are computed views or in-memory values, so they are rebuilt from other
    /// state rather than loaded. Several setters throw on bad input, so an out-of-range value in a
    /// saved file fails during deserialization instead of being clamped.
    /// </summary>
    public class CommunicationSimulatorSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Created for every instance by ProviderInstaller.Install in the constructor, including
        /// instances built by the deserializer. RefreshBracketCodeDescriptions changes help text
        /// through it. XmlIgnore keeps it out of the file.
        /// </summary>
        [XmlIgnore]
        public DynamicCustomTypeDescriptor m_dctd;
        /// <summary>
        /// After the constructor this field never holds EtherCAT_Sniffer, because the
        /// Communication_Type setter rewrites that value before storing it.
        /// EffectiveCommunicationType rebuilds the distinction from this field and
        /// Ethernet_Decode_Protocol.
        /// </summary>
        private CommunicationType mCommunication_Type;
        private PacketLogging_Options mPacketLogging_Options;
        private bool mAuto_Respond;
        public event PropertyChangedEventHandler PropertyChanged;
        private string mSend_Start_Chars;
        private string mReceive_Start_Chars;
        /// <summary>
        /// The constructor does not assign this field, so it stays zero until set. The Log_MaxFiles
        /// description treats zero as keeping every recording.
        /// </summary>
        private int logMaxFiles;
        /// <summary>
        /// Starts as the enum's zero value because neither an initializer nor the constructor
        /// assigns it. That default never passes through the Enum.IsDefined check in
        /// UDP_Multicast_Operation.
        /// </summary>
        private UdpMulticastOperation udpMulticastOperation;

        /// <summary>
        /// Two independent Modbus endpoint configurations, one per role, saved in the file but
        /// hidden from the grid. The Modbus_* grid properties edit whichever one
        /// CurrentModbusSettings selects. These initializers run before the constructor body, so
        /// both objects exist even when a loaded file omits them.
        /// </summary>
        [Browsable(false)] public ModbusSettings Modbus_Client { get; set; } = new ModbusSettings();
        [Browsable(false)] public ModbusSettings Modbus_Server { get; set; } = new ModbusSettings();
        #region WebSniffer Options

        /// <summary>
        /// Initial values written directly to fields skip the validating setters, so they must
        /// already obey the setter rules. Port 8888 lies inside the 1024 to 65535 range that
        /// WebSniffer_Port enforces.
        /// </summary>
        private int webSnifferPort = 8888;
        private string webSnifferHosts = "example.com, www.example.com";

        [Id(920, 920)]
        [Category("Web Sniffer")]
        [DisplayName("Proxy Port")]
        [Description("Local loopback proxy port from 1024 to 65535. Change while the proxy is stopped.")]
        public int WebSniffer_Port
        {
            get { return webSnifferPort; }
            set
            {
                // Values outside 1024 to 65535 throw ArgumentOutOfRangeException before the field
                // is touched, so a failed set keeps the previous port. For example, 80 is rejected
                // and 8080 is stored.
                if (value < 1024 || value > 65535) throw new ArgumentOutOfRangeException(nameof(value));
                webSnifferPort = value;
            }
        }

        [Id(921, 920)]
        [Category("Web Sniffer")]
        [DisplayName("Capture Hosts")]
        [Description("Exact hostnames separated by commas; other HTTPS hosts pass through encrypted. No schemes, paths or wildcards.")]
        public string WebSniffer_Hosts
        {
            get { return webSnifferHosts; }
            set
            {
                // Null is treated as an empty string, which yields no entries and is then
                // rejected. Commas, semicolons, carriage returns and line feeds all separate
                // entries, and empty pieces are dropped, so "alpha;;beta" gives two hosts. A piece
                // made only of spaces survives the split, trims to empty and then fails the host
                // check.
                var hosts = (value ?? "").Split(new[]{',',';','\r','\n'}, StringSplitOptions.RemoveEmptyEntries);
                // Entries are trimmed only for this check. The whole value fails if it has fewer
                // than 1 or more than 100 entries, or if Uri.CheckHostName returns Unknown for any
                // entry. CheckHostName also recognises IPv4 and IPv6 literals, so addresses pass
                // alongside DNS names.
                if (hosts.Length == 0 || hosts.Length > 100 || hosts.Any(h => Uri.CheckHostName(h.Trim()) == UriHostNameType.Unknown))
                    throw new ArgumentException("Provide 1 to 100 exact hostnames or IP addresses.");
                // The raw text is stored, not the trimmed list, so the user's spacing and
                // separators round-trip unchanged. Any reader must split and trim the text again.
                webSnifferHosts = value;
            }
        }

        [Id(922, 920)]
        [Category("Web Sniffer")]
        [DisplayName("Capture Bodies")]
        [Description("Capture request and response body previews, decoded and bounded to 64 KiB. Bodies may contain sensitive data.")]
        public bool WebSniffer_CaptureBodies { get; set; } = true;

        [Id(923, 920)]
        [Category("Web Sniffer")]
        [DisplayName("Use Windows Proxy")]
        [Description("Temporarily route compatible applications through the local proxy. Stop Proxy restores previous Windows settings. Applications with their own proxy need manual routing.")]
        public bool WebSniffer_WindowsProxy { get; set; } = true;

        [Id(20, 1)]
        [Category("Simulator Settings")]
        [DisplayName("Recording Folder")]
        [Description("Folder for Message Window recordings. Empty uses the program Logs folder. Change while disconnected; new recordings use the selected folder.")]
        public string Log_Folder { get; set; } = "";

        // Parse it for backward compatibility but never write it beside its replacement.
        private string legacyEtherCatAdapter = "";
        /// <summary>
        /// Starts at 10, inside the 2 to 20 range enforced by EtherCAT_Master_CycleMilliseconds.
        /// The constructor later assigns 10 again through that setter.
        /// </summary>
        private int etherCatMasterCycleMilliseconds = 10;
        private string udpMulticastGroup = "239.255.0.1";
        private string udpMulticastInterface = "0.0.0.0";
        /// <summary>
        /// These multicast defaults are raw field values, so they skip UdpMulticastValidation and
        /// the range checks in the matching properties. Port 10000 and TTL 1 lie within 1 to 65535
        /// and 0 to 255. The constructor assigns none of the multicast settings, so these values
        /// and the property initializers below are the defaults.
        /// </summary>
        private int udpMulticastPort = 10000;
        private int udpMulticastTtl = 1;

        [Id(6, 41)][Category("UDP Multicast")][DisplayName("Local Loopback")][Description("Windows receive option: allow this socket to receive multicast sent by any process on this machine. False suppresses same-host reception, including own sends. No effect in SendOnly. Default true.")]
        public bool UDP_Multicast_Loopback { get; set; } = true;
        [Id(7, 41)][Category("UDP Multicast")][DisplayName("Share Receive Port")][Description("Allow multiple multicast receivers to bind this group port. Default true. Does not affect SendOnly. Unicast data sent to this port is ignored.")]
        public bool UDP_Multicast_Share_Port { get; set; } = true;
        [Id(8, 41)][Category("UDP Multicast")][DisplayName("Nickname")][Description("Name for received multicast messages in the Message Window; sender, group and receiving interface are also shown.")]
        public string UDP_Multicast_Nickname { get; set; } = "Multicast";

        private string mAiModel = "";
        /// <summary>
        /// Held only in memory. AI_ApiKey is XmlIgnore and hidden, and AI_ApiKeyStatus exposes only
        /// whether this field is empty, so no member of this class writes the key to the file or
        /// the grid.
        /// </summary>
        private string mAiApiKey = "";
        /// <summary>
        /// These defaults match the DefaultValue attributes on AI_OutputTokenBudget,
        /// AI_TaskToolRounds and AI_TaskMinutes (16384, 32 and 15), and each lies inside its
        /// setter's range.
        /// </summary>
        private int aiOutputTokens = 16384;
        private int aiToolRounds = 32;
        private int aiTaskMinutes = 15;
        [Id(933, 9999)][Category("AI Agent")][DisplayName("OpenAI context compaction")][DefaultValue(true)][Description("Enable server context compaction at 50000 tokens for supported OpenAI models. Preserve encrypted checkpoints in saved history. Unsupported models may reject this option; on by default.")]
        public bool AI_ContextCompaction { get; set; } = true;
        [Id(903, 9999)][Category("AI Agent")][DisplayName("Remember API key")][Browsable(false)][DefaultValue(true)][Description("Store this provider key in Windows Credential Manager for this Windows user.")]
        public bool AI_RememberKey { get; set; } = true;
        [Id(904, 9999)][Category("AI Agent")][DisplayName("Allow web search")][DefaultValue(true)]
        public bool AI_WebSearch { get; set; } = true;
        [Id(905, 9999)][Category("AI Agent")][DisplayName("Share settings, script and commands")][DefaultValue(true)][Description("Allow API chat to read simulator settings, scripts, device commands, Auto Responses and variables, and use simulator tools. Saved in this simulator file.")]
        public bool AI_ShareContext { get; set; } = true;
        /// <summary>
        /// Accepts 1024 to 65536 inclusive and otherwise throws ArgumentOutOfRangeException,
        /// leaving the old budget in place. For example, 512 fails and 65536 is stored.
        /// </summary>
        [Id(930, 9999)][Category("AI Agent")][DisplayName("OpenAI output token budget")][DefaultValue(16384)][Description("Maximum OpenAI output plus reasoning tokens per response. Higher budgets may increase cost. Use a value supported by your model, from 1024 to 65536.")]
        public int AI_OutputTokenBudget { get => aiOutputTokens; set { if (value < 1024 || value > 65536) throw new ArgumentOutOfRangeException(nameof(value)); aiOutputTokens = value; } }
        /// <summary>
        /// Accepts 1 to 64 rounds. Zero or 65 throws, and the stored count is unchanged.
        /// </summary>
        [Id(931, 9999)][Category("AI Agent")][DisplayName("Task tool rounds")][DefaultValue(32)][Description("Maximum completed provider/tool rounds per Send, from 1 to 64. Continue task resumes from checkpoints without replaying completed actions.")]
        public int AI_TaskToolRounds { get => aiToolRounds; set { if (value < 1 || value > 64) throw new ArgumentOutOfRangeException(nameof(value)); aiToolRounds = value; } }
        /// <summary>
        /// Accepts 1 to 60 minutes. Because the setter throws, a saved file holding 0 or 90 fails
        /// to load this property instead of being clamped.
        /// </summary>
        [Id(932, 9999)][Category("AI Agent")][DisplayName("Task time limit (minutes)")][DefaultValue(15)][Description("Cancellable time budget per Send or Continue task, from 1 to 60 minutes. Already completed edits remain applied after timeout.")]
        public int AI_TaskMinutes { get => aiTaskMinutes; set { if (value < 1 || value > 60) throw new ArgumentOutOfRangeException(nameof(value)); aiTaskMinutes = value; } }
        /// <summary>
        /// This flag and the other auto-accept and device-control flags below have no initializer,
        /// so they start false, matching their DefaultValue(false) attributes. The AI flags marked
        /// DefaultValue(true) reach true through their initializers instead.
        /// </summary>
        [Id(906, 9999)][Category("AI Agent")][DisplayName("Allow MCP agents")][DefaultValue(false)][Description("Enable the named-pipe bridge for compatible MCP clients. Saved in this simulator file; the connection name stays the same for this executable folder across restarts.")]
        public bool AI_AllowMcp { get; set; }
        /// <summary>
        /// The getter returns a fixed label and the setter discards whatever it receives, so the
        /// row holds no data. XmlIgnore keeps the label out of files, and only the attached editor
        /// gives the row any effect.
        /// </summary>
        [Id(907, 9999)][Category("AI Agent")][DisplayName("MCP setup")][XmlIgnore][Editor("CommunicationSimulator.AiMcpSetupEditor, CommunicationSimulator", typeof(UITypeEditor))]
        public string AI_McpSetup { get => "Open connection setup..."; set { } }
        [Id(908, 9999)][Category("AI Agent")][DisplayName("Allow AI device control")][DefaultValue(false)][Description("Allow AI tools to connect/disconnect configured serial, TCP or UDP communications, send text, activate the script draft and perform module actions. Passive Message Window, connection status, module snapshot and job status reads do not require this permission. Saved in this simulator file. The AI cannot change this permission.")]
        public bool AI_AllowDeviceControl { get; set; }
        [Id(909, 9999)][Category("AI Agent")][DisplayName("Auto accept settings")][DefaultValue(false)][Description("Automatically apply new AI scalar and module configuration proposals while disconnected. Actions that start capture or send traffic remain separate. Saved in this simulator file; the AI cannot change this option.")]
        public bool AI_AutoAcceptSettings { get; set; }
        [Id(910, 9999)][Category("AI Agent")][DisplayName("Auto accept scripts")][DefaultValue(false)][Description("Automatically accept new AI script proposals while disconnected. Accepted API and MCP scripts validate, compile and activate immediately. Saved in this simulator file.")]
        public bool AI_AutoAcceptScripts { get; set; }
        [Id(911, 9999)][Category("AI Agent")][DisplayName("Auto accept device commands")][DefaultValue(false)][Description("Automatically apply new AI device-command list proposals while disconnected. Does not send commands. Saved in this simulator file.")]
        public bool AI_AutoAcceptCommands { get; set; }
        [Id(912, 9999)][Category("AI Agent")][DisplayName("Auto accept auto responses")][DefaultValue(false)][Description("Automatically apply AI Auto Response table and initial-variable proposals while disconnected. Does not enable Auto Respond, connect or send. Saved in this simulator file.")]
        public bool AI_AutoAcceptResponses { get; set; }
        #endregion
        /// <summary>
        /// Hidden from the grid but not XmlIgnore, so the conversation state is written to and read
        /// from the simulator file. It stays null until something assigns it, because the
        /// constructor does not.
        /// </summary>
        [Browsable(false)] public AiConversationState AiConversation { get; set; }

        [Id(900, 9999)][Category("AI Agent")][DisplayName("Provider")][DefaultValue(AiAgentProvider.ChatGPT)]
        public AiAgentProvider AI_Provider { get; set; }
        [Id(902, 9999)][Category("AI Agent")][DisplayName("Model")][Editor("CommunicationSimulator.AiModelEditor, CommunicationSimulator", typeof(UITypeEditor))][Description("Open the dropdown to query models available to your API key. You can also type a model ID.")]
        public string AI_Model
        {
            get { return mAiModel; }
            set
            {
                // Null becomes an empty string and surrounding whitespace is removed before any
                // check, so "  model-a " is stored as "model-a". An empty result is accepted.
                var model = (value ?? "").Trim();
                // The 200-character limit is measured after trimming. Any control character inside
                // the ID, such as an embedded tab or newline, rejects the value and keeps the
                // previous model.
                if (model.Length > 200 || model.Any(char.IsControl))
                    throw new ArgumentException("Model ID must contain at most 200 characters without control characters.");
                mAiModel = model;
            }
        }
        /// <summary>
        /// Hidden from the grid and XmlIgnore, so the key reaches neither the grid nor the XML
        /// through this class. It lives only in mAiApiKey.
        /// </summary>
        [Browsable(false)][XmlIgnore]
        public string AI_ApiKey
        {
            get { return mAiApiKey; }
            set
            {
                // Trimming comes first, so a pasted key with a trailing newline is accepted.
                // Whitespace left inside the key, or a length over 8192 characters, throws
                // ArgumentException and keeps the old key.
                var key = (value ?? "").Trim();
                if (key.Length > 8192 || key.Any(char.IsWhiteSpace))
                    throw new ArgumentException("API key must contain at most 8192 characters without whitespace.");
                mAiApiKey = key;
            }
        }
        /// <summary>
        /// Shows only "Configured" or "Not configured", based on whether mAiApiKey is null or
        /// empty, and never the key itself. The setter discards input, so the attached editor is
        /// the only path that changes the key.
        /// </summary>
        [Id(901, 9999)][Category("AI Agent")][DisplayName("API key")][XmlIgnore][TypeConverter("CommunicationSimulator.AiKeyStatusConverter, CommunicationSimulator")][Editor("CommunicationSimulator.AiApiKeyEditor, CommunicationSimulator", typeof(UITypeEditor))][Description("Open the editor to enter a masked key, get a key or forget a stored key. Keys are never saved in simulator files.")]
        public string AI_ApiKeyStatus { get => string.IsNullOrEmpty(mAiApiKey) ? "Not configured" : "Configured"; set { } }

        #region Simulator Settings
        /// <summary>
        /// Saved with the file. The constructor fills it with a template class, so a new instance
        /// starts with compilable script text rather than null.
        /// </summary>
        public ScriptingHandlerSystem.ScriptWrapper ScriptingCode { get; set; }

        public float RepeatValue { get; set; }

        /// <summary>
        /// The getter returns exactly what the setter stored, which is never EtherCAT_Sniffer. Use
        /// EffectiveCommunicationType wherever the EtherCAT sniffer distinction matters.
        /// </summary>
        [Id(1, 1)] 
        [Category("Simulator Settings")] 
        [DisplayName("Communication Type")] 
        [Description("Serial = Communicate via serial ports\nSerial_Sniffer = Monitor two serial devices with EZTap Hardware\nSerial_MITN = Montior two serial devices by becoming a man in the middle using two local COM ports\nTCP_Client = Act as a TCP Client\nTCP_Server = Act as a TCP Server\nEthernet_Sniffer = Passively monitor Ethernet traffic with Raw, EtherCAT or Modbus TCP decoding\nLAN_MITM = Montior two LAN devices by becoming a man in the middle using only a local network port\nUDP = Communicate via UDP\nUDP_Multicast = Receive from or send to an IPv4 multicast group\nCAN = Read and Write CAN messages with a ValueCAN3 device.")] 
        [TypeConverter(typeof(CommunicationTypeConverter))]
        public CommunicationType Communication_Type 
        { 
            get 
            {
                return mCommunication_Type;
            } 
            set 
            {
                // A request for EtherCAT_Sniffer becomes Ethernet_Sniffer with EtherCAT decoding.
                // Any non-empty old adapter IP already read is copied into the shared
                // Sniffer_DefaultLocalAdapterIP. This handles XML where the old adapter element is
                // read before Communication_Type; the EtherCAT_Sniffer_DefaultLocalAdapterIP
                // setter handles the reverse order.
                if (value == CommunicationType.EtherCAT_Sniffer)
                {
                    Ethernet_Decode_Protocol = EthernetDecodeProtocol.EtherCAT;
                    if (!string.IsNullOrEmpty(EtherCAT_Sniffer_DefaultLocalAdapterIP))
                        Sniffer_DefaultLocalAdapterIP = EtherCAT_Sniffer_DefaultLocalAdapterIP;
                    value = CommunicationType.Ethernet_Sniffer;
                }
                mCommunication_Type = value;
                // Only Communication_Type is announced here. The Ethernet_Decode_Protocol and
                // adapter IP assignments made above raise no event of their own, so a listener
                // must re-read them itself.
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Communication_Type"));
            } 
        }

        [Id(2, 1)] 
        [Category("Simulator Settings")]
        [Description("Turn on and off Logging to text file.")] 
        [DisplayName("Log to File")] 
        public bool Log_To_File { get; set; }

        /// <summary>
        /// Accepts 0 to 100000. A negative value throws with a message naming that range; for
        /// example, -1 fails and 0 is stored.
        /// </summary>
        [Id(21, 1)] [Category("Simulator Settings")] [DisplayName("Recording Files to Keep")] [Description("Maximum recording files kept for this simulator name in the selected folder. Zero preserves all recordings. A positive value deletes oldest closed matching recordings when starting or rotating a file; open files are retained.")]
        public int Log_MaxFiles
        {
            get => logMaxFiles;
            set { if (value < 0 || value > 100000) throw new ArgumentOutOfRangeException(nameof(value), "Use zero to preserve all files or a count up to 100000."); logMaxFiles = value; }
        } 

        [Id(3, 1)] 
        [Category("Simulator Settings")] 
        [Editor(typeof(Common_UI.Common_UI.MemoEditorUI), typeof(UITypeEditor))]
        [Description("This is place to put note about this simulator. These note will be written to the window on load of file.")] 
        [DisplayName("Notes")]
        public string Notes { get; set; }

        [Id(5, 1)] 
        [Category("Simulator Settings")] 
        [Description("This will replace the word LOCAL in message window")] 
        [DisplayName("Local Nickname")] 
        public string Local_Nickname { get; set; }

        [Id(6, 1)] 
        [Category("Simulator Settings")] 
        [Description("This will replace the word LOCAL in message window")] 
        [DisplayName("Extra Blank Line After")] 
        public CRPoints BlankLineAfter { get; set; }

        /// <summary>
        /// Plain auto-property: assigning it does not convert existing bracket codes. The caller
        /// sets this first and then calls ConvertPropertyGridBracketCodes with the old mode.
        /// Without that call, stored terminator and heartbeat strings keep codes in the previous
        /// base.
        /// </summary>
        [Id(7, 1)]
        [Category("Simulator Settings")]
        [Description("Interpreted characters inside < > brackets as Decimal or Hex")]
        [DisplayName("Whitespace Code Type")]
        public BracketDataType Bracket_DataType { get; set; }

        /// <summary>
        /// This method is called when the property grid value has been changed and that change has been commited by the user.
        /// Should bracket code mode be changed through another method call this one as well.
        /// </summary>
        /// <param name="previousMode">The previous mode of bracket codes.</param>
        public void ConvertPropertyGridBracketCodes(BracketDataType previousMode)
        {
            // Rewrites the five bracket-code strings from previousMode into the already updated
            // Bracket_DataType, so this must run after the new mode is assigned. The
            // Send_Start_Chars and Receive_Start_Chars assignments go through setters that raise
            // PropertyChanged; the other three change silently.
            Send_Start_Chars = Utilities.ConvertBracketCodeBase(Send_Start_Chars
                , previousMode, Bracket_DataType);
            Send_End_Chars = Utilities.ConvertBracketCodeBase(Send_End_Chars
                , previousMode, Bracket_DataType);
            Receive_Start_Chars = Utilities.ConvertBracketCodeBase(Receive_Start_Chars
                , previousMode, Bracket_DataType);
            Receive_End_Chars = Utilities.ConvertBracketCodeBase(Receive_End_Chars
                , previousMode, Bracket_DataType);
            Heartbeat_Message = Utilities.ConvertBracketCodeBase(Heartbeat_Message
                , previousMode, Bracket_DataType);

            // The refresh runs last so that grid help text, such as the STX and ETX examples,
            // shows codes in the same base as the converted values.
            RefreshBracketCodeDescriptions();
        }

        /// <summary>
        /// This method refreshes descriptions of property grid controls that are coupled to bracket codes.
        /// </summary>
        public void RefreshBracketCodeDescriptions()
        {
            // Reads descriptions from the type-level property list and writes converted text onto
            // this instance's dynamic descriptor. The source base is always Decimal, matching
            // attribute texts such as <13> for CR. The null-conditional call skips names the
            // descriptor does not know, but m_dctd itself is dereferenced directly, so this
            // depends on the constructor having installed it.
            foreach (PropertyDescriptor pd in TypeDescriptor.GetProperties(typeof(CommunicationSimulatorSettings)))
                m_dctd.GetProperty(pd.Name)?.SetDescription(Utilities.ConvertBracketCodeBase(pd.Description,
                    BracketDataType.Decimal, Bracket_DataType));
        }

        [Id(8, 1)] 
        [Category("Simulator Settings")]
        [Description("Share variables between applications on local machine via multicast UDP 224.0.0.200:20000")] 
        [DisplayName("Variable Multicasting")]
        public bool VariableMulticast { get; set; }

        /// <summary>
        /// The constructor sets defaults for both versions. Loading a file replaces them with its
        /// saved values, so after loading they describe the file.
        /// </summary>
        public string XMLFileVersion { get; set; }
        public string SimulatorVersion { get; set; }
        #endregion

        #region Serial Port

        [Id(6, 10)]
        [Category("Primary Serial Port Settings")]
        [Description("This will replace the word REMOTE in message window")]
        [DisplayName("Nickname")]
        public string Serial_Remote_Nickname { get; set; }

        [Id(7, 10)]
        [Category("Primary Serial Port Settings")]
        [Editor(typeof(Common_UI.Common_UI.ComPortEditorUI), typeof(UITypeEditor))]
        [Description("COM1, COM2, COM14...")]
        [DisplayName("Port Name")]
        public string Serial_Port_Name { get; set; }

        [Id(8, 10)]
        [Category("Primary Serial Port Settings")]
        [DisplayName("Baud Rate")]
        [TypeConverter(typeof(SerialBaudDropDownConverter))]
        public int Serial_BaudRate { get; set; }

        [Id(9, 10)]
        [Category("Primary Serial Port Settings")]
        [DisplayName("Data Bits")]
        public int Serial_DataBits { get; set; }

        [Id(10, 10)]
        [Category("Primary Serial Port Settings")]
        [DisplayName("Parity")]
        public Parity Serial_Parity { get; set; }

        [Id(11, 10)]
        [Category("Primary Serial Port Settings")]
        [DisplayName("Stop Bits")]
        public StopBits Serial_StopBits { get; set; }

        [Id(12, 10)]
        [Category("Primary Serial Port Settings")]
        [DisplayName("Handshake")]
        public Handshake Serial_Handshake { get; set; }
        #endregion

        #region Serial 2 Port

        [Id(13, 11)]
        [Category("Secondary Serial Port Settings")]
        [Description("This will replace the word REMOTE in message window")]
        [DisplayName("Nickname")]
        public string Serial2_Remote_Nickname { get; set; }

        [Id(14, 11)]
        [Category("Secondary Serial Port Settings")]
        [Editor(typeof(Common_UI.Common_UI.ComPortEditorUI), typeof(UITypeEditor))]
        [Description("COM1, COM2, COM14...")]
        [DisplayName("Port Name")]
        public string Serial2_Port_Name { get; set; }
        #endregion

        #region TCP
        [Id(15, 20)]
        [Category("TCP Settings")]
        [Description("Name that will be displayed in message window")]
        [DisplayName("Nickname")]
        public string TCP_Remote_Nickname { get; set; }

        [Id(16, 20)]
        [Category("TCP Settings")]
        [Description("The IP address or host name of the device you want to connect to.")]
        [DisplayName("IP Address")]
        public string TCP_Remote_IP { get; set; }

        /// <summary>
        /// One number serves both roles: the remote port when connecting and the local port when
        /// listening. Switching between client and server therefore keeps the same value.
        /// </summary>
        [Id(17, 20)]
        [Category("TCP Settings")]
        [Description("The remote port if connecting. The local port if listening. ")]
        [DisplayName("Port")]
        public int TCP_Port { get; set; }

        [Id(18, 20)]
        [Category("TCP Settings")]
        [Description("The connection will be closed if no data is received after x number of milliseconds.")]
        [DisplayName("Auto Disconnect Time (ms)")]
        public int AutoTCPListenDisconnectTimeMS { get; set; }

        #endregion

        #region TCP MITM
        [Id(1, 25)]
        [Category("MITM Settings")]
        [Description("Name to display in message window.")]
        [DisplayName("Device 1 Nickname")]
        public string TCP_MITM_Device1_Nickname { get; set; }

        [Id(2, 25)]
        [Category("MITM Settings")]
        [Description("Port to listen on for incoming connection from Device 1")]
        [DisplayName("Device 1 Port")]
        public int TCP_MITM_Device1_Listen_Port { get; set; }

        [Id(3, 25)]
        [Category("MITM Settings")]
        [Description("Name to display in message window.")]
        [DisplayName("Device 2 Nickname")]
        public string TCP_MITM_Device2_Nickname { get; set; }

        [Id(4, 25)]
        [Category("MITM Settings")]
        [Description("IP address of Device 2 for connection.")]
        [DisplayName("Device 2 IP Address")]
        [TypeConverter(typeof(ipConverter))]
        public string TCP_MITM_Device2_Connection_IP { get; set; }

        [Id(5, 25)]
        [Category("MITM Settings")]
        [Description("Port of Device 2 for connection.")]
        [DisplayName("Device 2 Port")]
        public int TCP_MITM_Device2_Connection_Port { get; set; }
        #endregion

        #region UDP MITM
        /// <summary>
        /// Ten unvalidated auto-properties for the two sides of the relay. The constructor gives
        /// the four ports the distinct values 10000 to 10003, with all-interface local binds and
        /// loopback remotes.
        /// </summary>
        [Id(1, 27)] [Category("UDP MITM Settings")] [DisplayName("Device 1 Nickname")] [Description("Display name of Device 1 in new messages and logs. Can be changed while open.")] public string UDP_MITM_Device1_Nickname { get; set; }
        [Id(2, 27)] [Category("UDP MITM Settings")] [DisplayName("Device 1 Local IP")] [Description("Local IPv4 interface on the simulator facing Device 1. 0.0.0.0 binds all interfaces.")] public string UDP_MITM_Device1_Local_IP { get; set; }
        [Id(3, 27)] [Category("UDP MITM Settings")] [DisplayName("Device 1 Local Port")] [Description("Local UDP port on the simulator facing Device 1. Configure the device to send to this port. Range 1-65535.")] public int UDP_MITM_Device1_Local_Port { get; set; }
        [Id(4, 27)] [Category("UDP MITM Settings")] [DisplayName("Device 1 IP Address")] [Description("Unicast IPv4 address of Device 1. Only datagrams from this address and its configured port are forwarded.")] public string UDP_MITM_Device1_Remote_IP { get; set; }
        [Id(5, 27)] [Category("UDP MITM Settings")] [DisplayName("Device 1 Port")] [Description("UDP port on Device 1, used as both its source port and the destination for forwarded datagrams. Range 1-65535.")] public int UDP_MITM_Device1_Remote_Port { get; set; }
        [Id(6, 27)] [Category("UDP MITM Settings")] [DisplayName("Device 2 Nickname")] [Description("Display name of Device 2 in new messages and logs. Can be changed while open.")] public string UDP_MITM_Device2_Nickname { get; set; }
        [Id(7, 27)] [Category("UDP MITM Settings")] [DisplayName("Device 2 Local IP")] [Description("Local IPv4 interface on the simulator facing Device 2. 0.0.0.0 binds all interfaces.")] public string UDP_MITM_Device2_Local_IP { get; set; }
        [Id(8, 27)] [Category("UDP MITM Settings")] [DisplayName("Device 2 Local Port")] [Description("Local UDP port on the simulator facing Device 2. Configure the device to send to this port. Range 1-65535.")] public int UDP_MITM_Device2_Local_Port { get; set; }
        [Id(9, 27)] [Category("UDP MITM Settings")] [DisplayName("Device 2 IP Address")] [Description("Unicast IPv4 address of Device 2. Only datagrams from this address and its configured port are forwarded.")] public string UDP_MITM_Device2_Remote_IP { get; set; }
        [Id(10, 27)] [Category("UDP MITM Settings")] [DisplayName("Device 2 Port")] [Description("UDP port on Device 2, used as both its source port and the destination for forwarded datagrams. Range 1-65535.")] public int UDP_MITM_Device2_Remote_Port { get; set; }
        #endregion

        #region CAN Settings
        [Id(1, 35)]
        [Category("CAN Settings")]
        [Editor(typeof(Common_UI.Common_UI.CanDeviceSelectorUI), typeof(UITypeEditor))]
        [Description("The CAN device ID. Usually the device serial number.")]
        [DisplayName("Can Device ID")]
        public string CAN_Device_ID { get; set; }

        /// <summary>Shared by all CAN windows, including paused and recorded views.</summary>
        [XmlIgnore]
        [Id(8, 35)]
        [Category("CAN Settings")]
        [DisplayName("Number format")]
        [Description("Shared Hex or Decimal message IDs and raw bytes across CAN windows, including paused/recorded views. Unprefixed transmit IDs use this base; h forces hex and d: forces decimal. Saved IDs/payloads and numeric/DBC interpretations keep their meaning; SByte/UByte scalar input follows Number format; Hex FF is SByte -1 or UByte 255.")]
        public CanNumberFormat CAN_NumberFormat
        {
            // The value is derived from CanBus rather than stored here. It is Hex only when CanBus
            // exists and its MessageIDRenderType is Hex; otherwise it is Decimal, so a null CanBus
            // reads as Decimal. DataRenderType is not read, although the setter writes it.
            get => CanBus != null && CanBus.MessageIDRenderType == CanBusDataType.Hex ? CanNumberFormat.Hex : CanNumberFormat.Decimal;
            set
            {
                // Creates CanBus when it is null, then applies one base to both IDs and data.
                // Because this property is XmlIgnore, the choice is saved only through the
                // serialized CanBus.
                if (CanBus == null) CanBus = new CanBus();
                var type = value == CanNumberFormat.Hex ? CanBusDataType.Hex : CanBusDataType.Decimal;
                CanBus.MessageIDRenderType = type;
                CanBus.DataRenderType = type;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CAN_NumberFormat"));
            }
        }
        /// <summary>Shared display of received/Watch timing; transmit Repeat timing is unchanged.</summary>
        [XmlIgnore]
        [Id(10, 35)]
        [Category("CAN Settings")]
        [DisplayName("Time delta format")]
        [Description("Shared interval in Milliseconds or update rate in Hertz for CAN Receive and Watch, including paused and recorded views. This changes display only, not transmit Repeat timing.")]
        public CanTimeDeltaFormat CAN_TimeDeltaFormat
        {
            // Reads Hertz only when CanBus exists and DeltaAsMs is false. A null CanBus reads as
            // Milliseconds.
            get => CanBus != null && !CanBus.DeltaAsMs ? CanTimeDeltaFormat.Hertz : CanTimeDeltaFormat.Milliseconds;
            set
            {
                // Creates CanBus when it is null, then stores the choice as the boolean DeltaAsMs.
                // Any value other than Milliseconds, including an undefined cast, becomes Hertz.
                if (CanBus == null) CanBus = new CanBus();
                CanBus.DeltaAsMs = value == CanTimeDeltaFormat.Milliseconds;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CAN_TimeDeltaFormat"));
            }
        }

        [Id(2, 35)]
        [Category("CAN Settings")]
        [Description("Enable Channel 1 in for sending and receiving.")]
        [DisplayName("Enable Channel 1")]
        public bool CAN_Channel_1_Enabled { get; set; }

        [Id(3, 35)]
        [Category("CAN Settings")]
        [Description("Device channel 1 baud rate")]
        [DisplayName("Channel 1 Baud")]
        [TypeConverter(typeof(CanDeviceBaudDropDownConverter))]
        public string CAN_Channel_1_Baud { get; set; }

        [Id(4, 35)]
        [Category("CAN Settings")]
        [Editor(typeof(CanDescriptorFileEditor), typeof(UITypeEditor))]
        [Description("Channel 1 DBC or A2L descriptor file. A2L is experimental: listen before CCP/XCP measurement setup; real-device verification pending.")]
        [DisplayName("Channel 1 Descriptor File")]
        public string CAN_Channel_1_Descriptor_File { get; set; }

        [Id(5, 35)]
        [Category("CAN Settings")]
        [Description("Enable Channel 2 in for sending and receiving.")]
        [DisplayName("Enable Channel 2")]
        public bool CAN_Channel_2_Enabled { get; set; }

        [Id(6, 35)]
        [Category("CAN Settings")]
        [Description("Baud rate for device channel 2")]
        [DisplayName("Channel 2 Baud")]
        [TypeConverter(typeof(CanDeviceBaudDropDownConverter))]
        public string CAN_Channel_2_Baud { get; set; }

        [Id(7, 35)]
        [Category("CAN Settings")]
        [Editor(typeof(CanDescriptorFileEditor), typeof(UITypeEditor))]
        [Description("Channel 2 DBC or A2L descriptor file. A2L is experimental: listen before CCP/XCP measurement setup; real-device verification pending.")]
        [DisplayName("Channel 2 Descriptor File")]
        public string CAN_Channel_2_Descriptor_File { get; set; }
        #endregion


        #region Heartbeat

        [Id(1, 83)]
        [Category("Heartbeat Settings")]
        [Description("Enable heartbeat messages.")]
        [DisplayName("Heartbeat Enabled")]
        public bool Heartbeat_Enabled { get; set; }

        /// <summary>
        /// Written with bracket codes like the send and receive terminators.
        /// ConvertPropertyGridBracketCodes rewrites it when the bracket base changes.
        /// </summary>
        [Id(2, 83)]
        [Category("Heartbeat Settings")]
        [Description("Message to send to Device 2 to keep connection alive if no data is received from Device 1")]
        [DisplayName("Heartbeat Message")]
        public string Heartbeat_Message { get; set; }

        [Id(3, 83)]
        [Category("Heartbeat Settings")]
        [Description("Milliseconds between sending heartbeat messages.")]
        [DisplayName("Heartbeat Repeat (ms)")]
        public int Heartbeat_Message_Repeat_Time { get; set; }

        [Id(4, 83)]
        [Category("Heartbeat Settings")]
        [Description("Max milliseconds to wait for heartbeat response message. Most recent send message will be queued until heartbeat response or heartbeat timeout has occurred.")]
        [DisplayName("Heartbeat Response Timeout (ms)")]
        public int Heartbeat_Message_Timeout { get; set; }

        [Id(5, 83)]
        [Category("Heartbeat Settings")]
        [Description("Print heartbeat messages to message window.")]
        [DisplayName("Show Heartbeat Messages")]
        public bool Heartbeat_Show_Messages { get; set; }
        #endregion

        #region Network Sniffer
        [Id(18, 30)]
        [Category("Ethernet IP Filter")]
        [TypeConverter(typeof(ipConverter))]
        [Description("The IP address of 1st device you would like to monitor.")]
        [DisplayName("Device1 IP")]
        public string Device1_IP { get; set; }

        [Id(19, 30)]
        [Category("Ethernet IP Filter")]
        [Description("The name to replace IP address in message window.")]
        [DisplayName("Device1 Nickname")]
        public string Device1_Nickname { get; set; }

        [Id(20, 30)]
        [Category("Ethernet IP Filter")]
        [Description("Should messages sent from this device be shown in message window.")]
        [DisplayName("Device1 as Source")]
        public bool Device1_As_Source { get; set; }

        [Id(21, 30)]
        [Category("Ethernet IP Filter")]
        [Description("Should messages sent to this device be shown in message window.")]
        [DisplayName("Device1 as Destination")]
        public bool Device1_As_Destination { get; set; }

        [Id(22, 30)]
        [Category("Ethernet IP Filter")]
        [TypeConverter(typeof(ipConverter))]
        [Description("The IP address of 2nd device you would like to monitor.")]
        [DisplayName("Device2 IP")]
        public string Device2_IP { get; set; }

        [Id(23, 30)]
        [Category("Ethernet IP Filter")]
        [Description("The name to replace IP address in message window.")]
        [DisplayName("Device2 Nickname")]
        public string Device2_Nickname { get; set; }

        [Id(24, 30)]
        [Category("Ethernet IP Filter")]
        [Description("Should messages sent from this device be shown in message window.")]
        [DisplayName("Device2 as Source")]
        public bool Device2_As_Source { get; set; }

        [Id(25, 30)]
        [Category("Ethernet IP Filter")]
        [Description("Should messages sent to this device be shown in message window.")]
        [DisplayName("Device2 as Destination")]
        public bool Device2_As_Destination { get; set; }

        [Id(26, 30)]
        [Category("Ethernet IP Filter")]
        [Description("Sniffer will only include messages that have this port number.")]
        [DisplayName("Port")]
        public int TCP_Sniffer_Port { get; set; }

        [Id(27, 30)]
        [Category("Ethernet IP Filter")]
        [Description("Should packets with the define port be shown if it port matches packet source port")]
        [DisplayName("Port as Source")]
        public bool TCP_Sniffer_Port_As_Source { get; set; }

        [Id(28, 30)]
        [Category("Ethernet IP Filter")]
        [Description("Should packets with the define port be shown if it port matches packet destination port")]
        [DisplayName("Port as Destination")]
        public bool TCP_Sniffer_Port_As_Destination { get; set; }

        [Id(29, 30)]
        [Category("Ethernet IP Filter")]
        [Description("Which protocol to monitor, TCP or UDP")]
        [DisplayName("Transport Filter")]
        public Lan_Protocol Sniffer_Protocol { get; set; }


        [Id(30, 30)]
        [Category("Ethernet IP Filter")]
        [Description("Should pings be shown in message window.")]
        [DisplayName("Show PINGs")]
        public bool Sniffer_ShowPings { get; set; }


        [Id(31, 30)]
        [Category("Ethernet IP Filter")]
        [Description("Should Syn, Ack and Fins packets be shown in message window.")]
        [DisplayName("Show Syn, Ack, Fin")]
        public bool Sniffer_ShowSynAckFins{ get; set; }

        [Id(32, 30)]
        [Category("Ethernet IP Filter")]
        [Description("Logs IP and Ports for packets recived.")]
        [DisplayName("Packet Logging")]
        public PacketLogging_Options PacketLogging_Options
        {
            get { return mPacketLogging_Options; }
            set
            {
                // Raises PropertyChanged on every assignment, even when the value is unchanged;
                // none of the event-raising setters here compare old and new values.
                mPacketLogging_Options = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("PacketLogging_Options"));
            }
        }

        /// <summary>
        /// Shared by Ethernet capture and the old EtherCAT sniffer path. Both the
        /// Communication_Type setter and the EtherCAT_Sniffer_DefaultLocalAdapterIP setter copy a
        /// non-empty old value here, overwriting what was stored. The constructor leaves it null.
        /// </summary>
        [Id(33, 30)]
        [Category("Ethernet Capture")]
        [Description("If this IP address is found on local machine the adapter selection window is suppressed.")]
        [DisplayName("Local Adapter IP")]
        public string Sniffer_DefaultLocalAdapterIP { get; set; }

        [Browsable(false)]
        public string EtherCAT_Sniffer_DefaultLocalAdapterIP
        {
            get { return legacyEtherCatAdapter; }
            set
            {
                legacyEtherCatAdapter = value;
                // The value is copied only when the object already reads as an EtherCAT sniffer
                // and the value is non-empty. That covers XML where Communication_Type was read
                // first. The constructor assigns an empty string, so nothing is copied then.
                if (EffectiveCommunicationType == CommunicationType.EtherCAT_Sniffer && !string.IsNullOrEmpty(value))
                    Sniffer_DefaultLocalAdapterIP = value;
            }
        }
        /// <summary>
        /// XmlSerializer asks ShouldSerialize methods before writing a property, so returning false
        /// enforces the rule on legacyEtherCatAdapter. The same pattern keeps UDP_Show_IP out of
        /// saved files.
        /// </summary>
        public bool ShouldSerializeEtherCAT_Sniffer_DefaultLocalAdapterIP() { return false; }

        [Id(33, 35)][Category("EtherCAT Sniffer Settings")][DisplayName("Network Adapter")][Description("Choose the local capture adapter by its Windows friendly name. Select (Ask on connect) to open the adapter picker when capture starts.")][TypeConverter(typeof(EtherCatSnifferAdapterConverter))]
        public string EtherCAT_Sniffer_Adapter { get; set; }
        [Id(34, 35)][Category("EtherCAT Sniffer Settings")][DisplayName("ESI Folder")][Description("Folder containing EtherCAT ESI XML files. Relative paths are resolved beside the executable; absolute paths are also accepted. Saved in the simulator file. Default: ESI.")]
        public string EtherCAT_Sniffer_ESI_Folder { get; set; }
        [Id(30, 36)][Category("EtherCAT Master Settings")][DisplayName("Network Adapter")][Description("Dedicated EtherCAT network adapter, displayed by its Windows friendly name; the identifier is saved in the simulator file. Discovery configures live PDOs for digital and analog I/O. Disconnect the previous master first.")][TypeConverter(typeof(EtherCatAdapterConverter))]
        public string EtherCAT_Master_Adapter { get; set; }
        [Id(31, 36)][Category("EtherCAT Master Settings")][DisplayName("ESI Folder")][Description("ESI XML folder for matching vendor, product and revision, PDO names and types. Relative paths resolve beside the executable; absolute paths are accepted. Default: ESI. ESI is optional when live CoE/SII mapping supplies a supported type. Missing or unsupported types remain raw-only with errors; output writes and scaling are disabled for those channels. Live CoE/SII mapping determines offsets; no device-brand presets are used.")]
        public string EtherCAT_Master_ESI_Folder { get; set; }
        [Id(32, 36)][Category("EtherCAT Master Settings")][DisplayName("Cycle Interval (ms)")][Description("Native cyclic EtherCAT interval from 2 to 20 milliseconds; default 10 ms. Windows timing is not hard real-time. Incomplete working counters, slave state changes and delays over 50 ms latch a fault and clear commanded outputs.")]
        public int EtherCAT_Master_CycleMilliseconds
        {
            get { return etherCatMasterCycleMilliseconds; }
            // Accepts 2 to 20 ms inclusive. For example, 1 or 25 throws
            // ArgumentOutOfRangeException naming this property, and the previous interval stays.
            set { if (value < 2 || value > 20) throw new ArgumentOutOfRangeException(nameof(EtherCAT_Master_CycleMilliseconds), "EtherCAT cycle interval must be 2–20 ms."); etherCatMasterCycleMilliseconds = value; }
        }
        #endregion


        #region UDP Settings

        [Id(30, 40)]
        [Category("UDP")]
        [Description("The name that will be displayed in the message window")]
        [DisplayName("Nickname")]
        public string UDP_Remote_Nickname { get; set; }

        [Id(31, 40)]
        [Category("UDP")]
        [Description("IP address of remote device to receive messages. Use 255.255.255.255 for broadcast.")]
        [DisplayName("IP Mask")]
        [TypeConverter(typeof(ipConverter))]
        public string UDP_Remote_IP { get; set; }

        [Id(32, 40)]
        [Category("UDP")]
        [Description("Port on remote device to receive messages.")]
        [DisplayName("Port (Destination)")]
        public int UDP_Destination_Port { get; set; }

        [Id(33, 40)]
        [Category("UDP")]
        [Description("Local port to receive messages.")]
        [DisplayName("Port (Receive)")]
        public int UDP_Receive_Port { get; set; }

        [Id(34, 40)]
        [Category("UDP")]
        [Editor(typeof(Common_UI.Common_UI.LocalIPEditorUI), typeof(UITypeEditor))]
        [TypeConverter(typeof(ipConverter))]
        [Description("IP address of the local network adapter (NIC) to send and receive UDP messages. Use 0.0.0.0 to let the OS choose.")]
        [DisplayName("Local Adapter IP")]
        public string UDP_Local_IP { get; set; }

        [Id(35, 40)][Category("UDP")][DisplayName("Print Sender IP")][Description("Print the sender IP in received message headers.")]
        public bool UDP_PrintSenderIP { get; set; }

        [Id(36, 40)][Category("UDP")][DisplayName("Print Local Adapter IP")][Description("Print the IPv4 address of the adapter on which the UDP packet was received.")]
        public bool UDP_PrintLocalAdapterIP { get; set; }

        [Id(37, 40)][Category("UDP")][DisplayName("Print Destination IP")][Description("Print the actual packet destination, including broadcast or multicast addresses. Sent messages show the configured destination.")]
        public bool UDP_PrintDestinationIP { get; set; }

        /// <summary>Compatibility alias used by projects saved before the independent printing options existed.</summary>
        [Browsable(false)] public bool UDP_Show_IP { get => UDP_PrintSenderIP && UDP_PrintDestinationIP; set { UDP_PrintSenderIP = value; UDP_PrintDestinationIP = value; } }
        /// <summary>
        /// The alias reads true only when both sender and destination printing are on, and writing
        /// it sets both while leaving UDP_PrintLocalAdapterIP unchanged. Returning false means
        /// older files can set it, but only the independent options are written. The constructor's
        /// UDP_Show_IP = false therefore clears both flags.
        /// </summary>
        public bool ShouldSerializeUDP_Show_IP() { return false; }

        [Id(1, 41)][Category("UDP Multicast")][DisplayName("Operation")][Description("ReceiveOnly joins and receives without transmitting. SendOnly sends without joining. SendAndReceive joins and can send to the same group. Disconnect before changing.")]
        public UdpMulticastOperation UDP_Multicast_Operation
        {
            get { return udpMulticastOperation; }
            set
            {
                // Enum.IsDefined rejects numeric values with no named member, such as a cast from
                // 99, by throwing ArgumentException. Named values pass and are stored.
                if (!Enum.IsDefined(typeof(UdpMulticastOperation), value)) throw new ArgumentException("Choose a valid multicast operation.");
                udpMulticastOperation = value;
            }
        }

        [Id(2, 41)][Category("UDP Multicast")][DisplayName("Group Address")][Description("IPv4 multicast group to join and/or send to (224.0.0.1-239.255.255.255). Default 239.255.0.1 is administratively scoped. This is not a local adapter address.")]
        public string UDP_Multicast_Group
        {
            get { return udpMulticastGroup; }
            // Stores the text form of what UdpMulticastValidation.Group returns, so the saved
            // string is that method's normalized output rather than the raw input. Any rejection
            // of the input comes from that method.
            set { udpMulticastGroup = UdpMulticastValidation.Group(value).ToString(); }
        }

        [Id(3, 41)][Category("UDP Multicast")][DisplayName("Group Port")][Description("UDP destination and receive port for this group, from 1 to 65535. SendOnly uses an ephemeral local source port.")]
        public int UDP_Multicast_Port
        {
            get { return udpMulticastPort; }
            // Accepts 1 to 65535; for example, 0 or 70000 throws and the previous port remains.
            set { if (value < 1 || value > 65535) throw new ArgumentOutOfRangeException(nameof(value), "Group Port must be 1-65535."); udpMulticastPort = value; }
        }

        [Id(4, 41)][Category("UDP Multicast")][DisplayName("Interface IP")][Description("IPv4 address of the local adapter used to join and send multicast. Use 0.0.0.0 for OS selection. Select an explicit interface on machines with multiple adapters or VPNs.")][Editor(typeof(Common_UI.Common_UI.LocalIPEditorUI), typeof(UITypeEditor))][TypeConverter(typeof(ipConverter))]
        public string UDP_Multicast_Interface_IP
        {
            get { return udpMulticastInterface; }
            // Like the group address, the stored string is the ToString of
            // UdpMulticastValidation.Interface's result, and rejection of bad input comes from
            // that method.
            set { udpMulticastInterface = UdpMulticastValidation.Interface(value).ToString(); }
        }

        [Id(5, 41)][Category("UDP Multicast")][DisplayName("Time To Live (TTL)")][Description("Multicast hop limit for sending, 0-255. Default 1 stays on the local subnet; 0 stays on this host. Has no effect on ReceiveOnly.")]
        public int UDP_Multicast_TTL
        {
            get { return udpMulticastTtl; }
            // Accepts 0 to 255 inclusive, the full range of a one-byte hop limit; 256 or -1
            // throws.
            set { if (value < 0 || value > 255) throw new ArgumentOutOfRangeException(nameof(value), "Multicast TTL must be 0-255."); udpMulticastTtl = value; }
        }
        #endregion

        #region Communications Options
        [Id(34, 70)]
        [Category("Message Termination")]
        [Description("Length of silence in milliseconds before checking for unhandled bytes in buffer")]
        [DisplayName("Buffer Timeout")]
        public int Buffer_Timeout { get; set; }

        [Id(35, 70)]
        [Category("Message Termination")]
        [Description("Data appended to the start of the outgoing message.\n\n" +
            "<02> = STX\n" +
            "<02><32> = STX+Space\n" +
            "<02><95> = STX+_")]
        [DisplayName("Send STX Bytes")]
        [TypeConverter(typeof(SimulatorStxDropDownConverter))]
        public string Send_Start_Chars { get { return mSend_Start_Chars; } set { mSend_Start_Chars = value;
                // Raises PropertyChanged on every assignment, including the rewrite done by
                // ConvertPropertyGridBracketCodes. Send_End_Chars and Receive_End_Chars have no
                // such notification.
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Send_Start_Chars"));
            } }

        [Id(36, 70)]
        [Category("Message Termination")]
        [Description("Data appended to the end of the outgoing message.\n\n" +
            "<03> = ETX\n" +
            "<13>= CR\n" +
            "<10> = LF\n" +
            "<13><10> = CR+LF\n" +
            "<10><13> = LF+CR")]
        [DisplayName("Send ETX Bytes")]
        [TypeConverter(typeof(SimulatorEtxDropDownConverter))]
        public string Send_End_Chars { get; set; }

        [Id(37, 70)]
        [Category("Message Termination")]
        [Description("Data to detect the start of the incoming message.\n\n" +
            "<02> = STX\n" +
            "<02><32> = STX+Space\n" +
            "<02><95> = STX+_")]
        [DisplayName("Receive STX Bytes")]
        [TypeConverter(typeof(SimulatorStxDropDownConverter))]
        public string Receive_Start_Chars
        {
            get { return mReceive_Start_Chars; }
            set
            {
                mReceive_Start_Chars = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Receive_Start_Chars"));
            }
        }

        [Id(38, 70)]
        [Category("Message Termination")]
        [Description("Data to detect the end of the incoming message.\n\n" +
            "<03> = ETX\n" +
            "<13>= CR\n" +
            "<10> = LF\n" +
            "<13><10> = CR+LF\n" +
            "<10><13> = LF+CR")]
        [DisplayName("Receive ETX Bytes")]
        [TypeConverter(typeof(SimulatorEtxDropDownConverter))]
        public string Receive_End_Chars { get; set; }

        [Id(39, 70)]
        [Category("Message Termination")]
        [Description("Length of silence in milliseconds to determine end of incoming message.")]
        [DisplayName("Receive Timeout")]
        public int Receive_End_Timeout { get; set; }

        [Id(41, 70)]
        [Category("Message Termination")]
        [Description("Number bytes received to determine incoming message.")]
        [DisplayName("Byte Count")]
        public int Termination_ByteCount { get; set; }

        [Id(42, 70)]
        [Category("Message Termination")]
        [Description("A regular expression pattern to determine incoming message.")]
        [DisplayName("Regex")]
        public string MessageDetection_RegEx { get; set; }

        [Id(43, 70)]
        [Category("Message Termination")]
        [Description("Data to detect the end of the incoming message. <03> = ETX, <13><10> = CR/LF")]
        [DisplayName("Termination Mode")]
        public ReceiveTermMode Receive_End_Mode { get; set; }

        [Id(44, 75)]
        [Category("Message Window")]
        [Description("Stop message from printing to message window.")]
        [DisplayName("Pause Message Window")]
        public bool Freeze_Communication_Output_Window { get; set; }

        [Id(45, 75)]
        [Category("Message Window")]
        [Description("Expose white space in messages written to message window.")]
        [DisplayName("Show Whitespace")]
        public bool Show_Whitespace { get; set; }

        [Id(46, 75)]
        [Category("Message Window")]
        [Description("Show devices' nickname in message window.")]
        [DisplayName("Show Nickname")]
        public bool Show_Nicknames { get; set; }

        [Id(48, 75)]
        [Category("Message Window")]
        [Description("Sets how data will be formated when printed to message window")]
        [DisplayName("Converter Mode")]
        public MessageWindowConverter Message_Window_Converter { get; set; }

        [Id(49, 75)]
        [Category("Message Window")]
        [Description("Appends time stamps to the front of messages in message window.")]
        [DisplayName("Show Time")]
        public bool Timestamp_Messages { get; set; }

        [Id(50, 75)]
        [Category("Message Window")]
        [Description("Appends time stamps to the front of messages in message window.")]
        [DisplayName("Show Date")]
        public bool Show_Date { get; set; }

        [Id(51, 80)]
        [Category("Auto Response System")]
        [Description("Should simulator auto respond if response match if found.")]
        [DisplayName("Auto Respond")]
        public bool Auto_Respond { get
            {
                return mAuto_Respond;
            }
            set
            {
                mAuto_Respond = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Auto_Respond"));
            } 
        }

        /// <summary>
        /// These collections are serialized with the file. The constructor starts them as empty
        /// instances; a loaded file may replace them, and the setters accept any value, including
        /// null.
        /// </summary>
        public AutoResponseLines Autoresponses { get; set; }

        public int SelectedSeqIndex { get; set; }

        public Sequences Sequences { get; set; }

        public BindingList<AutoResponseStaticVariable> InitVariableValues { get; set; }

        public bool FilterSystemEnabled { get; set; }

        public FilterRuleLines FilterRules { get; set; }

        public FilterSystemMode FilteringMode { get; set; }

        /// <summary>
        /// Backing store for CAN_NumberFormat and CAN_TimeDeltaFormat, and the only saved form of
        /// both. Replacing it changes what those two views report.
        /// </summary>
        public CanBus CanBus { get; set; }

        [Id(53, 85)]
        [Category("Send And Auto Response Settings")]
        [Description("Sets how send box and auto response table text will be interpreted")]
        [DisplayName("Converter Mode")]
        public SendBoxConverter Send_Box_Converter { get; set; }

        public DeviceCommands Device_Commands { get; set; }

        #endregion

        public CommandsAndResponses CommandsAndResponses { get; set; } 

        #region FDX Settings

        [Browsable(false)] public FdxSettings Fdx_Client { get; set; } = new FdxSettings();
        [Browsable(false)] public FdxSettings Fdx_Server { get; set; } = new FdxSettings();

        /// <summary>
        /// Picks Fdx_Server only when Communication_Type is FDX_Server. Every other type, including
        /// non-FDX ones, gets Fdx_Client. A null slot is replaced by a new FdxSettings and stored
        /// back, so this getter can change state.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public FdxSettings CurrentFdxSettings => Communication_Type == CommunicationType.FDX_Server ? Fdx_Server ?? (Fdx_Server = new FdxSettings()) : Fdx_Client ?? (Fdx_Client = new FdxSettings());

        private void SetFdx(Action<FdxSettings> update)
        {
            // A Locked object rejects every Fdx_* write with InvalidOperationException before the
            // update runs, so no field of a connected endpoint changes.
            if (CurrentFdxSettings.Locked) throw new InvalidOperationException("Disconnect FDX before changing its settings.");
            update(CurrentFdxSettings);
        }

        /// <summary>
        /// The Fdx_* properties store nothing themselves and are XmlIgnore. They read and write the
        /// object chosen by CurrentFdxSettings, so switching Communication_Type between FDX_Client
        /// and FDX_Server shows a different set of values. Only Fdx_Client and Fdx_Server are
        /// saved.
        /// </summary>
        [Id(50, 39)][Category("FDX Settings")][DisplayName("FDX host / bind IP")][Description("Client remote host; server local IPv4 bind address. Default 127.0.0.1 is local only; 0.0.0.0 exposes the server on all interfaces.")][XmlIgnore]
        public string Fdx_Host { get => CurrentFdxSettings.Host; set => SetFdx(s => s.Host = value); }
        [Id(51, 39)][Category("FDX Settings")][DisplayName("FDX UDP port")][Description("UDP port 1–65535. CANoe FDX normally uses 2809.")][XmlIgnore]
        public int Fdx_Port { get => CurrentFdxSettings.Port; set => SetFdx(s => s.Port = value); }
        [Id(52, 39)][Category("FDX Settings")][DisplayName("FDX timeout (ms)")][Description("Client response deadline, 50–60000 milliseconds.")][XmlIgnore]
        public int Fdx_TimeoutMilliseconds { get => CurrentFdxSettings.TimeoutMilliseconds; set => SetFdx(s => s.TimeoutMilliseconds = value); }
        [Id(53, 39)][Category("FDX Settings")][DisplayName("FDX cycle (ms)")][Description("Requested cyclic group interval, 10–4000 milliseconds (32-bit nanosecond wire field). Windows scheduling is best effort.")][XmlIgnore]
        public int Fdx_CycleMilliseconds { get => CurrentFdxSettings.CycleMilliseconds; set => SetFdx(s => s.CycleMilliseconds = value); }
        [Id(54, 39)][Category("FDX Settings")][DisplayName("FDX allow remote start / stop")][Description("Server only: allow incoming Start/Stop to change its simulated measurement state. Default false. Data exchange remains available. No authentication or encryption.")][XmlIgnore]
        public bool Fdx_AllowRemoteControl { get => CurrentFdxSettings.AllowRemoteControl; set => SetFdx(s => s.AllowRemoteControl = value); }

        public bool ShowFdxProperty(string name)
        {
            // Decides per property name: remote start and stop apply only to the server role,
            // timeout and cycle only to the client role, and any other name gets true, even one
            // unrelated to FDX. For example, under FDX_Client, Fdx_Port gives true and
            // Fdx_AllowRemoteControl gives false.
            if (name == nameof(Fdx_AllowRemoteControl)) return Communication_Type == CommunicationType.FDX_Server;
            if ((name == nameof(Fdx_TimeoutMilliseconds) || name == nameof(Fdx_CycleMilliseconds))) return Communication_Type == CommunicationType.FDX_Client;
            return true;
        }
        #endregion


        #region PROFINET Settings

        [Browsable(false)] public ProfinetSettings Profinet_Client { get; set; } = new ProfinetSettings();
        [Browsable(false)] public ProfinetSettings Profinet_Server { get; set; } = new ProfinetSettings();

        /// <summary>
        /// Same selection rule as CurrentFdxSettings: the server object only for PROFINET_Server,
        /// the client object for every other type, with a null slot recreated and stored.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public ProfinetSettings CurrentProfinetSettings => Communication_Type == CommunicationType.PROFINET_Server ? Profinet_Server ?? (Profinet_Server = new ProfinetSettings()) : Profinet_Client ?? (Profinet_Client = new ProfinetSettings());

        private void SetProfinet(Action<ProfinetSettings> change)
        {
            // The lock check and the change both go through CurrentProfinetSettings. A Locked
            // selection throws before the change runs.
            if (CurrentProfinetSettings.Locked) throw new InvalidOperationException("Disconnect PROFINET before changing settings.");
            change(CurrentProfinetSettings);
        }

        /// <summary>
        /// Like the FDX views, these Profinet_* properties are XmlIgnore forwards into the selected
        /// settings object. Only Profinet_Client and Profinet_Server are written to the file.
        /// </summary>
        [Id(50, 40)][Category("PROFINET Settings")][DisplayName("PROFINET transport")][Description("Beta discovery only. Local_Test_UDP tests two simulator copies on this PC; Ethernet uses the selected packet-capture adapter.")][XmlIgnore]
        public ProfinetTransport Profinet_Transport { get => CurrentProfinetSettings.Transport; set => SetProfinet(s => s.Transport = value); }
        [Id(51, 40)][Category("PROFINET Settings")][DisplayName("PROFINET adapter")][Description("Exact capture adapter name. Use List adapters in the operating window to print available names to Communications Output. Ethernet only; requires an existing supported capture driver.")][XmlIgnore]
        public string Profinet_Adapter { get => CurrentProfinetSettings.Adapter; set => SetProfinet(s => s.Adapter = value); }
        [Id(52, 40)][Category("PROFINET Settings")][DisplayName("PROFINET local test port")][Description("Loopback-only UDP test port, 1024–65535. Use the same port in two simulator copies. This is a simulation tunnel, not PROFINET UDP transport.")][XmlIgnore]
        public int Profinet_TestPort { get => CurrentProfinetSettings.TestPort; set => SetProfinet(s => s.TestPort = value); }
        [Id(53, 40)][Category("PROFINET Settings")][DisplayName("PROFINET station name")][Description("Server discovery identity: lowercase DNS-style station name. Disconnect before changing identity.")][XmlIgnore]
        public string Profinet_StationName { get => CurrentProfinetSettings.StationName; set => SetProfinet(s => s.StationName = value); }
        [Id(54, 40)][Category("PROFINET Settings")][DisplayName("PROFINET vendor ID")][Description("Server discovery vendor identifier. Default zero is a test placeholder, not a registered product identity.")][XmlIgnore]
        public ushort Profinet_VendorId { get => CurrentProfinetSettings.VendorId; set => SetProfinet(s => s.VendorId = value); }
        [Id(55, 40)][Category("PROFINET Settings")][DisplayName("PROFINET device ID")][Description("Server discovery device identifier. No GSDML or cyclic IO relationship is implemented in this beta.")][XmlIgnore]
        public ushort Profinet_DeviceId { get => CurrentProfinetSettings.DeviceId; set => SetProfinet(s => s.DeviceId = value); }

        public bool ShowProfinetProperty(string name)
        {
            switch (name)
            {
                // Adapter and test port depend on the selected object's transport, not on the
                // role. With Local_Test_UDP the adapter row is hidden and the test port shown;
                // with Ethernet it is the reverse. The identity fields need PROFINET_Server, and
                // unlisted names return true.
                case nameof(Profinet_Adapter): return CurrentProfinetSettings.Transport == ProfinetTransport.Ethernet;
                case nameof(Profinet_TestPort): return CurrentProfinetSettings.Transport == ProfinetTransport.Local_Test_UDP;
                case nameof(Profinet_StationName):
                case nameof(Profinet_VendorId):
                case nameof(Profinet_DeviceId): return Communication_Type == CommunicationType.PROFINET_Server;
                default: return true;
            }
        }
        #endregion


        /// <summary>
        /// The Communication_Type setter also assigns this when an EtherCAT_Sniffer value arrives.
        /// Together with Communication_Type it decides EffectiveCommunicationType.
        /// </summary>
        [Id(0, 30)] [Category("Ethernet Capture")] [DisplayName("Decode Protocol")] [Description("Decode captured Ethernet traffic as Raw, EtherCAT or Modbus TCP. Raw preserves the existing message view. Change only while disconnected.")] public EthernetDecodeProtocol Ethernet_Decode_Protocol { get; set; }
        [Id(0, 29)] [Category("Serial Sniffer")] [DisplayName("Decode Protocol")] [Description("Decode the two passive serial channels as Raw, Modbus RTU or Modbus ASCII. Raw is the default. Windows receive timestamps do not prove wire-level RTU silent intervals.")] public SerialDecodeProtocol Serial_Decode_Protocol { get; set; }
        /// <summary>
        /// Combines two stored settings into one type. Ethernet_Sniffer with EtherCAT decoding
        /// reads as EtherCAT_Sniffer; every other pair returns Communication_Type unchanged, so
        /// Ethernet_Sniffer with Raw stays Ethernet_Sniffer. It is XmlIgnore because it is
        /// computed.
        /// </summary>
        [XmlIgnore][Browsable(false)] public CommunicationType EffectiveCommunicationType => Communication_Type == CommunicationType.Ethernet_Sniffer && Ethernet_Decode_Protocol == EthernetDecodeProtocol.EtherCAT ? CommunicationType.EtherCAT_Sniffer : Communication_Type;

        #region Modbus Sniffer
        /// <summary>
        /// The three Modbus sniffer settings take their defaults only from initializers (port 502,
        /// an empty server IP and client channel 1), since the constructor does not assign them.
        /// </summary>
        [Id(1, 31)] [Category("Modbus Sniffer")] [DisplayName("Server Port")] [Description("TCP port of the observed Modbus server, from 1 to 65535. Only matching TCP flows are decoded; default 502. This setting never opens a socket.")] public int Sniffer_Modbus_Port { get; set; } = 502;
        [Id(2, 31)] [Category("Modbus Sniffer")] [DisplayName("Server IP")] [Description("Optional observed Modbus server IP address. Empty accepts any server on the selected port. Use this to isolate flows or resolve endpoints sharing the same port.")] public string Sniffer_Modbus_ServerIP { get; set; } = "";
        [Id(3, 31)] [Category("Modbus Sniffer")] [DisplayName("Client Serial Channel")] [Description("Serial channel containing client requests: 1 is the primary port and 2 the secondary port. The other channel contains server replies. Requires supported passive two-channel wiring.")] public int Sniffer_Modbus_ClientChannel { get; set; } = 1;
        #endregion

        #region Modbus Settings
        /// <summary>
        /// Modbus_Server is chosen only when Communication_Type is Modbus_Server; every other type
        /// edits Modbus_Client. A missing object is recreated and stored back.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public ModbusSettings CurrentModbusSettings => Communication_Type == CommunicationType.Modbus_Server ? Modbus_Server ?? (Modbus_Server = new ModbusSettings()) : Modbus_Client ?? (Modbus_Client = new ModbusSettings());
        /// <summary>
        /// Reads the selection once into s, so the lock check and the change act on the same
        /// instance even if the getter would recreate a null slot.
        /// </summary>
        private void SetModbus(Action<ModbusSettings> change) { var s = CurrentModbusSettings; if (s.Locked) throw new InvalidOperationException("Disconnect this Modbus endpoint before changing its settings."); change(s); }
        /// <summary>
        /// Choosing RS232 or RS485 while framing is TCP switches framing to RTU inside the same
        /// locked change. Choosing TCP again leaves RTU or ASCII framing in place, which the
        /// framing description calls a raw gateway tunnel.
        /// </summary>
        [Id(30, 37)] [Category("Modbus Settings")] [DisplayName("Modbus connection")] [Description("TCP, RS232 or RS485. Serial requires appropriate hardware; RS485 adapters must provide automatic direction control.")] [XmlIgnore] public ModbusConnection Modbus_Connection { get => CurrentModbusSettings.Connection; set => SetModbus(s => { s.Connection = value; if (value != ModbusConnection.TCP && s.Framing == ModbusFraming.TCP) s.Framing = ModbusFraming.RTU; }); }
        [Id(31, 37)] [Category("Modbus Settings")] [DisplayName("Modbus framing")] [Description("TCP is standard MBAP framing. RTU/ASCII are serial formats; selecting either with TCP explicitly creates a raw gateway tunnel.")] [TypeConverter(typeof(ModbusFramingConverter))] [XmlIgnore] public ModbusFraming Modbus_Framing { get => CurrentModbusSettings.Framing; set => SetModbus(s => s.Framing = value); }
        [Id(32, 37)] [Category("Modbus Settings")] [DisplayName("Modbus host / bind IP")] [Description("Client: remote host. Server: local bind IP; 127.0.0.1 is local only, 0.0.0.0 listens on all interfaces.")] [XmlIgnore] public string Modbus_Host { get => CurrentModbusSettings.Host; set => SetModbus(s => s.Host = value); }
        [Id(33, 37)] [Category("Modbus Settings")] [DisplayName("Modbus TCP port")] [Description("TCP port 1–65535; standard Modbus TCP normally uses 502.")] [XmlIgnore] public int Modbus_Port { get => CurrentModbusSettings.Port; set => SetModbus(s => s.Port = value); }
        [Id(34, 37)] [Category("Modbus Settings")] [DisplayName("Modbus COM port")] [Description("Serial port for this Modbus endpoint, such as COM1.")] [XmlIgnore] public string Modbus_SerialPort { get => CurrentModbusSettings.SerialPort; set => SetModbus(s => s.SerialPort = value); }
        [Id(35, 37)] [Category("Modbus Settings")] [DisplayName("Modbus baud rate")] [Description("Serial baud rate, 300–4000000; the adapter must support the chosen value.")] [XmlIgnore] public int Modbus_BaudRate { get => CurrentModbusSettings.BaudRate; set => SetModbus(s => s.BaudRate = value); }
        [Id(36, 37)] [Category("Modbus Settings")] [DisplayName("Modbus data bits")] [Description("RTU requires 8; ASCII permits 7 or 8.")] [XmlIgnore] public int Modbus_DataBits { get => CurrentModbusSettings.DataBits; set => SetModbus(s => s.DataBits = value); }
        [Id(37, 37)] [Category("Modbus Settings")] [DisplayName("Modbus parity")] [Description("Serial parity, normally Even.")] [XmlIgnore] public Parity Modbus_Parity { get => CurrentModbusSettings.Parity; set => SetModbus(s => s.Parity = value); }
        [Id(38, 37)] [Category("Modbus Settings")] [DisplayName("Modbus stop bits")] [Description("Serial stop bits; normally one with parity or two without parity.")] [XmlIgnore] public StopBits Modbus_StopBits { get => CurrentModbusSettings.StopBits; set => SetModbus(s => s.StopBits = value); }
        [Id(39, 37)] [Category("Modbus Settings")] [DisplayName("Modbus RTS enable")] [Description("Static RTS line level; use an RS485 adapter with automatic direction control.")] [XmlIgnore] public bool Modbus_RtsEnable { get => CurrentModbusSettings.RtsEnable; set => SetModbus(s => s.RtsEnable = value); }
        [Id(40, 37)] [Category("Modbus Settings")] [DisplayName("Modbus DTR enable")] [Description("Static serial DTR line level.")] [XmlIgnore] public bool Modbus_DtrEnable { get => CurrentModbusSettings.DtrEnable; set => SetModbus(s => s.DtrEnable = value); }
        [Id(41, 37)] [Category("Modbus Settings")] [DisplayName("Modbus unit ID")] [Description("Serial 1–247, TCP 0–255. Serial unit-zero broadcast writes are a separate explicit client action.")] [XmlIgnore] public int Modbus_UnitId { get => CurrentModbusSettings.UnitId; set => SetModbus(s => s.UnitId = value); }
        [Id(42, 37)] [Category("Modbus Settings")] [DisplayName("Modbus timeout (ms)")] [Description("Whole-frame/request response deadline, 50–60000 milliseconds.")] [XmlIgnore] public int Modbus_TimeoutMilliseconds { get => CurrentModbusSettings.TimeoutMilliseconds; set => SetModbus(s => s.TimeoutMilliseconds = value); }
        [Id(43, 37)] [Category("Modbus Settings")] [DisplayName("Modbus poll interval (ms)")] [Description("Client read-poll interval, 50–3600000 milliseconds. Writes are manual.")] [XmlIgnore] public int Modbus_PollMilliseconds { get => CurrentModbusSettings.PollMilliseconds; set => SetModbus(s => s.PollMilliseconds = value); }
        [Id(44, 37)] [Category("Modbus Settings")] [DisplayName("Modbus table size")] [Description("Server addresses in each of the four independent areas, 1–65536. Existing runtime values survive resizing within range.")] [XmlIgnore] public int Modbus_TableSize { get => CurrentModbusSettings.TableSize; set => SetModbus(s => s.TableSize = value); }

        public bool ShowModbusProperty(string name)
        {
            // Hides the stored per-role objects, shows the poll interval only for the client role
            // and the table size only for the server role. The remaining rows depend on the
            // selected connection.
            if (name == nameof(Modbus_Client) || name == nameof(Modbus_Server)) return false;
            if (name == nameof(Modbus_PollMilliseconds)) return Communication_Type == CommunicationType.Modbus_Client;
            if (name == nameof(Modbus_TableSize)) return Communication_Type == CommunicationType.Modbus_Server;
            bool tcp = CurrentModbusSettings.Connection == ModbusConnection.TCP;
            if (name == nameof(Modbus_Host) || name == nameof(Modbus_Port)) return tcp;
            // Serial rows return !tcp and every other name returns true. For example, under RS485
            // Modbus_BaudRate gives true while Modbus_Host gives false; under TCP the reverse
            // holds.
            return !(name == nameof(Modbus_SerialPort) || name == nameof(Modbus_BaudRate) || name == nameof(Modbus_DataBits) || name == nameof(Modbus_Parity) || name == nameof(Modbus_StopBits) || name == nameof(Modbus_RtsEnable) || name == nameof(Modbus_DtrEnable)) || !tcp;
        }
        #endregion

        #region OPC UA Settings
        [Browsable(false)] public OpcUaSettings OpcUa_Client { get; set; } = new OpcUaSettings();
        [Browsable(false)] public OpcUaSettings OpcUa_Server { get; set; } = new OpcUaSettings();

        /// <summary>
        /// Server object only for OPC_UA_Server and the client object otherwise, with a null slot
        /// recreated and stored back.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public OpcUaSettings CurrentOpcUaSettings => Communication_Type == CommunicationType.OPC_UA_Server ? OpcUa_Server ?? (OpcUa_Server = new OpcUaSettings()) : OpcUa_Client ?? (OpcUa_Client = new OpcUaSettings());

        private void SetOpcUa(Action<OpcUaSettings> update)
        {
            // A Locked object throws InvalidOperationException before the update runs, so none of
            // the OPC UA fields change while connected.
            if (CurrentOpcUaSettings.Locked) throw new InvalidOperationException("Disconnect OPC UA before changing its configuration.");
            update(CurrentOpcUaSettings);
        }

        /// <summary>
        /// These OPC UA rows are XmlIgnore forwards into CurrentOpcUaSettings, so only OpcUa_Client
        /// and OpcUa_Server carry saved values. The password mentioned in the username description
        /// has no property in this class.
        /// </summary>
        [Id(41, 38)] [Category("OPC UA Settings")] [DisplayName("OPC UA endpoint")] [Description("Client remote endpoint or server listening address, for example opc.tcp://localhost:4840/CommunicationSimulator. Use a local hostname/IP for the server; localhost is local only.")] [XmlIgnore] public string OpcUa_Endpoint { get => CurrentOpcUaSettings.Endpoint; set => SetOpcUa(s => s.Endpoint = value); }
        [Id(42, 38)] [Category("OPC UA Settings")] [DisplayName("OPC UA security")] [Description("SignAndEncrypt is recommended. Sign uses the selected security policy without encrypting application data. None explicitly disables channel security for isolated testing. No automatic security downgrade.")] [XmlIgnore] public OpcUaSecurity OpcUa_Security { get => CurrentOpcUaSettings.Security; set => SetOpcUa(s => s.Security = value); }
        [Id(43, 38)] [Category("OPC UA Settings")] [DisplayName("OPC UA username")] [Description("Client username; leave empty for anonymous. Password is requested at Connect, used only in memory and never saved in XML. Username login requires SignAndEncrypt.")] [XmlIgnore] public string OpcUa_Username { get => CurrentOpcUaSettings.Username; set => SetOpcUa(s => s.Username = value); }
        [Id(44, 38)] [Category("OPC UA Settings")] [DisplayName("OPC UA timeout (ms)")] [Description("Service operation timeout, 1000–60000 milliseconds.")] [XmlIgnore] public int OpcUa_TimeoutMilliseconds { get => CurrentOpcUaSettings.TimeoutMilliseconds; set => SetOpcUa(s => s.TimeoutMilliseconds = value); }
        [Id(45, 38)] [Category("OPC UA Settings")] [DisplayName("OPC UA publishing interval (ms)")] [Description("Requested client subscription sampling/publishing interval, 100–60000 milliseconds. The server may revise it.")] [XmlIgnore] public int OpcUa_PublishingMilliseconds { get => CurrentOpcUaSettings.PublishingMilliseconds; set => SetOpcUa(s => s.PublishingMilliseconds = value); }
        [Id(46, 38)] [Category("OPC UA Settings")] [DisplayName("OPC UA namespace URI")] [Description("Stable absolute URI identifying this server's Simulator variables. Saved client watches use namespace URIs rather than transient namespace indexes.")] [XmlIgnore] public string OpcUa_NamespaceUri { get => CurrentOpcUaSettings.NamespaceUri; set => SetOpcUa(s => s.NamespaceUri = value); }
        [Id(47, 38)] [Category("OPC UA Settings")] [DisplayName("OPC UA security policy")] [Description("Exact client security policy: Basic256Sha256, Aes128Sha256RsaOaep or Aes256Sha256RsaPss. Ignored for security mode None. No automatic policy fallback.")] [XmlIgnore] public OpcUaSecurityPolicy OpcUa_SecurityPolicy { get => CurrentOpcUaSettings.SecurityPolicy; set => SetOpcUa(s => s.SecurityPolicy = value); }
        [Id(48, 38)] [Category("OPC UA Settings")] [DisplayName("Enable Basic256Sha256")] [Description("Offer Basic256Sha256 on this server with the selected Sign or SignAndEncrypt mode. Ignored for None. Enable at least one policy for secured operation.")] [XmlIgnore] public bool OpcUa_EnableBasic256Sha256 { get => CurrentOpcUaSettings.EnableBasic256Sha256; set => SetOpcUa(s => s.EnableBasic256Sha256 = value); }
        [Id(49, 38)] [Category("OPC UA Settings")] [DisplayName("Enable Aes128Sha256RsaOaep")] [Description("Offer Aes128Sha256RsaOaep on this server with the selected Sign or SignAndEncrypt mode. Ignored for None. Multiple server security policies can be enabled together.")] [XmlIgnore] public bool OpcUa_EnableAes128Sha256RsaOaep { get => CurrentOpcUaSettings.EnableAes128Sha256RsaOaep; set => SetOpcUa(s => s.EnableAes128Sha256RsaOaep = value); }
        [Id(50, 38)] [Category("OPC UA Settings")] [DisplayName("Enable Aes256Sha256RsaPss")] [Description("Offer Aes256Sha256RsaPss on this server with the selected Sign or SignAndEncrypt mode. Ignored for None. Multiple server security policies can be enabled together.")] [XmlIgnore] public bool OpcUa_EnableAes256Sha256RsaPss { get => CurrentOpcUaSettings.EnableAes256Sha256RsaPss; set => SetOpcUa(s => s.EnableAes256Sha256RsaPss = value); }

        public bool ShowOpcUaProperty(string name)
        {
            // Hides the stored objects and the selector itself.
            if (name == nameof(OpcUa_Client) || name == nameof(OpcUa_Server) || name == nameof(CurrentOpcUaSettings)) return false;
            bool server = Communication_Type == CommunicationType.OPC_UA_Server;
            // The namespace URI and the three per-policy enable flags appear only for the server
            // role. The security policy, username and publishing interval appear only for the
            // client role; other names always return true. For example, under OPC_UA_Server,
            // OpcUa_Username gives false and OpcUa_NamespaceUri gives true.
            if (name == nameof(OpcUa_NamespaceUri) || name == nameof(OpcUa_EnableBasic256Sha256) || name == nameof(OpcUa_EnableAes128Sha256RsaOaep) || name == nameof(OpcUa_EnableAes256Sha256RsaPss)) return server;
            return !(name == nameof(OpcUa_SecurityPolicy) || name == nameof(OpcUa_Username) || name == nameof(OpcUa_PublishingMilliseconds)) || !server;
        }
        #endregion

        public CommunicationSimulatorSettings()
        {
            // Installs the dynamic type descriptor before anything else, so m_dctd exists before
            // RefreshBracketCodeDescriptions or a grid can use the object. Field initializers,
            // such as the per-role settings pairs and the validated private fields, have already
            // run by this point.
            m_dctd = DynamicTypeDescriptor.ProviderInstaller.Install(this);
            this.BlankLineAfter = CRPoints.Remote;
            this.Local_Nickname = "Local";
            // Goes through the setter, which tries to raise PropertyChanged. No handler can be
            // attached yet inside the constructor, so the null check skips the call.
            // Serial_Sniffer is not EtherCAT_Sniffer, so no remapping happens.
            this.Communication_Type = CommunicationType.Serial_Sniffer;
            this.Message_Window_Converter = MessageWindowConverter.Ascii;

            // The template class implements the scripting interfaces with pass-through bodies:
            // PacketReceived returns null, MessageReceived and the byte handlers return their
            // input, and SendBoxConverter converts text with a helper. A new simulator therefore
            // behaves as if no script were present until the script is edited.
            this.ScriptingCode = new ScriptWrapper() { ScriptCode = "using System;\r\nusing System.Collections.Generic;\r\nusing System.Text;\r\nusing Common;\r\nusing Common_DataTypes;\r\nusing MessageHandlerSystem;\r\n\r\n//Use the static class \"Helpers\" for common tasks like converting bytes to strings...\r\n//Use \"Break();\" for debugging with visual studio or SharpDevelop http://www.icsharpcode.net/OpenSource/SD/Download/\r\n\r\nclass SimulatorScripting : IMessageWindowConverters, ISendBoxConverters, IAutoResponseScripting, IStartStopNotification\r\n{\r\n\r\n\t//Called after the simulator file has successfully loaded\r\n\tpublic void SimulatorFileLoaded()\r\n\t{\r\n\t\t\r\n\t}\r\n\t\r\n\t//Called once the network connection is made to remote device or COM port has been opened\r\n\tpublic void SimulatorConnected()\r\n\t{\r\n\t\t\r\n\t}\r\n\t\r\n\t//Called once the network connection is broken to remote device or COM port has been closed\r\n\tpublic void SimulatorDisconnected()\r\n\t{\r\n\t\t\r\n\t}\r\n\t\r\n\t//Called as each chuck of data arrives from the .NET framework to allow the users script to determine when full message has been received.\r\n\t//Message termination mode must be set to \"Script\"\r\n\tpublic MessagePacket PacketReceived(DataPacket dataPacket)\r\n\t{\r\n\t\t//EXAMPLE MessagePacket\r\n\t\t//MessagePacket messagePacket = new MessagePacket();\r\n\t\t//messagePacket.Data = dataPacket.Data;\r\n\t\t//messagePacket.DataPacket = dataPacket;\r\n\t\t//messagePacket.TimeStamp = dataPacket.TimeStamp;\r\n\t\t//return messagePacket;\t\r\n\r\n\t\treturn null; //return null if script has not yet detected a full message \r\n\t}\r\n\t\r\n\t//Called just after a full message is detected. Allows manipulation of the received message packet before further processing.\r\n\tpublic MessagePacket MessageReceived(MessagePacket messagePacket)\r\n\t{\r\n\t\treturn messagePacket; \r\n\t}\r\n\t\r\n\t//Called any time something tries to write to message window. Allows the manipulation of what is to be writen to the message window.\r\n\tpublic string MessageWindowConverter(byte[] data)\r\n\t{\r\n\t\t//Example of how to make a custom message for message window\r\n\t\tif (data != null && data.Length > 0)\r\n\t\t{\r\n\t\t\tstring BytesAsString = Helpers.ByteArrayToString(data);\r\n\t\t\tstring BytesAsHexString = BitConverter.ToString(data);\r\n\t\t\tstring BytesLengthAsString = data.Length.ToString();\r\n\r\n\t\t\treturn BytesAsString.Trim() + \" / \" + BytesAsHexString + \" / Length:\" + BytesLengthAsString;\r\n\r\n\t\t}\r\n\r\n\t\treturn \"\";\r\n\t}\r\n\r\n\t//Called when the user clicks the send button\r\n\t//Send Box converter mode must be set to \"Script\"\r\n\tpublic byte[] SendBoxConverter(string text)\r\n\t{\r\n\t\treturn Helpers.StringToByteArray(text);\r\n\t}\r\n\r\n\t//Called just before Auto Response System\r\n\tpublic byte[] PreAutoResponseHandler(MessagePacket messagePacket)\r\n\t{\r\n\t\t// Returning \"null\" means auto reponse grid will still check for match\r\n\t\t// Returning a array of bytes will bypassing auto reponse grid, it is considered handled\r\n\t\t\r\n\t\treturn null; \r\n\t}\r\n\r\n\t//Called just after Auto Response Systems \r\n\tpublic byte[] PostAutoResponseHandler(byte[] data)\r\n\t{\r\n\t\treturn data;\r\n\t}\r\n\r\n\t//Called just before data is sent\r\n\tpublic byte[] SendingBytesManipulationScript(byte[] data)\r\n\t{\r\n\t\treturn data;\r\n\t}\r\n\t\r\n\t//Called when the user click/unclicks the play button on the tool bar\r\n\tpublic void UserPressedStartStopToolbarButton(StartStopNotification notification)\r\n\t{\r\n\t\t\r\n\t}\r\n\r\n\t//Called only if a debugger is attached\r\n    //Place this in your code to allow debugger to connect\r\n\tpublic void Break()\r\n\t{\r\n\t\tif(System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();\r\n\t}\r\n\r\n}" };
            this.Show_Whitespace = true;
            this.Show_Nicknames = true;
            this.Show_Date = false;
            this.Notes = "";
            this.Autoresponses = new AutoResponseLines();
            this.SelectedSeqIndex = 0;
            this.Sequences = new Sequences();
            this.CommandsAndResponses = new CommandsAndResponses();
            this.FilterSystemEnabled = false;
            this.FilterRules = new FilterRuleLines();
            this.FilteringMode = FilterSystemMode.inOnly;
            this.Device_Commands = new DeviceCommands();
            this.VariableMulticast = false;

            // Both channels start enabled with a baud string of 500000 and no descriptor file.
            // CanBus is created here, so CAN_NumberFormat and CAN_TimeDeltaFormat read from a real
            // object rather than their null fallbacks.
            this.CAN_Device_ID = "";
            this.CAN_Channel_1_Enabled = true;
            this.CAN_Channel_1_Baud = "500000";
            this.CAN_Channel_1_Descriptor_File= "";
            this.CAN_Channel_2_Enabled = true;
            this.CAN_Channel_2_Baud = "500000";
            this.CAN_Channel_2_Descriptor_File = "";
            this.CanBus = new CanBus();

            this.Device1_As_Destination = true;
            this.Device1_As_Source = true;
            this.Device1_IP = "192.168.1.100";
            this.Device1_Nickname = "Device1";
            this.Device2_As_Destination = true;
            this.Device2_As_Source = true;
            this.Device2_IP = "192.168.1.101";
            this.Device2_Nickname = "Device2";

            // Bracket_DataType is set to Decimal before the terminator strings, which are written
            // in decimal codes such as <13>. No conversion runs here, because only
            // ConvertPropertyGridBracketCodes converts.
            this.Buffer_Timeout = 500;
            this.AutoTCPListenDisconnectTimeMS = 0;
            this.Bracket_DataType = BracketDataType.Decimal;
            this.Receive_End_Chars = "<13>";
            this.Receive_End_Timeout = 250;
            this.Receive_Start_Chars = "";
            this.Send_End_Chars = "<13>";
            this.Send_Start_Chars = "";

            this.TCP_Remote_IP = "127.0.0.1";
            this.TCP_Port = 10000;
            this.TCP_Remote_Nickname = "Remote";

            this.TCP_MITM_Device1_Nickname = "Device1";
            this.TCP_MITM_Device1_Listen_Port = 10000;
            this.TCP_MITM_Device2_Nickname = "Device2";
            this.TCP_MITM_Device2_Connection_IP = "127.0.0.1";
            this.TCP_MITM_Device2_Connection_Port = 10001;

            this.UDP_MITM_Device1_Nickname = "Device1";
            this.UDP_MITM_Device1_Local_IP = "0.0.0.0";
            this.UDP_MITM_Device1_Local_Port = 10000;
            this.UDP_MITM_Device1_Remote_IP = "127.0.0.1";
            this.UDP_MITM_Device1_Remote_Port = 10001;
            this.UDP_MITM_Device2_Nickname = "Device2";
            this.UDP_MITM_Device2_Local_IP = "0.0.0.0";
            this.UDP_MITM_Device2_Local_Port = 10002;
            this.UDP_MITM_Device2_Remote_IP = "127.0.0.1";
            this.UDP_MITM_Device2_Remote_Port = 10003;

            this.Heartbeat_Enabled = false;
            this.Heartbeat_Message = "";
            this.Heartbeat_Message_Repeat_Time = 5000;
            this.Heartbeat_Message_Timeout = 100;
            this.Heartbeat_Show_Messages = true;

            this.UDP_Receive_Port = 10000;
            this.UDP_Remote_IP = "255.255.255.255";
            this.UDP_Destination_Port = 10000;
            this.UDP_Remote_Nickname = "Remote";
            this.UDP_Local_IP = "0.0.0.0";
            // Uses the compatibility alias, so sender and destination printing both start off.
            this.UDP_Show_IP = false;

            this.Termination_ByteCount = 1;
            this.MessageDetection_RegEx = ".*";

            this.TCP_Sniffer_Port = 10000;
            this.TCP_Sniffer_Port_As_Destination = true;
            this.TCP_Sniffer_Port_As_Source = true;
            this.Sniffer_ShowPings = true;
            this.Sniffer_ShowSynAckFins = false;

            this.PacketLogging_Options = PacketLogging_Options.Off;
            // The old adapter setter runs with an empty value, so it copies nothing and
            // Sniffer_DefaultLocalAdapterIP stays null. The cycle interval is then assigned
            // through its validating setter with 10, inside 2 to 20.
            this.EtherCAT_Sniffer_DefaultLocalAdapterIP = "";
            this.EtherCAT_Sniffer_ESI_Folder = "ESI";
            this.EtherCAT_Master_Adapter = "";
            this.EtherCAT_Master_ESI_Folder = "ESI";
            this.EtherCAT_Master_CycleMilliseconds = 10;

            this.Timestamp_Messages = true;
            this.Show_Date = true;
            this.RepeatValue = 1f;

            this.Serial_Port_Name = "COM1";
            this.Serial_Remote_Nickname = "Remote";
            this.Serial_BaudRate = 9600;
            this.Serial_DataBits = 8;
            this.Serial_Handshake = Handshake.None;
            this.Serial_Parity = Parity.None;
            this.Serial_StopBits = StopBits.One;

            this.Serial2_Port_Name = "COM2";
            this.Serial2_Remote_Nickname = "Remote2";

            this.Receive_End_Mode = ReceiveTermMode.AlwaysPrintWhatIsReceived;

            this.InitVariableValues = new BindingList<AutoResponseStaticVariable>();

            // XmlSerializer builds objects through this constructor and then assigns the saved
            // elements. Any property missing from a file keeps the default set above, and these
            // two version strings are replaced by the file's own values.
            this.XMLFileVersion = "1.0.1";
            this.SimulatorVersion = "Unknown";
        }
    }
}
