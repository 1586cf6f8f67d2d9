namespace WebHttpClient;

/// <summary>One name/value row of the Web Client tables (parameters, headers, form fields, variables).</summary>
public sealed class WebPair
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool File { get; set; }
}
