/*
 * Defines the shared settings vocabulary: transport kinds, LAN protocol, converters for shown and
 * sent data, receive framing modes, window identifiers, start/stop and connection events, bracket
 * formats, packet logging and multicast modes, plus the interfaces a host implements for custom
 * conversion and the start/stop button. Most enums list their distinct members first and then
 * alias names that reuse those values. An alias therefore parses to the same value as its target
 * and compares equal to it. Several enums carry a CanonicalEnumConverter type converter.
 */
using System;
using System.Text;

namespace Common
{
  #region (CommunicationType) CommunicationType
  /// <summary>
  /// Primary members take 0 through 21 in declaration order (Serial 0, TCP_Client 3,
  /// PROFINET_Server 21). Aliases name their target, so they follow it if it moves, but inserting a
  /// primary member renumbers every member after it.
  /// </summary>
  public enum CommunicationType
  {
    Serial,
    Serial_Sniffer,
    Serial_MITM,
    TCP_Client,
    TCP_Server,
    TCP_MITM,
    Ethernet_Sniffer,
    EtherCAT_Sniffer,
    UDP,
    CAN,
    UDP_MITM,
    Web_Sniffer,
    UDP_Multicast,
    EtherCAT_Master,
    Modbus_Client,
    Modbus_Server,
    OPC_UA_Client,
    OPC_UA_Server,
    FDX_Client,
    FDX_Server,
    PROFINET_Client,
    PROFINET_Server,
    /// <summary>
    /// An alias shares its target's value, so Enum.Parse of "TCP_Connect" yields TCP_Client, and
    /// switch cases on both names are duplicates the compiler rejects. When several names share a
    /// value, ToString may return any one of them.
    /// </summary>
    TCP_Connect = TCP_Client,
    TCP_Listen = TCP_Server,
    LAN_Sniffer = Ethernet_Sniffer,
    TCPConnect = TCP_Client, TCPListen = TCP_Server, UDPMulticast = UDP_Multicast, CANBUS = CAN, Ethernet_IP = Ethernet_Sniffer, EtherCAT = EtherCAT_Sniffer,
    CAN_Bus = CAN, CAN_Simulation = CAN, CAN_Replay = CAN, CAN_Monitor_Receive_Only = CAN, // CAN mode names of the main window's script and AI paths
    // engine placeholders for transports that run outside the engine (its cases for them are empty)
    RAWSOCKET = EtherCAT_Master, IP = Web_Sniffer, ModbusTCP = Modbus_Client, ModbusRTU = Modbus_Server,
    // names the main window's parts use
    ETHERNET_Sniffer = Ethernet_Sniffer, TCP_Sniffer = Ethernet_Sniffer,
    PCAP_Sniffer = Ethernet_Sniffer, Pcap = Ethernet_Sniffer, PCAP_Capture = EtherCAT_Sniffer, Pcapv2 = EtherCAT_Sniffer, EtherCat = EtherCAT_Sniffer,
    EtherCATECAT = EtherCAT_Sniffer, EtherCatSniffer = EtherCAT_Sniffer, EtherCATMaster = EtherCAT_Master, EtherCatMaster = EtherCAT_Master,
    SERIAL = Serial, Serial_CommandLine = Serial, SERIAL_SNIFFER = Serial_Sniffer, SERIAL_Sniffer = Serial_Sniffer,
    Serial_NCBE = Serial_Sniffer, SERIAL_MITM = Serial_MITM, Serial_LocalRemote = Serial_MITM, TCP = TCP_Client, TCP_ASCII_Client = TCP_Client,
    UDP_ASCII = UDP, UDP_CommandLine = UDP, UDP_ASCII_Multicast = UDP_Multicast, UDP_LocalRemote = UDP_MITM, Web = Web_Sniffer, WebSniffer = Web_Sniffer,
    WebSocketClient = Web_Sniffer, ModbusClient = Modbus_Client, Modbus_TCP_Master = Modbus_Client, ModbusServer = Modbus_Server,
    Modbus_TCP_Slave = Modbus_Server, OpcUaClient = OPC_UA_Client, OpcUa_Client = OPC_UA_Client, OpcUaServer = OPC_UA_Server,
    OpcUa_Server = OPC_UA_Server, Fdx_Client = FDX_Client, FDXSimulator = FDX_Client, Fdx_Server = FDX_Server, FDXSniffer = FDX_Server,
    ProfinetController = PROFINET_Client, Profinet_Controller = PROFINET_Client, ProfinetDevice = PROFINET_Server, Profinet_Device = PROFINET_Server,
  }
  #endregion

