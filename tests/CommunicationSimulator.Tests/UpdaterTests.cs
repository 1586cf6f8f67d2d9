using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CommunicationSimulatorUpdater;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace CommunicationSimulator.Tests;

public class UpdaterTests : IDisposable
{
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(dir, true);

    static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>Writes the files and their updater-inventory.json into a folder.</summary>
    static string Copy(string folder, string version, params (string Name, string Text)[] files)
    {
        var hashes = new Dictionary<string, string>();
        foreach (var (name, text) in files)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            hashes[name] = Sha(File.ReadAllBytes(path));
        }
        File.WriteAllText(Path.Combine(folder, Core.InventoryName),
            JsonSerializer.Serialize(new { schemaVersion = 1, product = "CommunicationSimulator", version, files = hashes }));
        return folder;
    }

    static (string Name, string Text)[] Files(string text) =>
        [("CommunicationSimulator.exe", text), ("SupportFiles/CommunicationSimulator.dll", text), ("Updater/CommunicationSimulatorUpdater.exe", "updater")];

    Release Zip(string name, string content)
    {
        string path = Path.Combine(dir, "package.zip");
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
            writer.Write(content);
        return new Release { Version = "1.0.0.1", Sha256 = Sha(File.ReadAllBytes(path)) };
    }

    [Fact]
    public void TamperedSignatureIsRefused()
    {
        var generator = new RsaKeyPairGenerator();
        generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        AsymmetricCipherKeyPair key = generator.GenerateKeyPair();
        var pem = new StringWriter();
        new PemWriter(pem).WriteObject(key.Public);
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 2, product = "CommunicationSimulator", platform = "windows", architecture = "x64", installMode = "portable-zip-v1",
            version = "1.0.0.1", downloadUrl = "https://127.0.0.1/package.zip", sha256 = new string('a', 64), sizeBytes = 10,
        });
        var signer = new PssSigner(new RsaEngine(), new Sha256Digest());
        signer.Init(true, key.Private);
        signer.BlockUpdate(payload, 0, payload.Length);
        byte[] signature = signer.GenerateSignature();
        byte[] Envelope() => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }));

        Assert.Equal("1.0.0.1", Core.VerifyRelease(Envelope(), pem.ToString()).Version);
        signature[7] ^= 1;
        Assert.Throws<CryptographicException>(() => Core.VerifyRelease(Envelope(), pem.ToString()));
    }

    [Fact]
    public void WrongPackageHashIsRefused()
    {
        Release release = Zip("CommunicationSimulator.exe", "new");
        release.Sha256 = new string('0', 64);
        var error = Assert.Throws<InvalidDataException>(() => Core.Extract(Path.Combine(dir, "package.zip"), Path.Combine(dir, "stage"), release));
        Assert.Equal("ZIP checksum mismatch.", error.Message);
    }

    [Fact]
    public void UnsafeZipPathIsRefused()
    {
        Release release = Zip("../escaped.txt", "outside");
        var error = Assert.Throws<InvalidDataException>(() => Core.Extract(Path.Combine(dir, "package.zip"), Path.Combine(dir, "stage"), release));
        Assert.Equal("Unsafe package path.", error.Message);
        Assert.False(File.Exists(Path.Combine(dir, "escaped.txt")));
    }

    [Fact]
    public async Task ApplyThenRollbackRestoresInstalledFiles()
    {
        string root = Copy(Path.Combine(dir, "app"), "1.0.0.0", Files("old"));
        string work = Path.Combine(root, ".updates", "update-1"), stage = Path.Combine(work, "stage");
        Copy(stage, "1.0.0.1", [.. Files("new, does not start"), ("SupportFiles/added.txt", "new")]);
        string[] Installed() => Directory.GetFiles(root, "*", SearchOption.AllDirectories).Where(f => !f.Contains(".updates")).OrderBy(f => f).ToArray();
        var before = Installed().ToDictionary(f => f, File.ReadAllBytes);

        var error = await Assert.ThrowsAsync<IOException>(() => UpdateWorkflow.ApplyAndRestart(root, work, stage, Core.ReadInventory(stage, false)));

        Assert.Contains("Previous application files restored", error.Message);
        Assert.Equal(before.Keys, Installed());
        Assert.All(before, file => Assert.Equal(file.Value, File.ReadAllBytes(file.Key)));
        Assert.False(File.Exists(Core.JournalPath(root)));
    }

    [Fact]
    public void DowngradeIsRefused()
    {
        string root = Copy(Path.Combine(dir, "app"), "1.0.0.0", Files("installed"));
        string stage = Copy(Path.Combine(dir, "stage"), "0.9.0.0", Files("older"));
        var error = Assert.Throws<InvalidDataException>(() => Core.Prepare(root, Path.Combine(root, ".updates", "w"), stage, Core.ReadInventory(stage, false)));
        Assert.Equal("No newer version is available.", error.Message);
    }

    [Fact]
    public async Task ParentFromAnotherFolderIsNotClosed()
    {
        var error = await Assert.ThrowsAsync<IOException>(() => UpdateWorkflow.CloseParent(dir, Process.GetCurrentProcess(), CancellationToken.None));
        Assert.Equal("The running simulator does not match this folder.", error.Message);
    }
}
