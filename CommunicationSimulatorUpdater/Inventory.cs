namespace CommunicationSimulatorUpdater;

/// <summary>The file list of an installed copy or a package (updater-inventory.json): relative path to SHA-256.</summary>
internal sealed class Inventory
{
    public int SchemaVersion { get; set; }
    public string Product { get; set; } = null!;
    public string Version { get; set; } = null!;
    public Dictionary<string, string>? Files { get; set; }
}
