namespace Common_DataTypes;

public enum SerialDecodeProtocol { Raw, Modbus_RTU, Modbus_ASCII }
public enum CRPoints { None, All, Local, Remote, Device1, Deivce2 }
public enum AiAgentProvider { ChatGPT, Claude, Grok, Gemini }
public enum EthernetDecodeProtocol { Raw, EtherCAT, Modbus_TCP }