  #region (Lan_Protocol) Lan_Protocol
  /// <summary>
  /// TCP is 0, UDP 1 and TCP_UDP 2. A member appended after Modbus_TCP without an initializer would
  /// take 0 + 1 = 1 and become an alias of UDP.
  /// </summary>
  [System.ComponentModel.TypeConverter(typeof(CanonicalEnumConverter))]
  public enum Lan_Protocol
  {
    TCP,
    UDP,
    TCP_UDP,
    Both = TCP_UDP, Modbus = TCP, Modbus_TCP = TCP,
  }
  #endregion

  #region (MessageConverterType) MessageConverterType
  public enum MessageConverterType
  {
    Ascii,
    Hex,
    Binary,
    Script,
    /// <summary>
    /// Ascii is 0, Hex 1, Binary 2 and Script 3, so Text_BINARY is 4, a fifth distinct value rather
    /// than an alias.
    /// </summary>
    Text_ASCII = Ascii, Text_HEX = Hex, Text_BINARY = Script + 1, // binary-digit text; Binary stays raw (no text)
  }
  #endregion

  #region (MessageWindowConverter) MessageWindowConverter
  [System.ComponentModel.TypeConverter(typeof(CanonicalEnumConverter))]
  public enum MessageWindowConverter
  {
    Ascii,
    Hex,
    Script,
    /// <summary>
    /// Five names resolve to Script (2), so any test against Script also matches Plot, SECOND and
    /// the others.
    /// </summary>
    Normal = Ascii, Custom_Converter = Script, Scripted = Script, SECOND = Script, Plot = Script,
  }
  #endregion

    #region (SendBoxConverter) SendBoxConverter
    [System.ComponentModel.TypeConverter(typeof(CanonicalEnumConverter))]
    public enum SendBoxConverter
    {
        Ascii,
        Hex,
        Script,
        /// <summary>
        /// Text, Unicode and Standard_Encoded all equal Ascii (0), so code reading the value cannot
        /// tell which of them was chosen.
        /// </summary>
        Text = Ascii, Unicode = Ascii, Standard_Encoded = Ascii, HexStringToByteArray = Hex, ViaScript = Script, SECOND = Script,
    }
    #endregion

    #region (ReceiveTermMode) ReceiveTermMode
    /// <summary>
    /// Primary values: STX_ETX_Bytes 0, Timeout 1, Packet 2, Byte_Count 3, Script 4, RegEx 5,
    /// CommandResponse 6.
    /// </summary>
    [System.ComponentModel.TypeConverter(typeof(CanonicalEnumConverter))]
    public enum ReceiveTermMode
  {
    STX_ETX_Bytes,
    Timeout,
    Packet,
    Byte_Count,
    Script,
    RegEx,
    CommandResponse,
    TimeoutTerminator = Timeout, DelayTerminator = Timeout, AllAvailableBytes = Packet, AlwaysPrintWhatIsReceived = Packet,
    FixedByteLength = Byte_Count, StartEndTerminators = STX_ETX_Bytes, RegExPattern = RegEx,
    DropItAll = Script, // the script frames messages from PacketRecevied; the engine keeps no buffer
    /// <summary>
    /// Datagram, UDP, Message and CarriageReturnTimeSinceLast are further aliases of Packet (2),
    /// and PACKET_RECEIVED joins DropItAll as an alias of Script (4).
    /// </summary>
    Datagram = Packet, UDP = Packet, Message = Packet, CarriageReturnTimeSinceLast = Packet, DeviceSwitch = CommandResponse, PACKET_RECEIVED = Script,
  }
  #endregion

