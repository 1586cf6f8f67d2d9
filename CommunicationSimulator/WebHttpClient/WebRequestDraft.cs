using System.Collections.Generic;

namespace WebHttpClient;

/// <summary>A Web Client request as entered; saved as *.webrequest.json.</summary>
public sealed class WebRequestDraft
{
    public string Url { get; set; } = "";
    public string Method { get; set; } = "GET";
    public List<WebPair> Parameters { get; set; } = [];
    public List<WebPair> Headers { get; set; } = [];
    public List<WebPair> Fields { get; set; } = [];
    public List<WebPair> Variables { get; set; } = [];
    public string Auth { get; set; } = "None";
    public string AuthName { get; set; } = "";
    public string AuthValue { get; set; } = "";
    public string BodyMode { get; set; } = "None";
    public string Body { get; set; } = "";
    public string ContentType { get; set; } = "application/json";
    public int TimeoutSeconds { get; set; } = 100;
    public bool FollowRedirects { get; set; } = true;
    public bool UseCookies { get; set; } = true;
    public string Proxy { get; set; } = "";
    public string Certificate { get; set; } = "";
    public string CertificatePassword { get; set; } = "";
}
