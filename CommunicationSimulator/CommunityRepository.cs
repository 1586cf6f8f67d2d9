using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace CommunicationSimulator;

/// <summary>The community simulator catalog: a JSON list of revisions (<c>{"versions":[...]}</c>) whose files are
/// addressed relative to the catalog and verified by SHA-256. Sharing goes through a GitHub issue in the browser.</summary>
internal sealed class CommunityRepository : IDisposable
{
    #region Types
    internal sealed class Catalog
    {
        internal Uri Address = null!;
        internal IReadOnlyList<Revision> Versions = Array.Empty<Revision>();
    }

    internal sealed class Revision
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string Author { get; set; } = "";
        public int Version { get; set; }
        public DateTimeOffset Created { get; set; }
        public string Comment { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public string File { get; set; } = "";
        public override string ToString() => "Revision " + Version + " — " + Created.ToLocalTime().ToString("g") + " — " + Author;
    }
    #endregion

    #region Fields
    internal const string RepositoryPage = "https://github.com/example-owner/CommunicationSimulator-Community";
    internal const int MaximumBytes = 1048576;
    private readonly Uri mAddress;
    private readonly HttpClient mClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    #endregion

    /// <summary>The catalog address: the one given, else the <c>CommunityCatalog</c> app setting, else the repository's published catalog.</summary>
    internal CommunityRepository(Uri? catalog = null)
    {
        mAddress = catalog ?? new Uri(ConfigurationManager.AppSettings["CommunityCatalog"] ?? "https://raw.githubusercontent.com/example-owner/CommunicationSimulator-Community/main/catalog.json");
    }

    internal async Task<Catalog> ReadCatalog(CancellationToken token)
    {
        using var response = await mClient.GetAsync(mAddress, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var document = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        return new Catalog { Address = mAddress, Versions = document["versions"]?.ToObject<List<Revision>>() ?? new List<Revision>() };
    }

    /// <summary>Downloads a revision's file and refuses it unless its SHA-256 is the catalog's.</summary>
    internal async Task<byte[]> Download(Catalog catalog, Revision revision, CancellationToken token)
    {
        using var response = await mClient.GetAsync(new Uri(catalog.Address, revision.File), token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        byte[] data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        using var sha = SHA256.Create();
        if (!string.Equals(Convert.ToHexString(sha.ComputeHash(data)), revision.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The downloaded file does not match the catalog's SHA-256 of revision " + revision.Version + ". It was not saved.");
        return data;
    }

    internal static bool ValidName(string name) => Regex.IsMatch(name ?? "", "\\A[a-z0-9](?:[a-z0-9-]{0,62}[a-z0-9])?\\z");

    /// <summary>The public copy of a saved simulator file: its saved AI conversation and AI preferences removed.</summary>
    internal static byte[] Prepare(byte[] original)
    {
        if (original.Length > MaximumBytes) throw new InvalidDataException("Sharing supports saved files up to 1 MiB.");
        var document = XDocument.Parse(Encoding.UTF8.GetString(original));
        document.Root!.Elements().Where(e => e.Name.LocalName == "AiConversation" || e.Name.LocalName.StartsWith("AI_", StringComparison.Ordinal)).Remove();
        return Encoding.UTF8.GetBytes(document.Declaration + Environment.NewLine + document.Root);
    }

    /// <summary>The new-issue page of the community repository and the description to paste into it.</summary>
    internal static (string url, string body) BrowserSubmission(string name, string comment, byte[]? prepared)
    {
        if (!ValidName(name) || prepared is null) throw new ArgumentException("A valid name and a prepared file are required.");
        string body = comment.Trim() + "\n\n```xml\n" + Encoding.UTF8.GetString(prepared) + "\n```\n";
        return (RepositoryPage + "/issues/new?title=" + Uri.EscapeDataString("Simulator: " + name), body);
    }

    public void Dispose() => mClient.Dispose();
}