  #region (SimulatorWindow) SimulatorWindow
  /// <summary>
  /// Members run from MessageWindow 0 to VariableGraph 18, with CanWatch at 13 and CanStatistics at
  /// 14.
  /// </summary>
  public enum SimulatorWindow
  {
    MessageWindow,
    Settings,
    DeviceCommands,
    DeviceCommandEditor,
    ScriptEditor,
    AutoResponses,
    Filters,
    InitialVariables,
    Variables,
    SequenceBuilder,
    MessageTracer,
    CanReceive,
    CanTransmit,
    CanWatch,
    CanStatistics,
    WebClient,
    NetStat,
    AiAgent,
    VariableGraph,
    Communications = MessageWindow, Properties = Settings, DeviceCommandsSidebar = DeviceCommands, DeviceCommandsEditor = DeviceCommandEditor,
    /// <summary>
    /// Signals is the last name and equals CanWatch (13), so a member appended after it without an
    /// initializer would get 14 and alias CanStatistics.
    /// </summary>
    InitVariables = InitialVariables, LocalVariables = Variables, NetworkStatistics = NetStat, AiAssistant = AiAgent, RealtimeGraph = VariableGraph, Signals = CanWatch,
  }
  #endregion

  #region (StartStopNotification) StartStopNotification
  public enum StartStopNotification
  {
    Start,
    Stop,
    /// <summary>
    /// All four aliases fold into 0 and 1, so implementers of IStartStopNotification only ever see
    /// Start or Stop.
    /// </summary>
    PleaseStart = Start, PleaseStop = Stop, START = Start, STOP = Stop,
  }
  #endregion

  #region (ConnectionEventTypes) ConnectionEventTypes
  /// <summary>
  /// Values run from Opened 0 to Ping 6, with Error at 2 and ConnectionTimeout at 5.
  /// </summary>
  public enum ConnectionEventTypes
  {
    Opened,
    Closed,
    Error,
    ForcedClosed,
    Listening,
    ConnectionTimeout,
    Ping,
    ConnectSuccess = Opened, ConnectFail = Error, Disconnected = Closed, ConnectionClosed = Closed, Waiting = Listening,
    /// <summary>
    /// ConnectFail and PortFailedToOpen both equal Error (2), so a handler cannot tell them apart.
    /// A member appended after Timeout (5) without an initializer would get 6 and alias Ping.
    /// </summary>
    PortFailedToOpen = Error, ForceDisconnect = ForcedClosed, Timeout = ConnectionTimeout,
  }
  #endregion

    #region (BracketDataType) BracketDataType
    /// <summary>
    /// No aliases here, and the five values run from 0 to 4.
    /// </summary>
    public enum BracketDataType
    {
      Decimal,
      DecimalSkipSpaces,
      Hex,
      HexSkipSpaces,
      Alphabetical,
    }
    #endregion

    #region (PacketLogging_Options) PacketLogging_Options
    [System.ComponentModel.TypeConverter(typeof(CanonicalEnumConverter))]
    public enum PacketLogging_Options
    {
      None,
      All,
      Selected_IP,
      /// <summary>
      /// None is 0, All 1 and Selected_IP 2, so Off parses to None.
      /// </summary>
      Off = None, Capture_All_Packets = All, TCP_UDP_Only = Selected_IP,
    }
    #endregion

    #region (UdpMulticastOperation) UdpMulticastOperation
    [System.ComponentModel.TypeConverter(typeof(CanonicalEnumConverter))]
    public enum UdpMulticastOperation
    {
      ReceiveOnly,
      SendOnly,
      SendAndReceive,
      /// <summary>
      /// Transmit equals SendOnly (1), so a member appended after it without an initializer would
      /// get 2 and alias SendAndReceive.
      /// </summary>
      Receive = ReceiveOnly, Transmit = SendOnly,
    }
    #endregion

    #region (IMessageWindowConverters) IMessageWindowConverters

    /// <summary>
    /// Turns received bytes into the text shown for them. It is the opposite direction of
    /// ISendBoxConverters.
    /// </summary>
    public interface IMessageWindowConverters
    {
        string MessageWindowConverter(Byte[] data); // host apps implement this
    }

    #endregion

  #region (ISendBoxConverters) ISendBoxConverters

  /// <summary>
  /// Turns the text typed for sending into the bytes to transmit.
  /// </summary>
  public interface ISendBoxConverters
  {
    Byte[] SendBoxConverter(string text);
  }

  #endregion

  #region (IStartStopNotification) IStartStopNotification

  public interface IStartStopNotification
  {
    void UserPressedStartStopToolbarButton(StartStopNotification notification); // host apps implement this
  }

  #endregion
}
