// Stand-in for the update-check service (UpdateCheck's https://obreren.com/updates/latest.json): serves a
// latest.json manifest in UpdateCheck's format, the ZIP it names and release notes over HTTPS on 127.0.0.1,
// with a certificate made for the run (trusted for this user while it runs).
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StandInServers;

public static class UpdateCheckFeed
{
    /// <summary>--version a.b.c.d [--package <zip>] [--port 8444] [--config <CommunicationSimulator.exe.config>].</summary>
    public static int Run(string[] args)
    {
        string Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        string version = Option("--version") ?? throw new ArgumentException("--version is required");
        byte[] package = Option("--package") is string zip ? File.ReadAllBytes(zip) : EmptyZip();
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(Option("--port") ?? "8444"));
        listener.Start();
        string address = Http.Address(listener, "https");
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["schemaVersion"] = 1, ["product"] = "CommunicationSimulator", ["channel"] = "stable", ["platform"] = "windows",
            ["architecture"] = "x64", ["packageType"] = "zip", ["updateProtocolVersion"] = 1, ["installMode"] = "manual-zip",
            ["version"] = version, ["publishedAt"] = DateTime.UtcNow.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["sizeBytes"] = package.Length, ["sha256"] = string.Concat(SHA256.Create().ComputeHash(package).Select(b => b.ToString("x2"))),
            ["manualUpgradeUrl"] = address, ["downloadUrl"] = address + "package.zip", ["releaseNotesUrl"] = address + "notes.html",
        });
        byte[] notes = Encoding.UTF8.GetBytes($"<!doctype html><title>Release notes</title><p>Version {version} (stand-in feed).</p>");
        var certificate = UpdateFeed.Certificate();
        UpdateFeed.Trust(certificate, "Import");
        Console.CancelKeyPress += (_, _) => UpdateFeed.Trust(certificate, "Remove");
        Http.Listen(listener, s => { var tls = new SslStream(s); tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false); return tls; },
            path => path switch
            {
                "/latest.json" => ("application/json", manifest),
                "/package.zip" => ("application/zip", package),
                "/notes.html" or "/" => ("text/html", notes),
                _ => null,
            });
        if (Option("--config") is string config) Http.SetAppSetting(config, "UpdateCheckEndpoint", address + "latest.json");
        Console.WriteLine($"Update check {address}latest.json offers version {version}.");
        Console.ReadLine();
        UpdateFeed.Trust(certificate, "Remove");
        return 0;
    }

    static byte[] EmptyZip()
    {
        var output = new MemoryStream();
        new ZipArchive(output, ZipArchiveMode.Create, true).Dispose();
        return output.ToArray();
    }
}
