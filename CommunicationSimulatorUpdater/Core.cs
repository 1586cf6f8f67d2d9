/*
 * Implements an update process for a portable, zip-distributed application: a signed release
 * description is verified, then the package is downloaded over HTTPS with size caps, extracted
 * into a staging folder and checked against its inventory of SHA-256 hashes. Prepare compares the
 * installed inventory with the staged one, backs up each file that will change and writes a
 * pending journal under the root's .updates folder. Apply then moves staged files into place, and
 * Rollback restores the backups recorded in that same journal. Paths taken from package or journal
 * data pass through SafePath or EnsurePlain, so writes stay under the given folder and do not pass
 * through reparse points. Prune and Previous read the per-update work folders, and Lock keeps two
 * processes from updating one root at once.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CommunicationSimulatorUpdater;

internal static class Core
{
    /// <summary>
    /// Name of the inventory file at the root of both the installed folder and the staged package.
    /// It is never listed inside its own file map.
    /// </summary>
    internal const string InventoryName = "updater-inventory.json";
    /// <summary>
    /// Cap of 2 GiB, applied in Extract both to the sum of declared entry sizes and to the bytes
    /// actually read per entry.
    /// </summary>
    internal const long MaxExpanded = 2147483648L;

    /// <summary>
    /// Names are camelCase and matching is case-sensitive, so JSON keys must appear exactly in
    /// camelCase form. Indented output keeps journals readable.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters. Callers lowercase
    /// the other side before comparing.
    /// </summary>
    internal static string Hash(string path)
    {
        using FileStream file = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
    }

    internal static bool IsHash(string? value)
    {
        // Accepts upper- or lowercase hex, so stored hashes are normalised with ToLowerInvariant
        // wherever they are compared.
        return value is { Length: 64 } && value.All(Uri.IsHexDigit);
    }

    internal static Version VersionOf(string? text)
    {
        if (
            text is null
            || !Regex.IsMatch(
                text,
                @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\z"
            )
            || !Version.TryParse(text, out Version version)
            || new[]
            {
                version.Major,
                version.Minor,
                version.Build,
                version.Revision,
            }.Any(part => part is < 0 or > 65534)
        )
            throw new InvalidDataException("Invalid release version.");

        return version;
    }

    internal static Uri Https(string text)
    {
        // Rejects relative addresses, any scheme other than https, embedded user information such
        // as "user@host", and fragments.
        if (
            !Uri.TryCreate(text, UriKind.Absolute, out Uri result)
            || result.Scheme != "https"
            || result.UserInfo.Length > 0
            || result.Fragment.Length > 0
        )
            throw new InvalidDataException("Invalid HTTPS address.");

        return result;
    }

    /// <summary>
    /// Returns the absolute path of a forward-slash relative path under root. It throws
    /// InvalidDataException for an unsafe shape and IOException when any existing component is a
    /// reparse point.
    /// </summary>
    internal static string SafePath(string root, string relative)
    {
        // Backslashes, colons (drive letters and alternate streams) and a leading slash are
        // refused outright, as are paths longer than 220 characters.
        if (
            string.IsNullOrWhiteSpace(relative)
            || relative.Contains('\\')
            || relative.Contains(':')
            || relative.StartsWith('/')
            || relative.Length > 220
        )
            throw new InvalidDataException("Unsafe package path.");
        string[] parts = relative.Split('/');
        foreach (string part in parts)
        {
            // Takes the text before the first dot, so "nul.txt" and "COM1.log" both reduce to a
            // reserved device name.
            string root_device_name = part.Split('.')[0];
            // Empty segments come from "a//b" or a trailing slash. Windows would strip a trailing
            // space or dot, so two different names could land on the same file.
            if (
                part.Length == 0
                || part == "."
                || part == ".."
                || part.EndsWith(' ')
                || part.EndsWith('.')
            )
                throw new InvalidDataException("Unsafe package path.");
            // Refuses control characters, wildcard and redirection characters, reserved device
            // names, and the updater's own .updates folder name at any depth.
            if (
                part.Any(c => c < 32 || "<>\"|?*".Contains(c))
                || new[]
                {
                    "CON",
                    "PRN",
                    "AUX",
                    "NUL",
                    "CONIN$",
                    "CONOUT$",
                }.Contains(root_device_name, StringComparer.OrdinalIgnoreCase)
                || Regex.IsMatch(root_device_name, "^(COM|LPT)[0-9]$", RegexOptions.IgnoreCase)
                || part.Equals(".updates", StringComparison.OrdinalIgnoreCase)
            )
                throw new InvalidDataException("Unsafe package path.");
        }
        // The base ends in exactly one separator, so "C:\App" does not prefix-match "C:\AppOld\x".
        string base_path =
            Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The comparison ignores case, as Windows paths do.
        if (!full.StartsWith(base_path, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Path escapes application folder.");
        // Checks the root and then each component in turn. Because EnsurePlain walks up to the
        // drive, the root's ancestors are covered too.
        EnsurePlain(root);
        string current = root;
        foreach (string part in parts)
        {
            current = Path.Combine(current, part);
            EnsurePlain(current);
        }
        return full;
    }

    /// <summary>
    /// Walks from the full path up through every parent to the drive root and throws if any
    /// existing element carries the ReparsePoint attribute. Missing elements are skipped, so a path
    /// that is about to be created can still be checked.
    /// </summary>
    internal static void EnsurePlain(string path)
    {
        for (string? current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if (File.Exists(current) || Directory.Exists(current))
            {
                FileAttributes attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException(
                        "Linked folders/files are not supported for automatic updating."
                    );
            }
    }

    /// <summary>
    /// Writes to "&lt;path&gt;.new" and then moves it over the target, so a reader sees either the
    /// old content or the complete new content, never a partial file.
    /// </summary>
    internal static void WriteJson<T>(string path, T value)
    {
        EnsurePlain(path);
        string temp = path + ".new";
        EnsurePlain(temp);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        using (FileStream stream = new(temp, FileMode.Create, FileAccess.Write, FileShare.None,
                   4096, FileOptions.WriteThrough))
        {
            stream.Write(bytes);
            // Flushing to disk before the rename means a crash leaves no renamed but unwritten
            // file.
            stream.Flush(true);
        }
        File.Move(temp, path, true);
    }

    /// <summary>
    /// The 4 MiB size check runs before anything is read. A JSON null literal deserialises to null
    /// and is reported as invalid metadata.
    /// </summary>
    internal static T ReadJson<T>(string path)
    {
        EnsurePlain(path);
        if (new FileInfo(path).Length > 4194304)
            throw new InvalidDataException("Metadata too large.");
        T? value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
        return value ?? throw new InvalidDataException("Invalid metadata.");
    }

    /// <summary>
    /// The envelope carries base64 "payload" and "signature" members. The signature is checked with
    /// RSA-PSS over SHA-256 of the raw payload bytes before any field of the payload is trusted.
    /// </summary>
    internal static Release VerifyRelease(byte[] envelope, string publicKey)
    {
        // Caps the envelope at 128 KiB, strips a leading byte-order mark and limits nesting depth
        // to 12.
        if (envelope.Length > 131072)
            throw new InvalidDataException("Update response too large.");
        using JsonDocument document = JsonDocument.Parse(Encoding.UTF8.GetString(envelope).TrimStart('\uFEFF'),
            new JsonDocumentOptions { MaxDepth = 12 });
        // A missing member throws from GetProperty, and malformed base64 throws from
        // FromBase64String, so either one aborts the update.
        byte[] payload = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!);
        byte[] signature = Convert.FromBase64String(
            document.RootElement.GetProperty("signature").GetString()!
        );
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(publicKey);
        if (!rsa.VerifyPss(payload, signature, HashAlgorithmName.SHA256)) // Mono: RSA cannot verify RSASignaturePadding.Pss
            throw new CryptographicException("Release signature is invalid.");
        using JsonDocument metadata = JsonDocument.Parse(
            payload,
            new JsonDocumentOptions()
        );
        // Compares the count of distinct top-level names with the count of all members. Two
        // "version" members give 5 against 6 and throw, rather than letting deserialization
        // quietly keep just one of the signed values.
        int distinctProperties = metadata
            .RootElement.EnumerateObject()
            .Select(p => p.Name)
            .Distinct(StringComparer.Ordinal)
            .Count();
        if (distinctProperties != metadata.RootElement.EnumerateObject().Count())
            throw new InvalidDataException("Duplicate metadata fields.");
        Release release = JsonSerializer.Deserialize<Release>(payload, Json)!;
        // Every fixed identity field must match exactly, and any other value, including a later
        // schema, sends the user to a manual upgrade.
        if (
            release.SchemaVersion != 2
            || release.Product != "CommunicationSimulator"
            || release.Platform != "windows"
            || release.Architecture != "x64"
            || release.InstallMode != "portable-zip-v1"
        )
            throw new InvalidDataException(
                "This update process needs a manual upgrade from https://updates.example/communicationsimulator/."
            );
        // The parsed values are discarded; these calls are made only for their validation
        // exceptions.
        _ = VersionOf(release.Version);
        _ = Https(release.DownloadUrl);
        // The hash must be 64 hex characters, and the size must lie between 1 byte and 512 MiB.
        if (!IsHash(release.Sha256) || release.SizeBytes <= 0 || release.SizeBytes > 512L * 1024 * 1024)
            throw new InvalidDataException("Invalid package identity.");
        return release;
    }

    /// <summary>
    /// Follows redirects by hand so that each hop is revalidated, then streams the body into a file
    /// created with CreateNew, so an existing file fails the call. An expected value of 0 or less
    /// turns off the exact-size check, while maximum is always enforced.
    /// </summary>
    internal static async Task Download(
        string url,
        string destination,
        long expected,
        long maximum,
        CancellationToken token,
        IProgress<string>? progress = null,
        HttpMessageHandler? transport = null
    )
    {
        using HttpClient client = new(transport ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
        })
        {
            // The client's per-request timeout is disabled; the linked 10-minute token bounds the
            // whole transfer, redirects included.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("CommunicationSimulator-UpdateCheck/1");
        using CancellationTokenSource overall = CancellationTokenSource.CreateLinkedTokenSource(token);
        overall.CancelAfter(TimeSpan.FromMinutes(10));
        Uri current = Https(url);
        // Runs for iterations 0 through 5, so at most five redirects are followed. A redirect seen
        // on iteration 5 throws.
        for (int redirect = 0; redirect <= 5; redirect++)
        {
            using HttpResponseMessage response = await client.GetAsync(
                current,
                HttpCompletionOption.ResponseHeadersRead,
                overall.Token
            );
            if (
                response.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Redirect
                    or HttpStatusCode.RedirectMethod or HttpStatusCode.TemporaryRedirect
                    or (HttpStatusCode)308 // PermanentRedirect (not in net48)
            )
            {
                if (redirect == 5 || response.Headers.Location is null)
                    throw new IOException("Too many redirects.");
                // A relative Location is resolved against the current address, and Https rejects
                // any hop that leaves HTTPS.
                current = Https(new Uri(current, response.Headers.Location).AbsoluteUri);
                continue;
            }
            if (response.StatusCode != HttpStatusCode.OK)
                throw new IOException(
                    $"Update download is unavailable (HTTP {(int)response.StatusCode})."
                );
            // A missing Content-Length compares as false here; the byte count in the loop still
            // enforces the limit.
            if (response.Content.Headers.ContentLength > maximum)
                throw new IOException("Update download is too large.");
            // Checks the destination's parents for links before the file is created.
            EnsurePlain(destination);
            using Stream source = await response.Content.ReadAsStreamAsync(overall.Token);
            using FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 81920, FileOptions.Asynchronous);
            byte[] buffer = new byte[81920];
            long written = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, overall.Token)) > 0)
            {
                written += read;
                // The check runs before the write, so a chunk that overshoots is never written.
                // For example, with expected 1000, a read that brings the total to 1050 throws.
                if (written > maximum || expected > 0 && written > expected)
                    throw new IOException("Download size mismatch.");
                await output.WriteAsync(buffer.AsMemory(0, read), overall.Token);
                // Reports whole MiB after each chunk, so progress values repeat until the next
                // full MiB.
                progress?.Report($"Downloaded {written / 1024 / 1024} MiB");
            }
            // Catches a body that is shorter than the signed size.
            if (expected > 0 && written != expected)
                throw new IOException("Download size mismatch.");
            await output.FlushAsync(overall.Token);
            // The first non-redirect response ends the loop, whether the transfer succeeds or
            // throws.
            return;
        }
    }

    /// <summary>
    /// Matches, ignoring case, names such as "temp/7/SimulatorScript_" followed by 32 hex digits
    /// and a .cs, .dll or .pdb extension.
    /// </summary>
    internal static bool IsLegacyScriptArtifact(string relative)
    {
        return Regex.IsMatch(
            relative,
            @"\Atemp/[0-9]+/SimulatorScript_[0-9a-f]{32}\.(cs|dll|pdb)\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
        );
    }

    /// <summary>
    /// Pass installed as true for the application root and false for a staged package; false also
    /// forbids temporary script paths.
    /// </summary>
    internal static Inventory ReadInventory(string folder, bool installed = true)
    {
        Inventory inventory = ReadJson<Inventory>(Path.Combine(folder, InventoryName));
        // Requires schema 1, the expected product, and between 1 and 10000 listed files.
        if (
            inventory.SchemaVersion != 1
            || inventory.Product != "CommunicationSimulator"
            || inventory.Files is null
            || inventory.Files.Count == 0
            || inventory.Files.Count > 10000
        )
            throw new InvalidDataException(
                "Unsupported package inventory. A manual upgrade is required."
            );
        _ = VersionOf(inventory.Version);
        // Both collections ignore case, so two keys that differ only by letter case are rejected
        // as a duplicate instead of mapping to the same Windows file.
        Dictionary<string, string> files = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> entry in inventory.Files)
        {
            // Only the shape of the path is validated here; the returned path is unused.
            _ = SafePath(folder, entry.Key);
            // The inventory cannot list itself or the .config file, which Extract treats as the
            // only files allowed to be unlisted.
            if (
                entry.Key.Equals(InventoryName, StringComparison.OrdinalIgnoreCase)
                || entry.Key.Equals("CommunicationSimulator.exe.config", StringComparison.OrdinalIgnoreCase)
                || !IsHash(entry.Value)
                || !seen.Add(entry.Key)
            )
                throw new InvalidDataException("Invalid package inventory.");
            // A package must not ship anything under either temp folder.
            if (!installed
                && (entry.Key.StartsWith("temp/", StringComparison.OrdinalIgnoreCase)
                    || entry.Key.StartsWith("SupportFiles/temp/", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException(
                    "Temporary script files must not be included in an update package.");
            files.Add(entry.Key, entry.Value);
            // In an installed inventory, leftover script artifacts are dropped from the map, so
            // Prepare neither checks nor replaces them.
            if (IsLegacyScriptArtifact(entry.Key))
            {
                if (!installed)
                    throw new InvalidDataException(
                        "Temporary script files must not be included in an update package.");
                files.Remove(entry.Key);
            }
        }
        // Every valid package must contain the main executable, its support library and the
        // updater itself.
        if (
            !files.ContainsKey("CommunicationSimulator.exe")
            || !files.ContainsKey("SupportFiles/CommunicationSimulator.dll")
            || !files.ContainsKey("Updater/CommunicationSimulatorUpdater.exe")
        )
            throw new InvalidDataException("Incomplete application package.");
        // Replaces the deserialized map with the filtered, case-insensitive one for all later
        // lookups.
        inventory.Files = files;
        return inventory;
    }

    /// <summary>
    /// Checks the whole archive against the signed hash before opening it, unpacks it under stage
    /// with path, type and size checks, then cross-checks files, inventory and build information.
    /// Stage must not already hold any of the entries.
    /// </summary>
    internal static Inventory Extract(string zip, string stage, Release release)
    {
        if (Hash(zip) != release.Sha256.ToLowerInvariant())
            throw new InvalidDataException("ZIP checksum mismatch.");
        Directory.CreateDirectory(stage);
        EnsurePlain(stage);
        using ZipArchive archive = ZipFile.OpenRead(zip);
        long expanded = 0;
        if (archive.Entries.Count > 10000)
            throw new InvalidDataException("Too many ZIP entries.");
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Directory entries end in '/'; trimming it lets SafePath and the duplicate check
            // treat "dir/" and "dir" alike.
            string name = entry.FullName.TrimEnd('/');
            string destination = SafePath(stage, name);
            // The upper 16 bits hold a Unix mode when the archive was made on Unix. Only file type
            // 0 (none), 0x8000 (regular file) and 0x4000 (directory) pass, which rejects symlink
            // entries. Bit 0x400 in the low bits is the Windows reparse-point attribute.
            int mode = entry.ExternalAttributes >> 16 & 0xF000;
            if (
                !seen.Add(name)
                || (mode is not 0 and not 0x8000 and not 0x4000)
                || (entry.ExternalAttributes & 0x400) != 0
            )
                throw new InvalidDataException("Duplicate or linked ZIP entry.");
            // Declared sizes are summed before each entry is written, so an oversized archive
            // fails early.
            expanded += entry.Length;
            if (expanded > MaxExpanded)
                throw new InvalidDataException("Expanded ZIP exceeds limit.");
            if (entry.FullName.EndsWith('/'))
                Directory.CreateDirectory(destination);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using Stream input = entry.Open();
                using FileStream output = new(destination, FileMode.CreateNew);
                byte[] buffer = new byte[81920];
                int read;
                long actual = 0;
                while ((read = input.Read(buffer)) > 0)
                {
                    actual += read;
                    // Compares actual bytes with the declared length, which stops an entry whose
                    // header understates its size.
                    if (actual > entry.Length || actual > MaxExpanded)
                        throw new InvalidDataException("Expanded entry exceeds declared size.");
                    output.Write(buffer, 0, read);
                }
                // Catches an entry that expands to fewer bytes than it declares.
                if (output.Length != entry.Length)
                    throw new InvalidDataException("ZIP entry length mismatch.");
            }
        }
        // Read with installed set to false, so temporary script paths are refused; the version
        // must equal the signed release version.
        Inventory package = ReadInventory(stage, false);
        if (package.Version != release.Version)
            throw new InvalidDataException("Package version mismatch.");
        // Every listed file must exist in stage and hash as listed.
        foreach (KeyValuePair<string, string> entry in package.Files!)
        {
            if (Hash(SafePath(stage, entry.Key)) != entry.Value.ToLowerInvariant())
                throw new InvalidDataException("Package inventory checksum mismatch.");
        }
        // The reverse check: every extracted file must be listed, apart from the inventory and the
        // .config file.
        foreach (string path in Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(stage, path).Replace('\\', '/');
            if (
                relative != InventoryName
                && relative != "CommunicationSimulator.exe.config"
                && !package.Files.ContainsKey(relative)
            )
                throw new InvalidDataException("Unlisted package file.");
        }
        // The build description must name the same product and version and a self-contained
        // win-x64 build.
        JsonElement build = ReadJson<JsonElement>(Path.Combine(stage, "SupportFiles", "build-info.json"));
        if (
            build.GetProperty("Application").GetString() != "CommunicationSimulator"
            || build.GetProperty("Version").GetString() != release.Version
            || build.GetProperty("RuntimeIdentifier").GetString() != "win-x64"
            || !build.GetProperty("SelfContained").GetBoolean()
        )
            throw new InvalidDataException("Wrong package product or runtime.");
        return package;
    }

    /// <summary>
    /// While this file exists an update is unfinished, and Prepare refuses to start another.
    /// </summary>
    internal static string JournalPath(string root) => Path.Combine(root, ".updates", "pending.json");

    /// <summary>
    /// Returns the most recently written "complete" result.json from any work folder, or null when
    /// .updates does not exist.
    /// </summary>
    internal static Journal? Previous(string root)
    {
        string data = Path.Combine(root, ".updates");
        EnsurePlain(data);
        if (!Directory.Exists(data))
            return null;
        return Directory
            .EnumerateDirectories(data)
            .Select(dir => Path.Combine(dir, "result.json"))
            .Where(File.Exists)
            .Select(path =>
            {
                EnsurePlain(path);
                return ReadJson<Journal>(path);
            })
            .Where(j => j.Phase == "complete")
            .OrderByDescending(j => File.GetLastWriteTimeUtc(Path.Combine(j.Work!, "result.json")))
            .FirstOrDefault();
    }

    /// <summary>
    /// Scans the whole tree for links before deleting anything, so a link found deep inside does
    /// not leave a half-deleted tree.
    /// </summary>
    internal static void DeletePlainTree(string directory)
    {
        EnsurePlain(directory);
        CheckTree(directory);
        // Each entry is checked again right before deletion.
        foreach (string path in Directory.EnumerateFileSystemEntries(directory))
        {
            EnsurePlain(path);
            if (Directory.Exists(path))
                DeletePlainTree(path);
            else
                File.Delete(path);
        }
        Directory.Delete(directory);
    }

    private static void CheckTree(string directory)
    {
        EnsurePlain(directory);
        foreach (string path in Directory.EnumerateFileSystemEntries(directory))
        {
            EnsurePlain(path);
            if (Directory.Exists(path))
                CheckTree(path);
        }
    }

    /// <summary>
    /// Removes obsolete helper/work data without following links and without
    /// deleting anything referenced by an active updater process.
    /// </summary>
    internal static string Prune(string root, Journal keep)
    {
        // Failures are collected rather than thrown, so one stuck folder does not stop the rest.
        // The return value is empty when everything succeeded.
        List<string> failures = [];
        string data = Path.Combine(root, ".updates");
        foreach (string work in Directory.EnumerateDirectories(data))
        {
            try
            {
                EnsurePlain(work);
                // Skips the folder holding the currently running updater.
                if (Path.GetFullPath(AppContext.BaseDirectory).StartsWith(
                        Path.GetFullPath(work) + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                // The kept update's folder keeps its journal and backups; only the staged files
                // and downloaded archive go.
                if (string.Equals(Path.GetFullPath(work), Path.GetFullPath(keep.Work!), StringComparison.OrdinalIgnoreCase))
                {
                    string stageToClear = Path.Combine(work, "stage");
                    if (Directory.Exists(stageToClear))
                        DeletePlainTree(stageToClear);
                    string zipToClear = Path.Combine(work, "package.zip");
                    EnsurePlain(zipToClear);
                    if (File.Exists(zipToClear))
                        File.Delete(zipToClear);
                    continue;
                }
                string resultPath = Path.Combine(work, "result.json");
                EnsurePlain(resultPath);
                // Folders whose result says "complete" or "rolled-back" are removed entirely.
                bool finished = File.Exists(resultPath) && ReadJson<Journal>(resultPath).Phase is "complete" or "rolled-back";
                if (finished)
                    DeletePlainTree(work);
                else if (Path.GetFileName(work).StartsWith("helper-", StringComparison.Ordinal)
                    && File.Exists(Path.Combine(work, "CommunicationSimulatorUpdater.exe")))
                {
                    // An exclusive open fails while a process still uses the helper executable, so
                    // the folder is kept and the failure is recorded.
                    using (new FileStream(Path.Combine(work, "CommunicationSimulatorUpdater.exe"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                    DeletePlainTree(work);
                }
            }
            catch (Exception ex)
            {
                failures.Add(Path.GetFileName(work) + ": " + ex.Message);
            }
        }
        return string.Join("; ", failures);
    }

    /// <summary>
    /// Verifies the installed files, detects conflicts with user files, backs up each file that
    /// will change, and only then writes the pending journal. No installed file is modified.
    /// </summary>
    internal static Journal Prepare(string root, string work, string stage, Inventory next)
    {
        if (File.Exists(JournalPath(root)))
            throw new IOException("An interrupted update must be recovered before another update.");
        Inventory current = ReadInventory(root, true);
        if (VersionOf(next.Version) <= VersionOf(current.Version))
            throw new InvalidDataException("No newer version is available.");
        Journal journal = new()
        {
            Phase = "prepared",
            Work = work,
            Token = Guid.NewGuid().ToString("N"),
        };
        // The inventory file is appended because neither map ever lists it, yet it must be
        // replaced too.
        foreach (string path in current
            .Files!.Keys.Union(next.Files!.Keys, StringComparer.OrdinalIgnoreCase)
            .Append(InventoryName))
        {
            string file = SafePath(root, path);
            string? oldHash = File.Exists(file) ? Hash(file) : null;
            if (path != InventoryName)
            {
                // A file owned by the installed version must still match its recorded hash; a
                // missing file hashes as null and fails.
                if (current.Files.TryGetValue(path, out string? installed))
                {
                    if (oldHash != installed.ToLowerInvariant())
                        throw new IOException(
                            "Application file was modified or removed: " + path
                                + ". Restore it or perform a manual upgrade."
                        );
                }
                else if (Directory.Exists(file)
                    || (oldHash is not null && oldHash != next.Files.GetValueOrDefault(path)?.ToLowerInvariant()))
                {
                    throw new IOException("A user file conflicts with the new package: " + path);
                }
            }
            // A null new hash means the file is deleted during Apply.
            string? newHash = path == InventoryName
                ? Hash(Path.Combine(stage, InventoryName))
                : next.Files!.GetValueOrDefault(path)?.ToLowerInvariant();
            // Unchanged files get no backup and no journal entry.
            if (oldHash == newHash)
                continue;
            if (oldHash is not null)
            {
                // An exclusive open fails early if another process holds the file.
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                // Backups mirror the relative layout under work/backup; File.Copy without
                // overwrite throws if a backup already exists.
                string backup = SafePath(Path.Combine(work, "backup"), path);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                File.Copy(file, backup);
                if (Hash(backup) != oldHash)
                    throw new IOException("Backup verification failed.");
            }
            journal.Changes.Add(new Change { Path = path, OldHash = oldHash, NewHash = newHash });
        }
        // The journal exists only once every backup has been written and verified.
        WriteJson(JournalPath(root), journal);
        return journal;
    }

    /// <summary>
    /// The phase is saved before the first change, so an interrupted run can be recognised. The
    /// checkpoint receives the running count of applied changes.
    /// </summary>
    internal static void Apply(string root, string stage, Journal journal, Action<int>? checkpoint = null)
    {
        journal.Phase = "applying";
        WriteJson(JournalPath(root), journal);
        int done = 0;
        foreach (Change change in journal.Changes!)
        {
            string target = SafePath(root, change.Path);
            if (change.NewHash is null)
                File.Delete(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                string source = SafePath(stage, change.Path);
                // The staged file is rehashed right before the move; the move consumes it, so the
                // same stage cannot be applied twice.
                if (Hash(source) != change.NewHash)
                    throw new IOException("Staging changed.");
                File.Move(source, target, true);
            }
            checkpoint?.Invoke(++done);
        }
        journal.Phase = "awaiting-startup";
        WriteJson(JournalPath(root), journal);
    }

    internal static void Rollback(string root, Journal journal)
    {
        EnsurePlain(journal.Work!);
        // The recorded work folder must lie inside this root's .updates folder before its backups
        // are used.
        if (!Path.GetFullPath(journal.Work!).StartsWith(
                Path.GetFullPath(Path.Combine(root, ".updates")) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new IOException("Invalid recovery location.");
        // The first pass verifies every file and backup before anything is touched, so a mismatch
        // leaves the installation as it was.
        foreach (Change change in journal.Changes!)
        {
            string target = SafePath(root, change.Path);
            string? current = File.Exists(target) ? Hash(target) : null;
            if (current is not null && current != change.NewHash && current != change.OldHash)
                throw new IOException("Recovery found a modified file; backup retained: " + change.Path);
            if (change.OldHash is not null && Hash(SafePath(Path.Combine(journal.Work!, "backup"), change.Path)) != change.OldHash)
                throw new IOException("Recovery backup mismatch.");
        }
        WriteJson(JournalPath(root), journal);
        // Restores in reverse order of application.
        foreach (Change change in journal.Changes!.AsEnumerable().Reverse())
        {
            string target = SafePath(root, change.Path);
            string? current = File.Exists(target) ? Hash(target) : null;
            if (current is not null && current != change.NewHash && current != change.OldHash)
                throw new IOException("Recovery found a modified file; backup retained: " + change.Path);
            if (change.OldHash is null)
            {
                if (File.Exists(target))
                    File.Delete(target);
            }
            else
            {
                string backup = SafePath(Path.Combine(journal.Work!, "backup"), change.Path);
                if (Hash(backup) != change.OldHash)
                    throw new IOException("Recovery backup mismatch.");
                // Copying to a temporary file and then moving it keeps the backup intact and
                // replaces the target in one rename.
                string temporary = Path.Combine(journal.Work!, "restore.tmp");
                EnsurePlain(temporary);
                File.Copy(backup, temporary, true);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(temporary, target, true);
            }
        }
        // The result is written before the pending journal is removed, so Prune sees the folder as
        // finished.
        journal.Phase = "rolled-back";
        WriteJson(Path.Combine(journal.Work!, "result.json"), journal);
        File.Delete(JournalPath(root));
    }

    /// <summary>
    /// Uppercasing the full path and trimming trailing separators make different spellings of one
    /// folder give the same identity.
    /// </summary>
    internal static string Identity(string root)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant())));
    }

    internal static Mutex Lock(string root, string purpose)
    {
        Mutex mutex = new(false, "Global\\CommunicationSimulator." + purpose + "." + Identity(root));
        bool owned;
        try { owned = ProcessLock.Take("CommunicationSimulator." + purpose + "." + Identity(root)) && mutex.WaitOne(0); } // Mono: named mutexes are process-local
        catch (AbandonedMutexException) { owned = true; }
        if (!owned)
        {
            // On success the caller owns the returned mutex and must dispose of it.
            mutex.Dispose();
            throw new IOException("Another application or updater is using this folder.");
        }
        return mutex;
    }
}
