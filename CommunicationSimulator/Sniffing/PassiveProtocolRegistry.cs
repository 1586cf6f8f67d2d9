/*
 * Picks a passive capture decoder from the sniffer settings, keying on communication type plus
 * decode protocol.
 */
using Common;
using Common_DataTypes;
using System.Collections.Generic;

namespace CommunicationSimulator.Sniffing
{
    //extension point: register a decoder for a protocol/transport pair.
    internal static class PassiveProtocolRegistry
    {
        /// <summary>
        /// Keys are case-sensitive and built from enum names. Serial entries pass fixed port 502
        /// and an empty server IP, while the Ethernet entry passes a fixed 1 where the serial ones
        /// pass the client channel.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, System.Func<CommunicationSimulatorSettings, IPassiveCaptureDecoder>> factories = new Dictionary<string, System.Func<CommunicationSimulatorSettings, IPassiveCaptureDecoder>>(System.StringComparer.Ordinal)
        {
            ["Ethernet/Modbus_TCP"] = s => new ModbusPassiveDecoder(EthernetDecodeProtocol.Modbus_TCP, SerialDecodeProtocol.Raw, s.Sniffer_Modbus_Port, s.Sniffer_Modbus_ServerIP, 1),
            ["Serial/Modbus_RTU"] = s => new ModbusPassiveDecoder(EthernetDecodeProtocol.Raw, SerialDecodeProtocol.Modbus_RTU, 502, "", s.Sniffer_Modbus_ClientChannel),
            ["Serial/Modbus_ASCII"] = s => new ModbusPassiveDecoder(EthernetDecodeProtocol.Raw, SerialDecodeProtocol.Modbus_ASCII, 502, "", s.Sniffer_Modbus_ClientChannel)
        };

        internal static IPassiveCaptureDecoder Create(CommunicationSimulatorSettings settings)
        {
            // Any type other than the two sniffer types, or a pair with no entry, returns null, so
            // callers must handle having no decoder.
            string key = settings.Communication_Type == CommunicationType.Ethernet_Sniffer ? $"Ethernet/{settings.Ethernet_Decode_Protocol}" : settings.Communication_Type == CommunicationType.Serial_Sniffer ? $"Serial/{settings.Serial_Decode_Protocol}" : "";
            return factories.TryGetValue(key, out var create) ? create(settings) : null;
        }
    }
}
