using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace WebHttpClient;

/// <summary>Builds, validates and sends Web Client requests; saves drafts and formats JSON/XML bodies.</summary>
public static class WebServiceClient
{
    const int ResponseLimit = 16 * 1024 * 1024;
    static readonly Regex SecretName = new("authorization|cookie|password|secret|token|api.?key", RegexOptions.IgnoreCase);

    public static string UserAgent => "CommunicationSimulator/" + typeof(WebServiceClient).Assembly.GetName().Version;

    public static string SettingsDirectory() => Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CommunicationSimulatorSuite", "WebClient")).FullName;

    public static WebRequestDraft CreateNewRequest(string url) => new() { Url = url, Headers = ApiHeaders() };

    #region Header presets
    public static List<WebPair> ApiHeaders() => [new() { Name = "Accept", Value = "*/*" }, new() { Name = "User-Agent", Value = UserAgent }];

    /// <summary>Browser-style headers of the installed Microsoft Edge; null when Edge is not installed.</summary>
    public static List<WebPair> EdgeHeaders()
    {
        var edge = new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }.Select(Environment.GetFolderPath)
            .Where(f => f.Length > 0).Select(f => Path.Combine(f, "Microsoft", "Edge", "Application", "msedge.exe")).FirstOrDefault(File.Exists);
        if (edge == null) return null;
        var version = FileVersionInfo.GetVersionInfo(edge).ProductVersion;
        var language = CultureInfo.CurrentUICulture.Name;
        return [new() { Name = "Accept", Value = "text/html,application/xhtml+xml,application/xml;q=0.9,image/avif,image/webp,*/*;q=0.8" },
            new() { Name = "User-Agent", Value = $"Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/{version.Split('.')[0]}.0.0.0 Safari/537.36 Edg/{version}" },
            new() { Name = "Accept-Language", Value = (language.Length > 0 ? language + "," : "") + "en;q=0.9" }];
    }
    #endregion

    /// <summary>The URL without user information, secret-looking query values (and the named one) masked.</summary>
    public static string RedactUrl(Uri uri, string maskedName)
    {
        var query = uri.Query.TrimStart('?').Split(['&'], StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=')[0] is var name
            && (SecretName.IsMatch(Uri.UnescapeDataString(name)) || name == maskedName) ? name + "=[masked]" : pair);
        return new UriBuilder(uri) { UserName = "", Password = "", Query = string.Join("&", query) }.Uri.ToString();
    }

    #region Build and send
    /// <summary>Builds the request (the first of each variable combination is returned); throws on invalid input.</summary>
    public static IDisposable BuildRequest(WebRequestDraft draft)
    {
        HttpRequestMessage request = null;
        foreach (var values in Combinations(draft)) { request?.Dispose(); request = Build(draft, values); }
        return request;
    }

    /// <summary>Variables: rows sharing a name give one request each ({{name}} is replaced in URL, headers, parameters and body).</summary>
    static List<Dictionary<string, string>> Combinations(WebRequestDraft draft)
    {
        List<Dictionary<string, string>> sets = [new()];
        foreach (var group in draft.Variables.Where(v => v.Enabled && !string.IsNullOrWhiteSpace(v.Name)).GroupBy(v => v.Name.Trim()))
            sets = sets.SelectMany(set => group.Select(v => new Dictionary<string, string>(set) { [group.Key] = v.Value ?? "" })).ToList();
        return sets;
    }

    static string Expand(string text, Dictionary<string, string> values) =>
        Regex.Replace(text ?? "", @"\{\{\s*([^{}]+?)\s*\}\}", m => values.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);

    static string Required(string value, string what) => string.IsNullOrWhiteSpace(value) ? throw new ArgumentException(what + " is required.") : value;

    static HttpRequestMessage Build(WebRequestDraft draft, Dictionary<string, string> values, Uri redirect = null, bool asGet = false)
    {
        string X(string text) => Expand(text, values);
        if (!Uri.TryCreate(X(draft.Url).Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.Host.Length == 0)
            throw new ArgumentException("Enter an absolute http:// or https:// URL.");
        if (draft.TimeoutSeconds is < 1 or > 600) throw new ArgumentException("Timeout must be 1 to 600 seconds.");
        if ((draft.Proxy ?? "").Trim().Length > 0 && (!Uri.TryCreate(draft.Proxy.Trim(), UriKind.Absolute, out var proxy) || proxy.Scheme is not ("http" or "https")))
            throw new ArgumentException("Enter the proxy as an absolute http:// URL.");
        if ((draft.Certificate ?? "").Trim().Length > 0 && !File.Exists(draft.Certificate.Trim())) throw new ArgumentException("Client certificate file not found.");
        var query = draft.Parameters.Where(p => p.Enabled && !string.IsNullOrWhiteSpace(p.Name)).Select(p => Uri.EscapeDataString(X(p.Name)) + "=" + Uri.EscapeDataString(X(p.Value ?? "")));
        if (draft.Auth == "API key in query string")
            query = query.Append(Uri.EscapeDataString(Required(draft.AuthName, "API key name")) + "=" + Uri.EscapeDataString(Required(draft.AuthValue, "API key value")));
        var target = new UriBuilder(uri) { Query = string.Join("&", new[] { uri.Query.TrimStart('?') }.Concat(query).Where(q => q.Length > 0)) }.Uri;
        var method = asGet ? HttpMethod.Get : new HttpMethod(Required(draft.Method, "Method").Trim().ToUpperInvariant());
        var request = new HttpRequestMessage(method, redirect ?? target);
        try
        {
            request.Content = asGet ? null : draft.BodyMode switch
            {
                "None" => null,
                "JSON" or "XML" or "Text" => new StringContent(X(draft.Body)) { Headers = { ContentType = MediaType(draft.ContentType, true) } },
                "Form" => new FormUrlEncodedContent(draft.Fields.Where(f => f.Enabled).Select(f => new KeyValuePair<string, string>(X(f.Name), X(f.Value)))),
                "Multipart" => Multipart(draft.Fields, X),
                "File" => new ByteArrayContent(File.ReadAllBytes(Required(draft.Body, "Body file"))) { Headers = { ContentType = MediaType(draft.ContentType, false) } },
                _ => throw new ArgumentException("Unknown body mode: " + draft.BodyMode)
            };
            if (request.Content != null && (method == HttpMethod.Get || method == HttpMethod.Head)) throw new ArgumentException(method + " requests cannot have a body.");
            foreach (var header in draft.Headers.Where(h => h.Enabled && !string.IsNullOrWhiteSpace(h.Name)))
            {
                string name = X(header.Name).Trim(), value = X(header.Value ?? "");
                if (value.IndexOfAny(['\r', '\n']) >= 0 || !request.Headers.TryAddWithoutValidation(name, value) && request.Content?.Headers.TryAddWithoutValidation(name, value) != true)
                    throw new ArgumentException($"Header '{name}' is invalid here.");
            }
            bool sameOrigin = redirect == null || Uri.Compare(redirect, target, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
            if (sameOrigin && draft.Auth == "Basic")
                request.Headers.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Required(draft.AuthName, "Username") + ":" + draft.AuthValue)));
            else if (sameOrigin && draft.Auth == "Bearer") request.Headers.Authorization = new("Bearer", Required(draft.AuthValue, "Bearer token").Trim());
            else if (sameOrigin && draft.Auth == "API key in header" && !request.Headers.TryAddWithoutValidation(Required(draft.AuthName, "API key name").Trim(), Required(draft.AuthValue, "API key value")))
                throw new ArgumentException("Invalid API key header name.");
            return request;
        }
        catch { request.Dispose(); throw; }
    }

    static MediaTypeHeaderValue MediaType(string value, bool text)
    {
        var type = MediaTypeHeaderValue.Parse(string.IsNullOrWhiteSpace(value) ? "application/octet-stream" : value.Trim());
        if (text) type.CharSet ??= "utf-8";
        return type;
    }

    static HttpContent Multipart(List<WebPair> fields, Func<string, string> x)
    {
        var content = new MultipartFormDataContent();
        foreach (var f in fields.Where(f => f.Enabled))
            if (f.File) content.Add(new ByteArrayContent(File.ReadAllBytes(x(f.Value))), x(f.Name), Path.GetFileName(x(f.Value)));
            else content.Add(new StringContent(x(f.Value)), x(f.Name));
        return content;
    }

    /// <summary>Sends the request (once per variable combination) and returns the last response.</summary>
    public static async Task<WebResponseResult> SendAsync(WebRequestDraft draft, CookieContainer cookies, CancellationToken token)
    {
        var sets = Combinations(draft);
        WebResponseResult result = null;
        for (int i = 0; i < sets.Count; i++)
        {
            result = await SendOneAsync(draft, sets[i], cookies, token);
            if (sets.Count > 1) result.RequestDetails = $"Request {i + 1} of {sets.Count}\r\n" + result.RequestDetails;
        }
        return result;
    }

    static async Task<WebResponseResult> SendOneAsync(WebRequestDraft draft, Dictionary<string, string> values, CookieContainer cookies, CancellationToken token)
    {
        using var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = draft.UseCookies, CookieContainer = cookies,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate, UseDefaultCredentials = draft.Auth == "Windows" };
        if (draft.Proxy.Trim().Length > 0) { handler.UseProxy = true; handler.Proxy = new WebProxy(draft.Proxy.Trim()); }
        if (draft.Certificate.Trim().Length > 0)
        {
            handler.ClientCertificateOptions = ClientCertificateOption.Manual;
            handler.ClientCertificates.Add(new X509Certificate2(draft.Certificate.Trim(), draft.CertificatePassword));
        }
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(draft.TimeoutSeconds), MaxResponseContentBufferSize = ResponseLimit };
        var watch = Stopwatch.StartNew();
        var request = Build(draft, values);
        HttpResponseMessage response = null;
        int redirects = 0;
        try
        {
            while (true)
            {
                var details = Describe(request);
                response = await client.SendAsync(request, token);
                int code = (int)response.StatusCode;
                if (!draft.FollowRedirects || code is not (301 or 302 or 303 or 307 or 308) || response.Headers.Location == null)
                {
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    var type = response.Content.Headers.ContentType;
                    Encoding encoding;
                    try { encoding = string.IsNullOrEmpty(type?.CharSet) ? Encoding.UTF8 : Encoding.GetEncoding(type.CharSet.Trim('"')); }
                    catch (ArgumentException) { encoding = Encoding.UTF8; }
                    var jar = draft.UseCookies ? cookies.GetCookies(request.RequestUri).Cast<Cookie>().Select(c => $"{c.Name}={c.Value}; Domain={c.Domain}; Path={c.Path}").ToList() : [];
                    return new()
                    {
                        Status = code, Reason = response.ReasonPhrase ?? "", ElapsedMilliseconds = watch.ElapsedMilliseconds, Bytes = bytes, Redirects = redirects,
                        FinalUrl = request.RequestUri.ToString(), Headers = HeaderText(response.Headers.Concat(response.Content.Headers), false),
                        Cookies = draft.UseCookies ? (jar.Count > 0 ? string.Join("\r\n", jar) : "No session cookies for this URL.") : "Session cookies are turned off.",
                        RequestDetails = details, Body = encoding.GetString(bytes), ContentType = type?.MediaType ?? ""
                    };
                }
                if (++redirects > 10) throw new HttpRequestException("Stopped after 10 redirects.");
                var next = new Uri(request.RequestUri, response.Headers.Location);
                bool asGet = code == 303 ? request.Method != HttpMethod.Head : code is 301 or 302 && request.Method == HttpMethod.Post;
                response.Dispose(); response = null; request.Dispose();
                request = Build(draft, values, next, asGet);
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException($"No complete response within {draft.TimeoutSeconds} seconds.");
        }
        finally { response?.Dispose(); request.Dispose(); }
    }

    static string Describe(HttpRequestMessage request) => request.Method + " " + RedactUrl(request.RequestUri, null) + "\r\n"
        + HeaderText(request.Content == null ? request.Headers : request.Headers.Concat(request.Content.Headers), true);

    static string HeaderText(IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers, bool mask) =>
        string.Join("\r\n", headers.Select(h => h.Key + ": " + (mask && SecretName.IsMatch(h.Key) ? "[masked]" : string.Join(", ", h.Value))));
    #endregion

    #region Drafts and body text
    /// <summary>The draft as *.webrequest.json text without authentication secrets.</summary>
    public static string SaveDraft(WebRequestDraft draft)
    {
        var copy = JsonSerializer.Deserialize<WebRequestDraft>(JsonSerializer.Serialize(draft));
        copy.AuthValue = ""; copy.CertificatePassword = "";
        return JsonSerializer.Serialize(copy, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Indented JSON or XML (chosen by content type, else by the first character).</summary>
    public static string Pretty(string text, string contentType) => Reformat(text, contentType, true);

    static string Reformat(string text, string contentType, bool indent)
    {
        text = (text ?? "").TrimStart('\uFEFF');
        var start = text.TrimStart();
        contentType ??= "";
        if (contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0 || start.StartsWith("{") || start.StartsWith("["))
        {
            using var document = JsonDocument.Parse(text);
            using var output = new MemoryStream();
            using (var writer = new Utf8JsonWriter(output, new() { Indented = indent, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                document.WriteTo(writer);
            return Encoding.UTF8.GetString(output.ToArray());
        }
        if (contentType.IndexOf("xml", StringComparison.OrdinalIgnoreCase) >= 0 || start.StartsWith("<"))
        {
            using var reader = XmlReader.Create(new StringReader(text), new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            var document = XDocument.Load(reader);
            return (document.Declaration == null ? "" : document.Declaration + (indent ? Environment.NewLine : ""))
                + document.ToString(indent ? SaveOptions.None : SaveOptions.DisableFormatting);
        }
        throw new ArgumentException("The content is neither JSON nor XML.");
    }

    /// <summary>The Format, Minify and Copy tools of the request body.</summary>
    public static (ToolStripItem format, ToolStripItem minify, ToolStripItem copy) CreateBodyTools(Func<string> read, Action<string> write, Action<string> report)
    {
        ToolStripItem Tool(string text, Action click)
        {
            var item = new ToolStripButton(text, WebClientIcons.Load(text.ToLowerInvariant())) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
            item.Click += (_, _) => { try { click(); } catch (Exception ex) when (ex is JsonException or XmlException or ArgumentException) { report("Invalid content: " + ex.Message); } };
            return item;
        }
        return (Tool("Format", () => { write(Pretty(read(), "")); report("Body formatted."); }),
            Tool("Minify", () => { write(Reformat(read(), "", false)); report("Body compacted."); }),
            Tool("Copy", () => { if (read().Length > 0) Clipboard.SetText(read()); report("Body copied."); }));
    }
    #endregion
}
