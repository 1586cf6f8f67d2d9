using System;
using System.Text;

namespace Common
{
  #region (CommunicationType) CommunicationType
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
    TCP_Connect = TCP_Client,
    TCP_Listen = TCP_Server,
    LAN_Sniffer = Ethernet_Sniffer,
    TCPConnect = TCP_Client, TCPListen = TCP_Server, UDPMulticast = UDP_Multicast, CANBUS = CAN, Ethernet_IP = Ethernet_Sniffer, EtherCAT = EtherCAT_Sniffer,
    CAN_Bus = CAN, CAN_Simulation = CAN, CAN_Replay = CAN, CAN_Monitor_Receive_Only = CAN, // CAN mode names of the main window's script and AI paths
    // engine placeholders for transports that run outside the engine (its cases for them are empty)
    RAWSOCKET = EtherCAT_Master, IP = Web_Sniffer, ModbusTCP = Modbus_Client, ModbusRTU = Modbus_Server,
    EtherCatSniffer = EtherCAT_Sniffer, EtherCat = EtherCAT_Sniffer, EtherCATECAT = EtherCAT_Sniffer, EtherCatMaster = EtherCAT_Master, EtherCATMaster = EtherCAT_Master, // main window names
  }
  #endregion

  #region (Lan_Protocol) Lan_Protocol
  [System.ComponentModel.TypeConverter(typeof(CanonicalEnumConverter))]
  public enum Lan_Protocol
  {
    TCP,
    UDP,
    TCP_UDP,
    Both = TCP_UDP,
  }
  #endregion

  #region (MessageConverterType) MessageConverterType
  public enum MessageConverterType
  {
    Ascii,
    Hex,
    Binary,
    Script,
    Text_ASCII = Ascii, Text_HEX = Hex, Text_BINARY = Script + 1, // binary-digit text; Binary stays raw (no text)
  }
  #endregion

  #region (MessageWindowConverter) MessageWindowConverter
  public enum MessageWindowConverter
  {
    Ascii,
    Hex,
    Script,
  }
  #endregion

    #region (SendBoxConverter) SendBoxConverter
    [System.ComponentModel.TypeConverter(typeof(CanonicalEnumConverter))]
    public enum SendBoxConverter
    {
        Ascii,
        Hex,
        Script,
        Text = Ascii, Unicode = Ascii,
    }
    #endregion

    #region (ReceiveTermMode) ReceiveTermMode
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
  }
  #endregion

  #region (SimulatorWindow) SimulatorWindow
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
  }
  #endregion

  #region (StartStopNotification) StartStopNotification
  public enum StartStopNotification
  {
    Start,
    Stop,
  }
  #endregion

  #region (ConnectionEventTypes) ConnectionEventTypes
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
  }
  #endregion

    #region (BracketDataType) BracketDataType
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
      Receive = ReceiveOnly, Transmit = SendOnly,
    }
    #endregion

    #region (IMessageWindowConverters) IMessageWindowConverters

    public interface IMessageWindowConverters
    {
        string MessageWindowConverter(Byte[] data); // host apps implement this
    }

    #endregion

  #region (ISendBoxConverters) ISendBoxConverters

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
