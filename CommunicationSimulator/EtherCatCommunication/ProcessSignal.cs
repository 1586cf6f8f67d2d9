/*
 * Describes one mapped EtherCAT process-data signal: its station, ESI identity, PDO object
 * location, bit position and direction, plus a colon-joined key built from those fields.
 */
namespace EtherCatCommunication {
#pragma warning disable CS1591
    public sealed record ProcessSignal(
        string Name,
        int Session,
        ushort StationAddress,
        string Device,
        uint Vendor,
        uint Product,
        uint Revision,
        uint PdoIndex,
        uint ObjectIndex,
        uint SubIndex,
        string Direction,
        string DataType,
        int BitLength,
        ulong LogicalBit,
        string EsiFile,
        string EsiSha256,
        string Evidence,
        long MappingVersion = 0) {
        /// <summary>
        /// Defaults to Name unless set by an initializer.
        /// </summary>
        public string ShortName { get; init; } = Name;

        public int? SlavePosition { get; init; }

        /// <summary>
        /// Joins twelve fields with colons; Session 1 at station 1001 starts the key with
        /// "1:1001:", and changing MappingVersion changes the key.
        /// </summary>
        internal string StableMappingId => Session + ":" + StationAddress + ":" + EsiSha256 + ":" + PdoIndex + ":" +
            ObjectIndex + ":" + SubIndex + ":" + LogicalBit + ":" + BitLength + ":" + Direction + ":" + DataType + ":" + Name + ":" + MappingVersion;

        /// <summary>
        /// Same string as StableMappingId, exposed publicly.
        /// </summary>
        public string MappingId => Session + ":" + StationAddress + ":" + EsiSha256 + ":" + PdoIndex + ":" +
            ObjectIndex + ":" + SubIndex + ":" + LogicalBit + ":" + BitLength + ":" + Direction + ":" + DataType + ":" + Name + ":" + MappingVersion;
    }
#pragma warning restore CS1591
}
