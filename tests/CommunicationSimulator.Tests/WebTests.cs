using System.Net;
using System.Net.Sockets;
using System.Text;
using WebHttpClient;

namespace CommunicationSimulator.Tests;

[CollectionDefinition("Web", DisableParallelization = true)] public class WebCollection { }

/// <summary>Runs alone: its servers and windows would otherwise take the thread pool from other classes' timing tests.</summary>
[Collection("Web")]
public class WebTests
{
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    /// <summary>A small HTTP server on 127.0.0.1: echoes method, query, X-Test, Cookie and body; GET sets a cookie.</summary>
    static (HttpListener Server, string Url, List<string> Seen) Serve()
    {
        var url = $"http://127.0.0.1:{FreePort()}/";
        var server = new HttpListener(); server.Prefixes.Add(url); server.Start();
        var seen = new List<string>();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var c = await server.GetContextAsync();
                var body = new StreamReader(c.Request.InputStream).ReadToEnd();
                lock (seen) seen.Add(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery);
                if (c.Request.HttpMethod == "GET") c.Response.AppendHeader("Set-Cookie", "session=abc; Path=/");
                c.Response.StatusCode = c.Request.HttpMethod == "POST" ? 201 : 200;
                c.Response.ContentType = "application/json";
                if (c.Request.Headers["X-Test"] is { } test) c.Response.AppendHeader("X-Echo", test);
                var json = Encoding.UTF8.GetBytes($"{{\"method\":\"{c.Request.HttpMethod}\",\"query\":\"{c.Request.Url.Query}\",\"cookie\":\"{c.Request.Headers["Cookie"]}\",\"body\":{(body.Length > 0 ? body : "null")}}}");
                c.Response.OutputStream.Write(json, 0, json.Length); c.Response.Close();
            }
        });
        return (server, url, seen);
    }

    /// <summary>Runs the test with a Web Client window. Mono's WinForms context posts to the thread that made the first
    /// control, which no test pumps, so the window's awaits here resume on the thread pool instead.</summary>
    static void WithWindow(Action<WebHttpClientDockableWindow> test)
    {
        var previous = SynchronizationContext.Current;
        using var window = new WebHttpClientDockableWindow();
        SynchronizationContext.SetSynchronizationContext(null);
        try { test(window); } finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    static WebRequestDraft Draft(string url, string method) => new()
    {
        Url = url + "items", Method = method, Parameters = [new() { Name = "q", Value = "a b" }],
        Headers = [new() { Name = "X-Test", Value = "hello" }], Auth = "Bearer", AuthValue = "s3cret",
        BodyMode = method == "POST" ? "JSON" : "None", Body = method == "POST" ? "{\"n\":1}" : ""
    };

    [Fact]
    public void WebClientSendsGetAndPostWithHeadersParametersJsonBodyAndCookies()
    {
        var (server, url, _) = Serve();
        try
        {
            WithWindow(window =>
            {
                window.ApplyDraft(Draft(url, "GET"));
                window.SendRequestAsync().GetAwaiter().GetResult();
                var get = window.LastResponse;
                Assert.Equal(200, get.Status);
                Assert.Contains("X-Echo: hello", get.Headers);
                Assert.Contains("\"query\":\"?q=a%20b\"", get.Body);
                Assert.Contains("session=abc", get.Cookies);
                Assert.StartsWith("200 OK", window.RequestStatus);

                window.ApplyDraft(Draft(url, "POST"));
                window.Size = new(900, 600); // method list, Send and Cancel beside the URL box; body editors fill their tabs
                var top = window.Controls.OfType<Panel>().Single(p => p.Dock == DockStyle.Top);
                var box = top.Controls.OfType<TextBox>().Single();
                Assert.All(top.Controls.Cast<Control>(), c => Assert.True(c == box || !c.Bounds.IntersectsWith(box.Bounds), c.Text));
                IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
                Assert.All(All(window).OfType<WebClientEditor>(), e => Assert.Equal(e.Parent.DisplayRectangle.Size, e.Size));
                var save = All(window).OfType<Button>().Single(b => b.Text == "Save response…"); // inside its bar, not wrapped below it
                Assert.True(save.Parent.ClientRectangle.Contains(save.Bounds) && save.Parent.Parent.ClientRectangle.Contains(save.Parent.Bounds));
                var toolbar = window.Controls.OfType<ToolStrip>().Single(); // owned items, which Mono draws
                Assert.All(toolbar.Items.Cast<ToolStripItem>(), i => Assert.Same(toolbar, i.Owner));
                window.SendRequestAsync().GetAwaiter().GetResult();
                var post = window.LastResponse;
                Assert.Equal(201, post.Status);
                Assert.Equal("application/json", post.ContentType);
                Assert.Contains("\"cookie\":\"session=abc\"", post.Body);
                Assert.Contains("\"body\":{\"n\":1}", post.Body);
                Assert.Contains("Authorization: [masked]", post.RequestDetails);
            });
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void InvalidUrlIsRefusedBeforeSending()
    {
        var (server, url, seen) = Serve();
        try
        {
            var draft = Draft(url, "GET"); draft.Url = "127.0.0.1/items";
            WithWindow(window =>
            {
                window.ApplyDraft(draft);
                window.SendRequestAsync().GetAwaiter().GetResult();
                Assert.Null(window.LastResponse);
                Assert.Contains("absolute http", window.RequestStatus);
            });
            var body = Draft(url, "GET"); body.BodyMode = "JSON";
            Assert.Throws<ArgumentException>(() => WebServiceClient.BuildRequest(body));
            Assert.Empty(seen);
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void SavedRequestReopensWithoutSecrets()
    {
        var draft = Draft("http://127.0.0.1:1/", "POST"); draft.CertificatePassword = "pfx-pass";
        var saved = WebServiceClient.SaveDraft(draft);
        Assert.DoesNotContain("s3cret", saved); Assert.DoesNotContain("pfx-pass", saved);
        WebRequestDraft reopened = null;
        WithWindow(window => { window.ApplyDraft(System.Text.Json.JsonSerializer.Deserialize<WebRequestDraft>(saved)); reopened = window.CaptureDraft(); });
        Assert.Equal(("http://127.0.0.1:1/items", "POST", "Bearer", "", "{\"n\":1}"), (reopened.Url, reopened.Method, reopened.Auth, reopened.AuthValue, reopened.Body));
        Assert.Equal("hello", reopened.Headers.Single().Value);
    }

    static async Task<string> Exchange(NetworkStream stream, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text); await stream.WriteAsync(bytes, 0, bytes.Length);
        var buffer = new byte[8192]; int read = await stream.ReadAsync(buffer, 0, buffer.Length);
        return Encoding.ASCII.GetString(buffer, 0, read);
    }

    [Fact]
    public async Task SnifferProxyRelaysAndRecordsPlainHttp()
    {
        var (server, url, seen) = Serve();
        var records = new List<WebTrafficRecord>();
        using var proxy = new WebSnifferProxy(["127.0.0.1"], true, _ => throw new InvalidOperationException("no TLS expected"));
        proxy.Recorded += r => { lock (records) records.Add(r); };
        proxy.Start(0);
        try
        {
            using var client = new TcpClient("127.0.0.1", proxy.Port);
            var request = Encoding.ASCII.GetBytes($"GET {url}items?token=t HTTP/1.1\r\nHost: 127.0.0.1\r\nAuthorization: Bearer t\r\nConnection: close\r\n\r\n");
            await client.GetStream().WriteAsync(request, 0, request.Length);
            var reply = await new StreamReader(client.GetStream()).ReadToEndAsync();
            Assert.StartsWith("HTTP/1.1 200 OK", reply);
            for (int i = 0; i < 50 && records.Count == 0; i++) await Task.Delay(20);
            var record = Assert.Single(records);
            Assert.Equal(("GET", 200, "Inspected", url + "items?[query masked]"), (record.Method, record.Status, record.Result, record.Url));
            Assert.Contains("Authorization: [masked]", record.RequestHeaders);
            Assert.Contains("\"method\":\"GET\"", record.ResponseBody);
            Assert.Equal(["GET /items?token=t"], seen);
        }
        finally { await proxy.StopAsync(); server.Stop(); }
    }

    [Fact]
    public async Task SnifferProxyTunnelsOutOfScopeHostWithoutInspecting()
    {
        var echo = new TcpListener(IPAddress.Loopback, 0); echo.Start();
        _ = Task.Run(async () => { using var c = await echo.AcceptTcpClientAsync(); var s = c.GetStream(); var b = new byte[64]; int n; while ((n = await s.ReadAsync(b, 0, b.Length)) > 0) await s.WriteAsync(b, 0, n); });
        var records = new List<WebTrafficRecord>();
        using var proxy = new WebSnifferProxy(["api.example.com"], true, _ => throw new InvalidOperationException("must not intercept"));
        proxy.Recorded += records.Add;
        proxy.Start(0);
        try
        {
            int port = ((IPEndPoint)echo.LocalEndpoint).Port;
            using var client = new TcpClient("127.0.0.1", proxy.Port);
            Assert.Equal("HTTP/1.1 200 Connection Established\r\n\r\n", await Exchange(client.GetStream(), $"CONNECT 127.0.0.1:{port} HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\n\r\n"));
            Assert.Equal("\x16\x03\x01 opaque TLS bytes", await Exchange(client.GetStream(), "\x16\x03\x01 opaque TLS bytes"));
            Assert.Empty(records);
            Assert.Throws<ArgumentException>(() => new WebSnifferProxy(["*.example.com"], false, _ => null));
        }
        finally { await proxy.StopAsync(); echo.Stop(); }
    }
}
