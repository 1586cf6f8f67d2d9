namespace WebHttpClient;

/// <summary>What the Web Client shows of a completed request.</summary>
public sealed class WebResponseResult
{
    public int Status { get; set; }
    public string Reason { get; set; } = "";
    public long ElapsedMilliseconds { get; set; }
    public byte[] Bytes { get; set; } = [];
    public int Redirects { get; set; }
    public string FinalUrl { get; set; } = "";
    public string Headers { get; set; } = "";
    public string Cookies { get; set; } = "";
    public string RequestDetails { get; set; } = "";
    public string Body { get; set; } = "";
    public string ContentType { get; set; } = "";
}
