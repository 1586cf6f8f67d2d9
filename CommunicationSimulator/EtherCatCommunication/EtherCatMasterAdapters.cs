namespace EtherCatCommunication;

/// <summary>
/// Describes one Windows network adapter that EtherCAT master stacks can bind.
/// </summary>
public sealed record EtherCatMasterAdapter(
    string Identifier,
    string Description)
{
    /// <summary>
    /// Gets the Windows interface name shown by network tools, such as <c>Ethernet 2</c>.
    /// </summary>
    public string WindowsName { get; init; } = "";

    /// <summary>
    /// Gets the operator-facing label for the adapter selector.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(WindowsName)
            ? WindowsName + (string.IsNullOrWhiteSpace(Description) ? "" : " — " + Description)
            : string.IsNullOrWhiteSpace(Description)
                ? Identifier
                : Description;
}
