// Stand-in for the update feed and package host (its address is not in the code): serves the signed release
// envelope (/release.json) and the package (/package.zip) over HTTPS on 127.0.0.1, signed with a key made for the run.
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace StandInServers;

public static class UpdateFeed
{
    static readonly SecureRandom Random = new();

    /// <summary>--version a.b.c.d, and --folder (the new version's files, packed here with their
    /// updater-inventory.json and SupportFiles/build-info.json) or --package (a ZIP served as it is).
    /// --settings writes the feed address and the public key into the updater's settings file.
    /// Runs until Enter, end of input or Ctrl+C; while it runs its certificate is trusted for this user.</summary>
    public static int Run(string[] args)
    {
        string Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        string version = Option("--version") ?? throw new ArgumentException("--version is required");
        byte[] package = Option("--package") is string zip ? File.ReadAllBytes(zip) : Pack(Option("--folder"), version);
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(Option("--port") ?? "8443"));
        listener.Start();
        string address = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";

        AsymmetricCipherKeyPair signing = NewKey();
        var payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["schemaVersion"] = 2, ["product"] = "CommunicationSimulator", ["platform"] = "windows",
            ["architecture"] = "x64", ["installMode"] = "portable-zip-v1", ["version"] = version,
            ["downloadUrl"] = address + "package.zip", ["sha256"] = Hex(SHA256.Create().ComputeHash(package)),
            ["sizeBytes"] = package.Length,
        });
        var signer = new PssSigner(new RsaEngine(), new Sha256Digest());
        signer.Init(true, new ParametersWithRandom(signing.Private, Random));
        signer.BlockUpdate(payload, 0, payload.Length);
        byte[] envelope = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
        {
            ["payload"] = Convert.ToBase64String(payload),
            ["signature"] = Convert.ToBase64String(signer.GenerateSignature()),
        });
        var pem = new StringWriter();
        new PemWriter(pem).WriteObject(signing.Public);
        if (Option("--settings") is string settings)
            File.WriteAllText(settings, JsonSerializer.Serialize(new Dictionary<string, string>
                { ["feed"] = address + "release.json", ["publicKey"] = pem.ToString() },
                new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));

        X509Certificate2 certificate = Certificate();
        Trust(certificate, "Import");
        Console.CancelKeyPress += (_, _) => Trust(certificate, "Remove");
        Console.WriteLine($"Update feed {address}release.json serves version {version} ({package.Length} bytes).");
        Console.WriteLine("Release public key:\n" + pem);
        _ = Task.Run(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                _ = Task.Run(() => Serve(client, certificate, envelope, package));
            }
        });
        Console.ReadLine();
        Trust(certificate, "Remove");
        return 0;
    }

    /// <summary>Adds or removes the certificate in this user's trusted roots: under Mono the store its TLS
    /// reads (~/.config/.mono/new-certs/Trust), which X509Store does not write.</summary>
    internal static void Trust(X509Certificate2 certificate, string change)
    {
        Type manager = Type.GetType("Mono.Security.X509.X509StoreManager, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
        if (manager is null)
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            if (change == "Import") store.Add(new X509Certificate2(certificate.RawData));
            else store.Remove(new X509Certificate2(certificate.RawData));
            return;
        }
        Type type = manager.Assembly.GetType("Mono.Security.X509.X509Certificate");
        object stores = manager.GetProperty("NewCurrentUser").GetValue(null);
        object root = stores.GetType().GetProperty("TrustedRoot").GetValue(stores);
        root.GetType().GetMethod(change, [type]).Invoke(root, [Activator.CreateInstance(type, certificate.RawData)]);
    }

    static void Serve(TcpClient client, X509Certificate2 certificate, byte[] envelope, byte[] package)
    {
        using (client)
        using (var tls = new SslStream(client.GetStream()))
        {
            try
            {
                tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                var reader = new StreamReader(tls, Encoding.ASCII);
                string request = reader.ReadLine() ?? "";
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                string path = request.Split(' ').ElementAtOrDefault(1);
                byte[] body = path == "/release.json" ? envelope : path == "/package.zip" ? package : null;
                string head = body is null ? "404 Not Found" : "200 OK";
                Console.WriteLine($"{request} -> {head}");
                body ??= [];
                byte[] header = Encoding.ASCII.GetBytes($"HTTP/1.1 {head}\r\nContent-Type: application/octet-stream\r\n" +
                    $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                tls.Write(header, 0, header.Length);
                tls.Write(body, 0, body.Length);
                tls.Flush();
            }
            catch (Exception error) { Console.WriteLine("request failed: " + error.Message); }
        }
    }

    /// <summary>Zips a folder as a portable package: its files, an updater-inventory.json listing their
    /// SHA-256 and a SupportFiles/build-info.json naming the version.</summary>
    static byte[] Pack(string folder, string version)
    {
        var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            void Add(string name, byte[] data) { using Stream s = zip.CreateEntry(name).Open(); s.Write(data, 0, data.Length); }
            var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
            var build = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
                { ["Application"] = "CommunicationSimulator", ["Version"] = version, ["RuntimeIdentifier"] = "win-x64", ["SelfContained"] = true });
            Add("SupportFiles/build-info.json", build);
            files["SupportFiles/build-info.json"] = Hex(SHA256.Create().ComputeHash(build));
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                string name = path.Substring(root.Length).Replace('\\', '/');
                if (name is "updater-inventory.json" or "SupportFiles/build-info.json") continue;
                byte[] data = File.ReadAllBytes(path);
                Add(name, data);
                if (name != "CommunicationSimulator.exe.config") // shipped, never listed (the updater keeps the user's)
                    files[name] = Hex(SHA256.Create().ComputeHash(data));
            }
            Add("updater-inventory.json", JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
                { ["schemaVersion"] = 1, ["product"] = "CommunicationSimulator", ["version"] = version, ["files"] = files }));
        }
        return output.ToArray();
    }

    static AsymmetricCipherKeyPair NewKey()
    {
        var generator = new RsaKeyPairGenerator();
        generator.Init(new KeyGenerationParameters(Random, 2048));
        return generator.GenerateKeyPair();
    }

    /// <summary>A self-signed certificate for 127.0.0.1, made for the run.</summary>
    internal static X509Certificate2 Certificate()
    {
        AsymmetricCipherKeyPair key = NewKey();
        long serial = DateTime.UtcNow.Ticks;
        var name = new X509Name("CN=127.0.0.1, O=Stand-in " + serial); // a name per run: Mono's store files certificates by name
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(BigInteger.ValueOf(serial));
        generator.SetIssuerDN(name);
        generator.SetSubjectDN(name);
        generator.SetNotBefore(DateTime.UtcNow.AddHours(-1));
        generator.SetNotAfter(DateTime.UtcNow.AddDays(2));
        generator.SetPublicKey(key.Public);
        generator.AddExtension(X509Extensions.SubjectAlternativeName, false,
            new GeneralNames(new GeneralName(GeneralName.IPAddress, "127.0.0.1")));
        Org.BouncyCastle.X509.X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private, Random));
        var pkcs12 = new Pkcs12StoreBuilder().Build();
        pkcs12.SetKeyEntry("feed", new AsymmetricKeyEntry(key.Private), [new X509CertificateEntry(certificate)]);
        var bytes = new MemoryStream();
        pkcs12.Save(bytes, "feed".ToCharArray(), Random);
        return new X509Certificate2(bytes.ToArray(), "feed", X509KeyStorageFlags.Exportable);
    }

    static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));
}
