/*
 * Records hold device identity numbers, a name, source and hash strings, and arrays of process
 * data objects with their entries.
 */
using System.Numerics;

namespace EtherCatCommunication;

public sealed record EsiPdo(
    uint Index,
    int SyncManager,
    string Direction,
    bool Fixed,
    bool Mandatory,
    string Name,
    EsiEntry[] Entries)
{
    public string Source { get; init; }
    public string Sha256 { get; init; }
}

public sealed record EsiDevice(
    uint Vendor,
    uint Product,
    uint Revision,
    string Name,
    string Source,
    string Sha256,
    EsiPdo[] Pdos)
{
    public string TypeName { get; init; } = "";
    public int SafeOpTimeoutMilliseconds { get; init; } = 500;

    /// <summary>
    /// Starts as an empty array, and only code in this assembly can replace it after construction.
    /// </summary>
    public EsiPdo[] ModularPdos { get; internal set; } = [];
}
