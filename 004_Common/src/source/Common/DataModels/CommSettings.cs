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
  }
  #endregion

  #region (Lan_Protocol) Lan_Protocol
  public enum Lan_Protocol
  {
    TCP,
    UDP,
    TCP_UDP,
  }
  #endregion

  #region (MessageConverterType) MessageConverterType
  public enum MessageConverterType
  {
    Ascii,
    Hex,
    Binary,
    Script,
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
    public enum SendBoxConverter
    {
        Ascii,
        Hex,
        Script,
    }
    #endregion

    #region (ReceiveTermMode) ReceiveTermMode
    public enum ReceiveTermMode
  {
    STX_ETX_Bytes,
    Timeout,
    Packet,
    Byte_Count,
    Script,
    RegEx,
    CommandResponse,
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
    public enum PacketLogging_Options
    {
      None,
      All,
      Selected_IP,
    }
    #endregion

    #region (UdpMulticastOperation) UdpMulticastOperation
    public enum UdpMulticastOperation
    {
      ReceiveOnly,
      SendOnly,
      SendAndReceive,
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
