namespace WebHttpClient;

/// <summary>One request/response (or diagnostic) the web sniffer proxy recorded; secrets are already masked.</summary>
public sealed class WebTrafficRecord
{
    public string RecordId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Time { get; set; } = DateTime.UtcNow;
    public string Method { get; set; } = "";
    public string Url { get; set; } = "";
    public int Status { get; set; }
    public long DurationMs { get; set; }
    public int Bytes { get; set; }
    public string Result { get; set; } = "";
    public string Error { get; set; }
    public string Tls { get; set; } = "";
    public string RequestHeaders { get; set; } = "";
    public string RequestBody { get; set; } = "";
    public string ResponseHeaders { get; set; } = "";
    public string ResponseBody { get; set; } = "";
}
