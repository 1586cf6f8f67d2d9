namespace CommunicationSimulatorUpdater;

/// <summary>The state of one update (.updates/pending.json, then result.json in its work folder).</summary>
internal sealed class Journal
{
    /// <summary>"prepared", "applying", "awaiting-startup", "complete" or "rolled-back".</summary>
    public string Phase { get; set; } = null!;
    public string? Work { get; set; }
    public string Token { get; set; } = null!;
    public List<Change> Changes { get; set; } = [];
}
