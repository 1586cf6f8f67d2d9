/*
 * Runs a local HTTP/1.1 proxy on the loopback address. It decrypts, forwards and records traffic
 * only for an exact list of hostnames; CONNECT requests to other hosts are relayed as opaque byte
 * tunnels. Accept hands each client socket to Handle. Handle parses requests with ReadRequest and
 * Line, replays them upstream through one shared HttpClient, and buffers each response with
 * BoundedRead before writing it back. In-scope exchanges become WebTrafficRecord events, with
 * secrets and query strings masked by MaskHeaders and SafeUrl and bodies rendered by BodyPreview.
 * Start must run before Port or any connection handling is used, and StopAsync or Dispose shut the
 * listener and all live clients.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace WebHttpClient;

/// <summary>Explicit, loopback-only TLS inspection proxy for declared web application traffic.</summary>
public sealed class WebSnifferProxy : IDisposable
{
    /// <summary>
    /// Header names whose values are replaced by "[masked]" in recorded headers, compared
    /// case-insensitively.
    /// </summary>
    private static readonly HashSet<string> SecretHeaders = new(StringComparer.OrdinalIgnoreCase) {
        "Authorization", "Proxy-Authorization", "Cookie", "Set-Cookie", "X-Api-Key", "Api-Key" };
    /// <summary>
    /// Cap of 4 MiB, enforced on request bodies in ReadRequest and on buffered response bodies in
    /// BoundedRead.
    /// </summary>
    private const int BodyLimit = 4 * 1024 * 1024;
    /// <summary>
    /// Produces a server certificate for a hostname; results are cached per host in leaves and
    /// disposed in Dispose.
    /// </summary>
    private readonly Func<string, X509Certificate2> createCertificate;
    private readonly Func<bool> trustValid;
    /// <summary>
    /// Lower-cased exact hostnames or IP addresses whose traffic is decrypted and recorded; other
    /// hosts are passed through.
    /// </summary>
    private readonly HashSet<string> scope;
    private readonly bool bodies;
    private readonly HttpClient http;
    private readonly IWebProxy? upstreamProxy;
    /// <summary>
    /// Live client sockets keyed by a connection id from next, so StopAsync and Dispose can close
    /// them all.
    /// </summary>
    private readonly ConcurrentDictionary<int, TcpClient> clients = new();
    private readonly ConcurrentDictionary<string, X509Certificate2> leaves = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Allows at most 32 concurrent connections; Accept refuses the 33rd without waiting.
    /// </summary>
    private readonly SemaphoreSlim capacity = new(32, 32);
    private readonly ConcurrentDictionary<int, Task> tasks = new();
    private readonly CancellationTokenSource stop = new();
    private TcpListener? listener; private Task? acceptTask; private int next;

    public event Action<WebTrafficRecord>? Recorded;
    /// <summary>
    /// Reads the bound port from the listener, so it is only valid after Start; with Start(0) this
    /// reports the port the OS chose.
    /// </summary>
    public int Port => ((IPEndPoint)listener!.LocalEndpoint).Port;
    public string UpstreamDescription => upstreamProxy is WebSnifferUpstream managed ? managed.Description
        : upstreamProxy is null ? "Direct upstream connections." : "Configured upstream proxy routing.";

    /// <summary>
    /// Validates the scope and builds the HttpClient used to replay inspected and out-of-scope
    /// plain HTTP requests.
    /// </summary>
    public WebSnifferProxy(IEnumerable<string> hosts, bool captureBodies,
        Func<string, X509Certificate2> certificateFactory, Func<bool>? validateTrust = null,
        HttpMessageHandler? upstream = null, IWebProxy? upstreamProxy = null)
    {
        // Hosts are trimmed and lower-cased, so " Example.COM " becomes "example.com".
        scope = new(hosts.Select(h => h.Trim().ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);
        // Rejects an empty list, blank entries, names Uri.CheckHostName cannot classify, and any
        // entry containing '*'.
        if (scope.Count == 0 || scope.Any(h => h.Length == 0 || Uri.CheckHostName(h) == UriHostNameType.Unknown || h.Contains('*')))
            throw new ArgumentException("Enter exact DNS hostnames or IP addresses, separated by commas. Wildcards are not supported.");
        bodies = captureBodies; createCertificate = certificateFactory;
        // Without a validator, trust is treated as always valid.
        trustValid = validateTrust ?? (() => true); this.upstreamProxy = upstreamProxy;
        // Redirects, cookies and decompression are all off, so the client sees upstream redirects,
        // Set-Cookie headers and encoded bodies as sent. Connection setup is capped at 15 seconds
        // and each request at 60 seconds.
        http = new(upstream ?? new SocketsHttpHandler { UseProxy = upstreamProxy is not null, Proxy = upstreamProxy, AllowAutoRedirect = false,
            UseCookies = false, AutomaticDecompression = DecompressionMethods.None, ConnectTimeout = TimeSpan.FromSeconds(15), MaxConnectionsPerServer = 16 })
        { Timeout = TimeSpan.FromSeconds(60) };
    }
    public void Start(int port) { listener = new(IPAddress.Loopback, port); listener.Start(64); acceptTask = Accept();
        if (upstreamProxy is WebSnifferUpstream managed) managed.SetListenerPort(Port); }
    private async Task Accept()
    {
        // Loops until stop is cancelled. Cancelling the token or stopping the listener ends the
        // pending AcceptTcpClientAsync with an exception that the first catch swallows.
        try { while (!stop.IsCancellationRequested) { var client = await listener!.AcceptTcpClientAsync(stop.Token);
                // Wait(0) takes a slot without blocking; when all 32 are taken, the socket is
                // closed at once and a LIMIT record is emitted.
                if (!capacity.Wait(0)) { client.Dispose(); Emit(new() { Method = "LIMIT", Result = "Connection omitted", Error = "32 active connections limit reached." }); continue; }
                int id = Interlocked.Increment(ref next); clients[id] = client;
                var task = Handle(client); tasks[id] = task;
                // Cleanup runs whether Handle succeeds or faults. It drops the bookkeeping
                // entries, closes the socket and returns the slot to capacity.
                task.ContinueWith(_ => { clients.TryRemove(id, out var _); tasks.TryRemove(id, out var _); client.Dispose(); capacity.Release(); }, TaskScheduler.Default);
            }
        } catch (Exception ex) when (stop.IsCancellationRequested && (ex is OperationCanceledException or SocketException or ObjectDisposedException)) { }
        catch (Exception ex) { Emit(new() { Method = "LISTENER", Result = "Error", Error = ex.Message }); }
    }
    /// <summary>
    /// Subscriber exceptions are swallowed so a failing event handler cannot break connection
    /// handling.
    /// </summary>
    private void Emit(WebTrafficRecord record) { try { Recorded?.Invoke(record); } catch { } }
    /// <summary>
    /// Serves one client connection. The first request is either CONNECT or an absolute http URL.
    /// An in-scope CONNECT switches stream to a TLS server stream, and requests are then handled in
    /// a keep-alive loop until close, EOF, error or cancellation.
    /// </summary>
    private async Task Handle(TcpClient client)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        // The two-minute limit covers the whole connection, including every keep-alive request on
        // it, not each request separately.
        cts.CancelAfter(TimeSpan.FromMinutes(2)); var token = cts.Token;
        Stream stream = client.GetStream(); string? host = null; int port = 0; bool tls = false;
        var watch = Stopwatch.StartNew();
        try {
            var first = await ReadRequest(stream, token); if (first is null) return;
            if (first.Method == "CONNECT")
            {
                if (!Uri.TryCreate("https://" + first.Target, UriKind.Absolute, out var authority) || authority.AbsolutePath != "/"
                    || authority.Query.Length != 0 || authority.UserInfo.Length != 0)
                    throw new IOException("Invalid CONNECT authority.");
                // IdnHost gives the ASCII form of the host, which is what the scope set is matched
                // against.
                host = authority.IdnHost;
                port = authority.Port;
                if (first.Body.Length != 0) throw new IOException("CONNECT cannot contain a body.");
                // Out-of-scope hosts get a raw relay; Tunnel emits no record, so they leave no
                // trace in the capture.
                if (!scope.Contains(host)) { await Tunnel(stream, host, port, token); return; }
                if (!trustValid()) throw new AuthenticationException("Debugging certificate trust is missing or expired. Stop capture and finish troubleshooting.");
                await Write(stream, "HTTP/1.1 200 Connection Established\r\n\r\n", token);
                var ssl = new SslStream(stream, false); stream = ssl;
                X509Certificate2 leaf;
                // The lock makes concurrent CONNECTs to the same new host call the certificate
                // factory once and share its result.
                lock (leaves) if (!leaves.TryGetValue(host, out leaf!)) { leaf = createCertificate(host); leaves[host] = leaf; }
                // Only HTTP/1.1 is offered through ALPN, matching the HTTP/1.1-only parser used on
                // the decrypted stream.
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = leaf,
                    EnabledSslProtocols = SslProtocols.Tls13 | SslProtocols.Tls12,
                    ApplicationProtocols = [SslApplicationProtocol.Http11] }, token);
                tls = true; first = await ReadRequest(stream, token);
            }
            // Each pass handles one request and then reads the next on the same stream; a null
            // from ReadRequest means the client closed cleanly.
            while (first is not null && !token.IsCancellationRequested) {
                watch.Restart(); Uri target;
                // Inside a tunnel the target must be origin-form like "/a?b". It is appended to
                // the CONNECT scheme, host and port to form the absolute URI.
                if (tls) { if (!first.Target.StartsWith('/') || first.Target.StartsWith("//")) throw new IOException("Expected an origin-form request inside CONNECT."); target = new UriBuilder("https", host!, port) { Path = "/" }.Uri;
                    target = new(target.GetLeftPart(UriPartial.Authority) + first.Target);
                    // The Host header must match the CONNECT authority as Uri formats it, which
                    // omits :443. On port 443 the bare host also passes; for CONNECT
                    // example.com:8443, only "example.com:8443" is accepted.
                    if (first.Headers.TryGetValue("Host", out var authority) && !string.Equals(authority, target.Authority, StringComparison.OrdinalIgnoreCase)
                        && (port != 443 || !string.Equals(authority, host, StringComparison.OrdinalIgnoreCase)))
                        throw new IOException("Host does not match CONNECT destination.");
                }
                else if (!Uri.TryCreate(first.Target, UriKind.Absolute, out target!) || target.Scheme != "http" || target.UserInfo.Length != 0)
                    throw new IOException("An HTTP forward-proxy URL or HTTPS CONNECT is required.");
                // Stops a request to this proxy's own loopback port from looping back into it.
                if (IsSelf(target.Host, target.Port)) throw new IOException("Proxy recursion is blocked.");
                // Plain HTTP requests to hosts outside scope are still forwarded, but inspect is
                // false, so no record is emitted and no headers or bodies are captured.
                bool inspect = scope.Contains(target.IdnHost!);
                // Trust is checked again on every decrypted request, so removing trust ends
                // inspection on an already open TLS connection.
                if (inspect && !trustValid() && tls) throw new AuthenticationException("Debugging trust was removed or expired. Stop capture.");
                var record = new WebTrafficRecord { Method = first.Method, Url = SafeUrl(target), RequestHeaders = inspect ? MaskHeaders(first.Headers) : "Encrypted/passthrough host outside capture scope.",
                    RequestBody = inspect && bodies ? BodyPreview(first.Body, first.Headers) : "Body capture disabled.",
                    Tls = tls ? $"Client: {((SslStream)stream).SslProtocol} / HTTP/1.1. Upstream certificate validation enabled." : "HTTP (unencrypted)." };
                try {
                    // A request carrying any Upgrade header fails here and is answered with 502
                    // before anything is sent upstream.
                    if (first.Headers.ContainsKey("Upgrade")) throw new IOException("Protocol upgrades/WebSockets are not supported by this first version.");
                    using var request = new HttpRequestMessage(new HttpMethod(first.Method), target) { Version = HttpVersion.Version11,
                        VersionPolicy = HttpVersionPolicy.RequestVersionExact };
                    // Content is attached when a body or a framing header is present, so an empty
                    // POST with Content-Length: 0 still carries content.
                    if (first.Body.Length != 0 || first.Headers.ContainsKey("Content-Length") || first.Headers.ContainsKey("Transfer-Encoding")) request.Content = new ByteArrayContent(first.Body);
                    var hop = HopHeaders(first.Headers);
                    // Hop-by-hop headers, Host and Expect are not copied; HttpClient derives Host
                    // from the URI, and Expect was already answered by ReadRequest. Headers that
                    // request.Headers refuses, such as Content-Type, go onto the content, which is
                    // created empty if needed.
                    foreach (var h in first.Headers) if (!hop.Contains(h.Key) && !h.Key.Equals("Host", StringComparison.OrdinalIgnoreCase)
                        && !h.Key.Equals("Expect", StringComparison.OrdinalIgnoreCase)
                        && !request.Headers.TryAddWithoutValidation(h.Key, h.Value))
                        (request.Content ??= new ByteArrayContent([])).Headers.TryAddWithoutValidation(h.Key, h.Value);
                    // ResponseHeadersRead returns once the headers arrive; the body is then read
                    // in full by BoundedRead.
                    using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                    using var responseStream = await response.Content.ReadAsStreamAsync(token);
                    // HEAD, 204 and 304 responses are treated as bodiless; every other body is
                    // fully buffered up to 4 MiB before anything is written to the client.
                    var payload = first.Method == "HEAD" || response.StatusCode == HttpStatusCode.NoContent ||
                        response.StatusCode == HttpStatusCode.NotModified ? [] : await BoundedRead(responseStream, BodyLimit, token);
                    var outputHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var pair in response.Headers) outputHeaders[pair.Key] = string.Join(", ", pair.Value);
                    foreach (var pair in response.Content.Headers) outputHeaders[pair.Key] = string.Join(", ", pair.Value);
                    var responseHop = HopHeaders(outputHeaders);
                    var headers = new StringBuilder($"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}\r\n");
                    // Upstream Content-Length and hop-by-hop headers are dropped, because the
                    // proxy writes its own framing for the buffered payload.
                    foreach (var pair in response.Headers.Concat(response.Content.Headers))
                        if (!responseHop.Contains(pair.Key) && !pair.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                            foreach (var value in pair.Value) headers.Append(pair.Key).Append(": ").Append(value).Append("\r\n");
                    // For HEAD and 304, the advertised length is the upstream Content-Length or 0;
                    // otherwise it is the buffered byte count.
                    var outputLength = first.Method == "HEAD" || response.StatusCode == HttpStatusCode.NotModified
                        ? response.Content.Headers.ContentLength ?? 0 : payload.Length;
                    if (response.StatusCode != HttpStatusCode.NoContent) headers.Append("Content-Length: ").Append(outputLength).Append("\r\n");
                    // Keep-alive is always advertised; the loop ends only when the client asks for
                    // close or an error occurs.
                    headers.Append("Connection: keep-alive\r\n\r\n");
                    await Write(stream, headers.ToString(), token);
                    if (payload.Length != 0) await stream.WriteAsync(payload, token);
                    record.Status = (int)response.StatusCode; record.Bytes = payload.Length;
                    record.Result = inspect ? "Inspected" : "Outside scope"; record.ResponseHeaders = inspect ? MaskHeaders(outputHeaders) : "Outside capture scope.";
                    record.ResponseBody = inspect && bodies ? BodyPreview(payload, outputHeaders) : "Body capture disabled.";
                } catch (Exception ex) when (!stop.IsCancellationRequested) {
                    // Any forwarding failure gets a 502 with Connection: close and ends the
                    // connection. The record is emitted only for in-scope hosts.
                    record.Status = 502; record.Result = "Error"; record.Error = SafeError(ex);
                    record.Tls += " No upstream success is claimed.";
                    await Write(stream, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", token);
                    record.DurationMs = watch.ElapsedMilliseconds; if (inspect) Emit(record); return;
                }
                record.DurationMs = watch.ElapsedMilliseconds; if (inspect) Emit(record);
                // A Connection header containing a "close" token, such as "keep-alive, close",
                // ends the loop after the response.
                if (first.Headers.TryGetValue("Connection", out var connection) && connection.Split(',').Any(v => v.Trim().Equals("close", StringComparison.OrdinalIgnoreCase))) return;
                first = await ReadRequest(stream, token);
            }
        } catch (Exception) when (stop.IsCancellationRequested) { }
        catch (Exception ex) when (!stop.IsCancellationRequested) { Emit(new() { Method = tls ? "HTTPS" : "CONNECT", Url = host is null ? "Local client" : $"https://{host}:{port}",
            Result = "Error", DurationMs = watch.ElapsedMilliseconds, Error = SafeError(ex), Tls = "Connection/handshake failed; no successful upstream response." });
            // The 502 is written only while the connection is still plain, and a failure to write
            // it is ignored.
            if (!tls) try { await Write(stream, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", token); } catch { }
        } finally { if (stream is SslStream) stream.Dispose(); }
    }
    /// <summary>
    /// True when the destination is this proxy's port on "localhost" or any loopback IP literal.
    /// </summary>
    private bool IsSelf(string host, int port) => port == Port && (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip)));
    /// <summary>
    /// Relays bytes between the client and host:port without inspecting them. When the upstream
    /// proxy maps the target to a different URI, the connection goes through that proxy with its
    /// own CONNECT, optionally over TLS.
    /// </summary>
    private async Task Tunnel(Stream client, string host, int port, CancellationToken token)
    {
        if (IsSelf(host, port)) throw new IOException("Proxy recursion is blocked.");
        var target = new UriBuilder("https", host, port).Uri;
        var route = upstreamProxy?.GetProxy(target);
        // A route equal to the target is treated as a direct connection.
        bool chained = route is not null && route != target;
        if (chained && IsSelf(route!.Host, route.Port)) throw new IOException("Proxy recursion is blocked.");
        using var destination = new TcpClient();
        await destination.ConnectAsync(chained ? route!.Host : host, chained ? route!.Port : port, token);
        Stream remote = destination.GetStream();
        if (chained)
        {
            if (route!.Scheme == "https") { var encrypted = new SslStream(remote, false); remote = encrypted; await encrypted.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = route.IdnHost, EnabledSslProtocols = SslProtocols.Tls13 | SslProtocols.Tls12 }, token); }
            // Uri.Authority omits the default port, so for port 443 ":443" is appended:
            // "example.com" becomes "example.com:443".
            var authority = target.Authority + (port == 443 ? ":443" : "");
            await Write(remote, $"CONNECT {authority} HTTP/1.1\r\nHost: {authority}\r\n\r\n", token);
            // The reply is read one byte at a time up to the blank line, so no tunneled TLS bytes
            // are consumed. Headers are capped at 32 KiB.
            using var header = new MemoryStream(); var one = new byte[1];
            while (header.Length < 32768) { if (await remote.ReadAsync(one, token) == 0) throw new IOException("Existing upstream proxy closed CONNECT.");
                header.WriteByte(one[0]);
                if (header.Length >= 4 && Encoding.ASCII.GetString(header.GetBuffer(), (int)header.Length - 4, 4) == "\r\n\r\n") break; }
            // The status line "HTTP/1.1 200 Connection established" splits into "HTTP/1.1" and
            // "200"; only statuses 200 to 299 open the tunnel.
            var lines = Encoding.ASCII.GetString(header.ToArray()).Split('\r')[0].Split(' ');
            if (header.Length >= 32768 || lines.Length < 2 || !lines[0].StartsWith("HTTP/1.", StringComparison.Ordinal) || !int.TryParse(lines[1], out int status) || status is < 200 or >= 300)
                throw new IOException("Existing upstream proxy rejected CONNECT" + (lines.Length > 1 && lines[1] == "407" ? ": proxy authentication is required for passthrough tunnels." : ".") + " No direct fallback was used.");
        }
        await Write(client, "HTTP/1.1 200 Connection Established\r\n\r\n", token);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Copies run in both directions. When either side finishes, the other is cancelled and the
        // destination is closed so both copies end. Their cancellation and IO errors are then
        // ignored.
        Task outgoing = client.CopyToAsync(remote, linked.Token), incoming = remote.CopyToAsync(client, linked.Token);
        await Task.WhenAny(outgoing, incoming);
        linked.Cancel();
        destination.Close();
        try { await Task.WhenAll(outgoing, incoming); }
        catch (OperationCanceledException) { }
        catch (IOException) { }
    }
    /// <summary>
    /// HttpClient failures are reported with the innermost exception message, which usually names
    /// the actual socket or TLS cause.
    /// </summary>
    private static string SafeError(Exception ex) => ex is HttpRequestException
        ? "Upstream HTTP/TLS connection failed: " + ex.GetBaseException().Message : ex.Message;
    public static string SafeUrl(Uri uri) => uri.GetLeftPart(UriPartial.Path) + (uri.Query.Length > 0 ? "?[query masked]" : "");
    /// <summary>
    /// Secret headers show "[masked]". Absolute Referer and Location values pass through SafeUrl so
    /// their queries are hidden too.
    /// </summary>
    public static string MaskHeaders(IDictionary<string,string> headers) => string.Join(Environment.NewLine, headers.Select(h =>
        h.Key + ": " + (SecretHeaders.Contains(h.Key) ? "[masked]"
        : (h.Key.Equals("Referer", StringComparison.OrdinalIgnoreCase) || h.Key.Equals("Location", StringComparison.OrdinalIgnoreCase))
          && Uri.TryCreate(h.Value, UriKind.Absolute, out var url) ? SafeUrl(url) : h.Value)));
    /// <summary>
    /// Builds readable text for a captured body without changing the forwarded bytes. It undoes
    /// Content-Encoding, decodes with the declared charset, and falls back to a hex dump for binary
    /// data.
    /// </summary>
    private static string BodyPreview(byte[] bytes, IDictionary<string, string> headers)
    {
        if (bytes.Length == 0) return "";
        var layers = new List<Stream>();
        try {
            Stream source = new MemoryStream(bytes, false); layers.Add(source);
            if (headers.TryGetValue("Content-Encoding", out var encodings))
            {
                // Encodings are listed in the order applied, so they are undone in reverse: "gzip,
                // br" is decoded with Brotli first, then gzip.
                var chain = encodings.Split(',').Select(v => v.Trim().ToLowerInvariant()).Where(v => v != "identity").ToArray();
                if (chain.Length > 4) return "[Body preview unavailable: too many content encodings. Forwarded bytes unchanged.]";
                foreach (var encoding in Enumerable.Reverse(chain)) {
                    // Each decompressor leaves its inner stream open, so every layer is tracked
                    // and disposed explicitly in finally.
                    source = encoding switch { "br" => new System.IO.Compression.BrotliStream(source, System.IO.Compression.CompressionMode.Decompress, true),
                        "gzip" => new System.IO.Compression.GZipStream(source, System.IO.Compression.CompressionMode.Decompress, true),
                        "deflate" => new System.IO.Compression.ZLibStream(source, System.IO.Compression.CompressionMode.Decompress, true),
                        _ => null! }; if (source is null) return $"[Body preview unavailable: unsupported Content-Encoding {encoding}. Forwarded bytes unchanged.]"; layers.Add(source);
                }
            }
            // One byte beyond 64 KiB is read so that offset > 65536 shows the decoded body was
            // longer than the preview.
            var buffer = new byte[65537]; int offset = 0, read;
            while (offset < buffer.Length && (read = source.Read(buffer, offset, buffer.Length - offset)) > 0) offset += read;
            int count = Math.Min(offset, 65536);
            var encodingName = Encoding.UTF8;
            // A charset from Content-Type overrides the UTF-8 default. An unknown name throws
            // ArgumentException, which is turned into the decoding-failed message.
            if (headers.TryGetValue("Content-Type", out var type) && MediaTypeHeaderValue.TryParse(type, out var mediaType)
                && !string.IsNullOrEmpty(mediaType.CharSet)) encodingName = Encoding.GetEncoding(mediaType.CharSet.Trim('"'));
            var text = encodingName.GetString(buffer, 0, count);
            // Text counts as binary if it has control characters other than CR, LF and tab, or
            // more replacement characters than max(2, length/100). For example, 1,000 characters
            // tolerate 10. A binary body is shown as hex of at most its first 4,096 bytes.
            return text.Any(c => c is '\0' or < ' ' and not '\r' and not '\n' and not '\t') || text.Count(c => c == '\uFFFD') > Math.Max(2, text.Length / 100)
                ? $"[Binary body: hexadecimal preview of first {Math.Min(count, 4096)} decoded bytes]\n{Convert.ToHexString(buffer.AsSpan(0, Math.Min(count, 4096)))}{(offset > 4096 ? "\n[Binary preview truncated at 4 KiB]" : "")}"
                : text + (offset > 65536 ? "\n[Preview truncated at 64 KiB]" : "");
        } catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException or NotSupportedException) {
            return "[Body preview decoding failed. Check Content-Encoding and charset in the headers. Forwarded bytes unchanged.]";
        } finally { for (int i = layers.Count - 1; i >= 0; i--) layers[i].Dispose(); }
    }
    /// <summary>
    /// Returns the standard hop-by-hop names plus every token listed in Connection; "Connection:
    /// close, X-Trace" adds "close" and "X-Trace".
    /// </summary>
    private static HashSet<string> HopHeaders(IDictionary<string,string> headers)
    {
        var result = new HashSet<string>(["Connection","Proxy-Connection","Keep-Alive","TE","Trailer","Transfer-Encoding","Upgrade","Proxy-Authorization","Proxy-Authenticate"], StringComparer.OrdinalIgnoreCase);
        if (headers.TryGetValue("Connection", out var value)) foreach (var one in value.Split(',')) result.Add(one.Trim());
        return result;
    }
    /// <summary>
    /// Reads one CRLF-terminated line byte by byte, so no bytes after it are consumed. It returns
    /// null on EOF before any byte, throws on EOF mid-line or a bare LF, and strips the CRLF.
    /// </summary>
    private static async Task<string?> Line(Stream stream, CancellationToken token, int max = 8192)
    {
        var buffer = new List<byte>(); var one = new byte[1];
        while (buffer.Count <= max) { if (await stream.ReadAsync(one, token) == 0) { if (buffer.Count == 0) return null; throw new IOException("Unexpected end of HTTP headers."); } buffer.Add(one[0]); if (one[0] == '\n') { if (buffer.Count < 2 || buffer[^2] != '\r') throw new IOException("HTTP lines require CRLF."); return Encoding.ASCII.GetString(buffer.Take(buffer.Count - 2).ToArray()); } }
        throw new IOException("HTTP line exceeds 8 KiB.");
    }
    private sealed class Incoming { public string Method = ""; public string Target = ""; public Dictionary<string,string> Headers = new(StringComparer.OrdinalIgnoreCase); public byte[] Body = []; }
    /// <summary>
    /// Parses one HTTP/1.1 request: request line, headers, then a body framed by Content-Length or
    /// chunked encoding. It returns null when the client closed before sending anything.
    /// </summary>
    private static async Task<Incoming?> ReadRequest(Stream stream, CancellationToken token)
    {
        var line = await Line(stream, token); if (line is null) return null;
        // The request line must be exactly three space-separated parts, with an all-letter method
        // and version HTTP/1.1.
        var parts = line.Split(' '); if (parts.Length != 3 || parts[2] != "HTTP/1.1" || parts[0].Length == 0 || parts[0].Any(c => !char.IsAsciiLetter(c))) throw new IOException("Only HTTP/1.1 requests are supported.");
        var request = new Incoming { Method = parts[0], Target = parts[1] }; int total = line.Length, fields = 0;
        while (true) { line = await Line(stream, token) ?? throw new IOException("Incomplete headers."); total += line.Length;
            // More than 100 header lines, or more than 32,768 characters counting the request
            // line, is rejected.
            if (line.Length == 0) break; if (fields++ >= 100 || total > 32768) throw new IOException("HTTP header limit exceeded.");
            int colon = line.IndexOf(':'); if (colon <= 0 || char.IsWhiteSpace(line[0])) throw new IOException("Malformed HTTP header.");
            // Header names may contain only RFC 9110 token characters.
            var name = line[..colon]; if (name.Any(c => !char.IsAsciiLetterOrDigit(c) && !"!#$%&'*+-.^_`|~".Contains(c))) throw new IOException("Invalid header name.");
            var value = line[(colon + 1)..].Trim(); if (value.Any(c => c < 32 && c != '\t' || c == 127)) throw new IOException("Invalid header value.");
            // Repeated framing or Host headers are rejected. Other repeats are merged, with Cookie
            // values joined by "; " and the rest by ", ".
            if (request.Headers.ContainsKey(name)) {
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) || name.Equals("Host", StringComparison.OrdinalIgnoreCase)) throw new IOException("Duplicate framing/Host header rejected.");
                request.Headers[name] += name.Equals("Cookie", StringComparison.OrdinalIgnoreCase) ? "; " + value : ", " + value;
            } else request.Headers[name] = value; }
        bool hasLength = request.Headers.TryGetValue("Content-Length", out var lengthText), chunked = request.Headers.TryGetValue("Transfer-Encoding", out var transfer);
        // A request carrying both Content-Length and Transfer-Encoding is rejected rather than
        // choosing one.
        if (hasLength && chunked) throw new IOException("Ambiguous HTTP framing rejected.");
        if (request.Headers.TryGetValue("Expect", out var expect)) {
            if (!expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsupported Expect header.");
            // The interim 100 Continue must be sent before reading the body, or a client waiting
            // for it would stall.
            await Write(stream, "HTTP/1.1 100 Continue\r\n\r\n", token); }
        if (hasLength) { if (!int.TryParse(lengthText, out int length) || length < 0 || length > BodyLimit) throw new IOException("Request body exceeds 4 MiB or has invalid length."); request.Body = new byte[length]; await stream.ReadExactlyAsync(request.Body, token); }
        else if (chunked) { if (!transfer!.Equals("chunked", StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsupported transfer coding."); using var body = new MemoryStream();
            while (true) { var size = await Line(stream, token) ?? throw new IOException("Missing chunk length."); if (!int.TryParse(size.Split(';')[0], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int length) || length < 0 || length > BodyLimit - body.Length) throw new IOException("Invalid/oversized HTTP chunk.");
                // The zero-size chunk must be followed directly by an empty line; any trailer line
                // is an error.
                if (length == 0) { if (await Line(stream, token) != "") throw new IOException("Request trailers are not supported."); break; }
                var chunk = new byte[length]; await stream.ReadExactlyAsync(chunk, token); await body.WriteAsync(chunk, token);
                if (await Line(stream, token) != "") throw new IOException("Invalid chunk terminator."); }
            request.Body = body.ToArray(); }
        return request;
    }
    /// <summary>
    /// Buffers the whole stream and throws once more than limit bytes would be held.
    /// </summary>
    private static async Task<byte[]> BoundedRead(Stream stream, int limit, CancellationToken token)
    {
        using var body = new MemoryStream(); var buffer = new byte[16384];
        int read;
        while ((read = await stream.ReadAsync(buffer, token)) != 0) {
            if (read > limit - body.Length) throw new IOException("Response exceeds 4 MiB forwarding limit. Use a different diagnostic tool for large downloads.");
            await body.WriteAsync(buffer.AsMemory(0, read), token);
        }
        return body.ToArray();
    }
    /// <summary>
    /// Start lines and headers are written as ASCII bytes.
    /// </summary>
    private static Task Write(Stream stream, string text, CancellationToken token) => stream.WriteAsync(Encoding.ASCII.GetBytes(text), token);
    /// <summary>
    /// Cancels all work, stops the listener and closes client sockets so pending reads fail, then
    /// waits for the accept loop and every handler to finish.
    /// </summary>
    public async Task StopAsync() { stop.Cancel(); listener?.Stop(); foreach (var c in clients.Values) c.Dispose(); if (acceptTask is not null) await acceptTask; await Task.WhenAll(tasks.Values.ToArray()); }
    /// <summary>
    /// Closes everything without waiting for handlers, then releases the HttpClient, a disposable
    /// upstream proxy and all cached certificates.
    /// </summary>
    public void Dispose() { listener?.Stop(); stop.Cancel(); foreach (var c in clients.Values) c.Dispose(); http.Dispose(); (upstreamProxy as IDisposable)?.Dispose(); foreach (var c in leaves.Values) c.Dispose(); }
}
