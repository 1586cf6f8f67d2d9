/*
 * Shared enums for decode protocols, AI agent providers and CRPoints.
 */
namespace Common_DataTypes;

public enum SerialDecodeProtocol { Raw, Modbus_RTU, Modbus_ASCII }
/// <summary>
/// Each CRPoints alias reuses an underlying value, so Local, AfterSent and DoubleCR are one value
/// and compare equal.
/// </summary>
[System.ComponentModel.TypeConverter(typeof(Common.CanonicalEnumConverter))]
public enum CRPoints { None, All, Local, Remote, Device1, Deivce2, AfterSent = Local, AfterReceived = Remote, EveryMessage = All, AfterDevice1 = Device1, AfterDevice2 = Deivce2, DoubleCR = Local, TripleCR = Remote, OctaCR = Deivce2 }
public enum AiAgentProvider { ChatGPT, Claude, Grok, Gemini }
public enum EthernetDecodeProtocol { Raw, EtherCAT, Modbus_TCP }
