using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunicationSimulator;

namespace CommunicationSimulator.Tests;

public class MiscTests
{
    static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "misc-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public async Task CommunityCatalogListsRevisionsAndRefusesADownloadWhoseHashDoesNotMatch()
    {
        string folder = TempFolder(), revisions = Directory.CreateDirectory(Path.Combine(folder, "alice", "pump")).FullName;
        File.WriteAllText(Path.Combine(revisions, "1.simulator"), "<a/>");
        File.WriteAllText(Path.Combine(revisions, "2.simulator"), "<b/>");
        File.WriteAllText(Path.Combine(revisions, "2.txt"), "second");
        var server = StandInServers.Community.Start(folder);
        try
        {
            using var repository = new CommunityRepository(new Uri(StandInServers.Http.Address(server, "http") + "catalog.json"));
            var catalog = await repository.ReadCatalog(CancellationToken.None);
            var latest = catalog.Versions.OrderBy(v => v.Version).Last();
            Assert.Equal(new[] { 1, 2 }, catalog.Versions.Where(v => v.Key == "alice/pump").Select(v => v.Version).OrderBy(v => v));
            Assert.Equal(("pump", "alice", "second"), (latest.Name, latest.Author, latest.Comment));
            Assert.Equal("<b/>", Encoding.UTF8.GetString(await repository.Download(catalog, latest, CancellationToken.None)));
            File.WriteAllText(Path.Combine(revisions, "2.simulator"), "<changed/>");
            await Assert.ThrowsAsync<InvalidDataException>(() => repository.Download(catalog, latest, CancellationToken.None));
        }
        finally { server.Stop(); Directory.Delete(folder, true); }
    }

    [Fact]
    public void PrepareRemovesAiDataAndRefusesAFileOverItsLimit()
    {
        byte[] saved = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><Settings><AI_Model>m</AI_Model><AiConversation>x</AiConversation><Baud>9600</Baud></Settings>");
        string prepared = Encoding.UTF8.GetString(CommunityRepository.Prepare(saved));
        Assert.Contains("<Baud>9600</Baud>", prepared);
        Assert.DoesNotContain("AI_Model", prepared);
        Assert.DoesNotContain("AiConversation", prepared);
        Assert.Throws<InvalidDataException>(() => CommunityRepository.Prepare(new byte[1048577]));
        Assert.True(CommunityRepository.ValidName("pump-2"));
        Assert.False(CommunityRepository.ValidName("Pump 2"));
    }

    static string Manifest(string published, string extra = "") =>
        "{\"schemaVersion\":1,\"product\":\"CommunicationSimulator\",\"channel\":\"stable\",\"platform\":\"windows\",\"architecture\":\"x64\"," +
        "\"packageType\":\"zip\",\"updateProtocolVersion\":1,\"installMode\":\"manual-zip\",\"version\":\"2.0.0.1\",\"publishedAt\":\"" + published + "\"," +
        "\"sizeBytes\":22,\"sha256\":\"" + new string('a', 64) + "\",\"manualUpgradeUrl\":\"https://127.0.0.1/\"," +
        "\"downloadUrl\":\"https://127.0.0.1/package.zip\",\"releaseNotesUrl\":\"https://127.0.0.1/notes.html\"" + extra + "}";

    [Fact]
    public void UpdateCheckParseAcceptsAGoodManifestAndRefusesADuplicateKeyAndAFutureDate()
    {
        var result = UpdateCheck.Parse(Encoding.UTF8.GetBytes(Manifest("2024-05-01T10:00:00Z")), new Version(1, 0, 0, 0));
        Assert.True(result.IsNewer);
        Assert.Equal(new Version(2, 0, 0, 1), result.Version);
        Assert.Equal("https://127.0.0.1/package.zip", result.DownloadUrl.AbsoluteUri);
        Assert.Throws<FormatException>(() => UpdateCheck.Parse(Encoding.UTF8.GetBytes(Manifest("2024-05-01T10:00:00Z", ",\"version\":\"3.0.0.0\"")), new Version(1, 0, 0, 0)));
        string future = DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-ddTHH:mm:ssZ");
        Assert.Throws<FormatException>(() => UpdateCheck.Parse(Encoding.UTF8.GetBytes(Manifest(future)), new Version(1, 0, 0, 0)));
    }

    [Fact]
    public async Task DiagnosticLogWritesAndRotates()
    {
        string folder = TempFolder();
        DiagnosticLog.Start(folder);
        DiagnosticLog.Write("WARN", "Tests", "hello");
        await DiagnosticLog.StopAsync();
        Assert.False(DiagnosticLog.Enabled);
        Assert.Contains("WARN Tests hello", File.ReadAllText(Directory.GetFiles(folder).Single()));

        string rotating = TempFolder();
        using (var writer = new DiagnosticWriter(rotating, maxFiles: 2, rotateBytes: 100))
            for (int i = 0; i < 5; i++) writer.Append("line " + i + new string('.', 60));
        var files = Directory.GetFiles(rotating).Select(File.ReadAllText).ToArray();
        Assert.Equal(2, files.Length);
        Assert.Contains(files, text => text.StartsWith("line 4"));
        Directory.Delete(folder, true); Directory.Delete(rotating, true);
    }
}
