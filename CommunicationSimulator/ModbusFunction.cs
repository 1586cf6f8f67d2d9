/*
 * Makes AiProvider a project-wide alias for Common_DataTypes.AiAgentProvider; the enum below gives
 * each Modbus function its protocol code number.
 */
global using AiProvider = Common_DataTypes.AiAgentProvider;
namespace CommunicationSimulator;

public enum ModbusFunction
{
    ReadCoils = 0x01,
    ReadDiscreteInputs = 0x02,
    ReadHoldingRegisters = 0x03,
    ReadInputRegisters = 0x04,
    WriteSingleCoil = 0x05,
    WriteSingleRegister = 0x06,
    WriteMultipleCoils = 0x0F,
    WriteMultipleRegisters = 0x10,
    MaskWriteRegister = 0x16,
    ReadWriteMultipleRegisters = 0x17
}
