using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Common_DataTypes;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig.Writer;

namespace CommunicationSimulator.Tests;

public class AiTests
{
    static readonly string address = StandInServers.Http.Address(StandInServers.AiProviders.Start(), "http");

    public AiTests() => AiProviderClient.BaseUrl = address;

    static (AiAgentWindow, AiAgentTools, CommunicationSimulatorSettings) Agent(AiAgentProvider provider, bool mcp = false)
    {
        var settings = new CommunicationSimulatorSettings { AI_Provider = provider, AI_Model = "stand-in", AI_ApiKey = "key", AI_RememberKey = false, AI_AllowMcp = mcp };
        string script = "";
        var tools = new AiAgentTools(() => settings, () => script, code => script = code, () => { }, () => false);
        var context = SynchronizationContext.Current; // a new control installs a WinForms context that needs a message loop
        var window = new AiAgentWindow(tools, () => settings);
        SynchronizationContext.SetSynchronizationContext(context);
        return (window, tools, settings);
    }

    [Theory]
    [InlineData(AiAgentProvider.ChatGPT)]
    [InlineData(AiAgentProvider.Claude)]
    [InlineData(AiAgentProvider.Grok)]
    [InlineData(AiAgentProvider.Gemini)]
    public async Task AChatRoundReadsTheContextAndAProposalIsAppliedUndoneAndTheConversationRestored(AiAgentProvider provider)
    {
        var (window, tools, settings) = Agent(provider);
        using (window)
        {
            Assert.Equal("Echo: hello", await window.SendAsync("hello"));
            string context = await window.SendAsync("call read_context");
            Assert.StartsWith("Tool result: {\"truncated\":false,\"context\":{\"settings\":[", context);
            await window.SendAsync("call propose_settings {\"summary\":\"rename\",\"changes\":[{\"name\":\"UDP_Multicast_Nickname\",\"value\":\"Agent\"}]}");
            var proposal = Assert.Single(tools.Pending);
            Assert.Equal("Multicast", settings.UDP_Multicast_Nickname);
            window.Review(proposal, true);
            Assert.Equal("Agent", settings.UDP_Multicast_Nickname);
            Assert.True(tools.CanUndo);
            window.Undo();
            Assert.Equal("Multicast", settings.UDP_Multicast_Nickname);

            var state = window.CaptureConversation();
            Assert.Equal(provider.ToString(), state.Provider);
            window.RestoreConversation(state);
            Assert.Equal(state.HistoryJson, window.CaptureConversation().HistoryJson);
            Assert.Equal(state.TranscriptJson, window.CaptureConversation().TranscriptJson);
        }
    }

    [Fact]
    public async Task ModelListsFollowEachProvidersPagesFiltersAndRecommendations()
    {
        var (window, _, settings) = Agent(AiAgentProvider.ChatGPT);
        using (window)
        {
            Assert.Equal(new[] { "gpt-stand-in" }, await window.GetModelsAsync(CancellationToken.None));
            settings.AI_Provider = AiAgentProvider.Claude;
            Assert.Equal(new[] { "claude-stand-in-a", "claude-stand-in-b" }, await window.GetModelsAsync(CancellationToken.None));
            settings.AI_Provider = AiAgentProvider.Gemini;
            Assert.Equal(new[] { "gemini-stand-in" }, await window.GetModelsAsync(CancellationToken.None));
        }
    }

    [Fact]
    public async Task AnErrorReplyNamesTheCauseAndARateLimitIsRetriedAfterItsDelay()
    {
        var delays = new List<TimeSpan>();
        var progress = new List<string>();
        using var client = new AiProviderClient(null, (delay, _) => { delays.Add(delay); return Task.CompletedTask; });
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.ChatAsync(AiAgentProvider.ChatGPT, "m", "invalid", "hi", false, null, CancellationToken.None));
        Assert.Contains("HTTP 401. Check your API key.", error.Message);
        Assert.Contains("Request ID: req-stand-in-401", error.Message);
        Assert.Equal("Echo: rate limit me", await client.ChatAsync(AiAgentProvider.Claude, "m", "key", "rate limit me", false, null, CancellationToken.None, progress: progress.Add));
        Assert.Equal(new[] { TimeSpan.FromSeconds(2) }, delays);
        Assert.Contains(progress, p => p.StartsWith("Claude returned HTTP 429. Retrying in 2 seconds (1/3)"));
    }

    [Fact]
    public async Task AnAttachedPdfIsSearchedBySearchDocuments()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
        builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText("VSET sets the output voltage", 12, new UglyToad.PdfPig.Core.PdfPoint(40, 700), font);
        string path = Path.Combine(Path.GetTempPath(), "manual-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(path, builder.Build());
        var (window, _, _) = Agent(AiAgentProvider.ChatGPT);
        using (window)
        {
            window.AddAttachments(new[] { path });
            var result = JObject.Parse((await window.SendAsync("call search_documents {\"query\":\"voltage\"}")).Substring("Tool result: ".Length));
            var hit = Assert.Single(result["results"]);
            Assert.Equal((Path.GetFileName(path), 1), ((string)hit["filename"], (int)hit["page"]));
            Assert.Contains("VSET sets the output voltage", (string)hit["snippet"]);
        }
        File.Delete(path);
    }

    [Fact]
    public async Task TheMcpBridgeListsTheToolsAndCallsThemOverItsPipe()
    {
        var (window, _, _) = Agent(AiAgentProvider.ChatGPT, mcp: true);
        using (window)
        using (var pipe = new NamedPipeClientStream(".", AiAgentWindow.McpPipeName, PipeDirection.InOut))
        {
            pipe.Connect(5000);
            var reader = new StreamReader(pipe);
            var writer = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
            async Task<JObject> Ask(int id, string method, JObject parameters)
            {
                await writer.WriteLineAsync(new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters }.ToString(Newtonsoft.Json.Formatting.None));
                return (JObject)JObject.Parse(await reader.ReadLineAsync())["result"];
            }
            Assert.Equal("CommunicationSimulator", (string)(await Ask(1, "initialize", new JObject()))["serverInfo"]["name"]);
            Assert.Contains((await Ask(2, "tools/list", new JObject()))["tools"], t => (string)t["name"] == "read_context");
            var call = await Ask(3, "tools/call", new JObject { ["name"] = "read_auto_response_reference", ["arguments"] = new JObject() });
            Assert.False((bool)call["isError"]);
            Assert.Contains("RegEx", (string)call["content"][0]["text"]);
        }
    }
}
