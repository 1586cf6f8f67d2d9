namespace CommunicationSimulatorUpdater;

/// <summary>The signed release description in the update feed (payload of the envelope).</summary>
internal sealed class Release
{
    public int SchemaVersion { get; set; }
    public string Product { get; set; } = null!;
    public string Platform { get; set; } = null!;
    public string Architecture { get; set; } = null!;
    public string InstallMode { get; set; } = null!;
    public string Version { get; set; } = null!;
    public string DownloadUrl { get; set; } = null!;
    public string Sha256 { get; set; } = null!;
    public long SizeBytes { get; set; }
}
