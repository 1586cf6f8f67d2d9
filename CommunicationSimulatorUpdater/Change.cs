namespace CommunicationSimulatorUpdater;

/// <summary>One file an update replaces, adds (no old hash) or removes (no new hash).</summary>
internal sealed class Change
{
    public string Path { get; set; } = null!;
    public string? OldHash { get; set; }
    public string? NewHash { get; set; }
}
