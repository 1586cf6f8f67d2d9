// Stand-in for the community catalog host (the program names GitHub; the catalog format is the program's
// CommunityRepository's): serves /catalog.json listing every revision under a folder, and the revision files,
// over plain HTTP on 127.0.0.1. Folder layout: <author>/<name>/<version>.simulator, optional <version>.txt comment.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace StandInServers;

public static class Community
{
    /// <summary>--folder <dir> [--port 8080] [--config <CommunicationSimulator.exe.config>]; runs until Enter or end of input.</summary>
    public static int Run(string[] args)
    {
        string Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        TcpListener listener = Start(Option("--folder") ?? throw new ArgumentException("--folder is required"), int.Parse(Option("--port") ?? "8080"));
        string catalog = Http.Address(listener, "http") + "catalog.json";
        if (Option("--config") is string config) Http.SetAppSetting(config, "CommunityCatalog", catalog);
        Console.WriteLine("Community catalog " + catalog);
        Console.ReadLine();
        return 0;
    }

    public static TcpListener Start(string folder, int port = 0)
    {
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Http.Listen(listener, s => s, path =>
        {
            if (path == "/catalog.json") return ("application/json", Catalog(root));
            string file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
            return file.StartsWith(root, StringComparison.Ordinal) && file.EndsWith(".simulator", StringComparison.Ordinal) && File.Exists(file)
                ? ("application/xml", File.ReadAllBytes(file)) : null;
        });
        return listener;
    }

    /// <summary>The catalog as the files are now: {"versions":[{key, name, author, version, created, comment, sha256, file}]}.</summary>
    static byte[] Catalog(string root) => JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
    {
        ["versions"] = Directory.EnumerateFiles(root, "*.simulator", SearchOption.AllDirectories).Select(path =>
        {
            string[] parts = path.Substring(root.Length).Split(Path.DirectorySeparatorChar);
            string comment = Path.ChangeExtension(path, ".txt");
            return new Dictionary<string, object>
            {
                ["key"] = parts[0] + "/" + parts[1], ["name"] = parts[1], ["author"] = parts[0],
                ["version"] = int.Parse(Path.GetFileNameWithoutExtension(path)), ["created"] = File.GetLastWriteTimeUtc(path).ToString("o"),
                ["comment"] = File.Exists(comment) ? File.ReadAllText(comment) : "", ["file"] = string.Join("/", parts),
                ["sha256"] = string.Concat(SHA256.Create().ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2"))),
            };
        }).ToList(),
    });
}
