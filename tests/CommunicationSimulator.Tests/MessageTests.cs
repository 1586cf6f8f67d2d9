using System.CodeDom.Compiler;
using System.Text;
using Common;
using Common_DataTypes;
using FilterHandlerSystem;
using MessageHandlerSystem;
using ScriptingHandlerSystem;
using SequenceHandlerSystem;
using Source = CommunicationsHandlerSystem.CommunicationsHandler.MessageSource;

namespace CommunicationSimulator.Tests;

/// <summary>Run alone: the tests share the static simulator variable list and output-window event with other classes.</summary>
[CollectionDefinition(nameof(MessageTests), DisableParallelization = true)]
public class MessageTestsCollection { }

/// <summary>Auto responses, scripts, filters and sequences, joined as the main window joins them.</summary>
[Collection(nameof(MessageTests))]
public class MessageTests
{
    static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");
    static readonly string Template = new CommunicationSimulatorSettings().ScriptingCode.ScriptCode;
    static readonly Lazy<object> TemplateScript = new(() => ScriptingHelpers.CompileAndCreateScript(Template, "SimulatorScripting", false, Path.GetTempPath()).CompiledAssembly);

    static MessagePacket Packet(string text) => new() { Data = Latin1.GetBytes(text), DataPacket = new DataPacket(), TimeStamp = DateTime.Now };

    /// <summary>A message handler sharing the simulator's variable list, with a compiled script (the default template unless given).</summary>
    static MessageHandler Handler(object script = null)
    {
        Utilities.SimulatorVariablesReference = new SyncList<AutoResponseStaticVariable>();
        return new MessageHandler(BracketDataType.Decimal) { LocalVariables = Utilities.SimulatorVariablesReference, CompiledScript = script ?? TemplateScript.Value };
    }

    static string AutoRespond(MessageHandler handler, MessagePacket packet)
    {
        byte[] response = handler.CheckForAutoResponse(packet.Data, packet, BracketDataType.Decimal, SendBoxConverter.Ascii);
        response = handler.PostAutoResponseHandlerViaScript(response);
        return response == null ? null : Latin1.GetString(response);
    }

    static void WaitFor(Func<bool> condition, int milliseconds = 5000)
    {
        var until = DateTime.Now.AddMilliseconds(milliseconds);
        while (!condition() && DateTime.Now < until) Thread.Sleep(10);
    }

    [Theory]
    [InlineData("PING", "PONG\r")]
    [InlineData("GET TEMP", "TEMP=21")]
    [InlineData("AN ALARM", "ACK 7")]
    [InlineData("SET 42", "OK 42")]
    [InlineData("HELLO", "ERR")]
    public void AutoResponseLineOfEachModeAnswersWithTokensAndVariablesReplaced(string received, string expected)
    {
        var handler = Handler();
        handler.SetVariableValue("Temp", "21");
        handler.AutoResponseLines = new AutoResponseLines
        {
            new() { Mode = PatternMatchMode.Exact, ReceivedMessagePattern = "PING", ResponseMessage = "PONG<13>" },
            new() { Mode = PatternMatchMode.StartsWith, ReceivedMessagePattern = "GET ", ResponseMessage = "TEMP=%Temp%" },
            new() { Mode = PatternMatchMode.Contains, ReceivedMessagePattern = "ALARM", ResponseMessage = "ACK %Count%", StaticVariables = "%Count%=7" },
            new() { Mode = PatternMatchMode.RegEx, ReceivedMessagePattern = @"SET (\d+)", ResponseMessage = "OK %Temp%", RegexVariableNames = "%Temp%" },
            new() { Mode = PatternMatchMode.NoMatchResponse, ResponseMessage = "ERR" },
        };
        Assert.Equal(expected, AutoRespond(handler, Packet(received)));
    }

    [Fact]
    public void HexModeSkipsARuleWhosePatternIsNotHexAndAnswersFromTheNext()
    {
        var handler = Handler();
        handler.AutoResponseLines = new AutoResponseLines
        {
            new() { Mode = PatternMatchMode.Exact, ReceivedMessagePattern = "PING", ResponseMessage = "00" },
            new() { Mode = PatternMatchMode.Exact, ReceivedMessagePattern = "01 02", ResponseMessage = "4F 4B" },
        };
        var packet = new MessagePacket { Data = [1, 2], DataPacket = new DataPacket() };
        Assert.Equal("OK", Latin1.GetString(handler.CheckForAutoResponse(packet.Data, packet, BracketDataType.Decimal, SendBoxConverter.Hex)));
    }

    [Fact]
    public void ScriptHooksChangeWhatIsReceivedAndSent()
    {
        string code = Template
            .Replace("return messagePacket; ", "messagePacket.Data = Helpers.StringToByteArray(Helpers.ByteArrayToString(messagePacket.Data).ToUpper()); return messagePacket;")
            .Replace("return Helpers.StringToByteArray(text);", "return Helpers.StringToByteArray(\"[\" + text + \"]\");");
        CompilerResult result = ScriptingHelpers.CompileAndCreateScript(code, "SimulatorScripting", false, Path.GetTempPath());
        Assert.False(result.CompilerResults.Errors.HasErrors);
        var handler = Handler(result.CompiledAssembly);
        handler.AutoResponseLines = new AutoResponseLines { new() { Mode = PatternMatchMode.Exact, ReceivedMessagePattern = "PING", ResponseMessage = "PONG" } };

        Assert.Equal("PONG", AutoRespond(handler, handler.MessageReceivedScript(Packet("ping"))));
        Assert.Equal("[abc]", Latin1.GetString(handler.SendBoxConverterViaScript("abc")));
    }

    [Fact]
    public void CompileErrorIsReportedWithItsLine()
    {
        CompilerResult result = ScriptingHelpers.CompileAndCreateScript("class SimulatorScripting\n{\n    int x = \"text\";\n}", "SimulatorScripting", false, Path.GetTempPath());
        CompilerError error = Assert.Single(result.CompilerResults.Errors.Cast<CompilerError>(), e => !e.IsWarning);
        Assert.Equal((3, "CS0029"), (error.Line, error.ErrorNumber));
        Assert.Null(result.CompiledAssembly);
    }

    [Fact]
    public void DefaultTemplateAndExampleScriptCompileAndRun()
    {
        string root = Path.GetDirectoryName(typeof(MessageTests).Assembly.Location);
        while (!Directory.Exists(Path.Combine(root, "CommunicationSimulator", "example_scripts"))) root = Path.GetDirectoryName(root);
        foreach (string code in new[] { Template, File.ReadAllText(Path.Combine(root, "CommunicationSimulator", "example_scripts", "Simulator", "Simulator.cs")) })
        {
            CompilerResults results = ScriptingHelpers.CompileScript(code, true, Path.GetTempPath());
            Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>()));
            var script = (IMessageWindowConverters)ScriptingHelpers.CreateScriptInstance(results, "SimulatorScripting");
            Assert.Equal("ab / 61-62 / Length:2", script.MessageWindowConverter(new byte[] { 0x61, 0x62 }));
        }
    }

    [Theory]
    [InlineData(FilterSystemMode.Whitelist, "ERR 5", false)]
    [InlineData(FilterSystemMode.Whitelist, "OK", true)]
    [InlineData(FilterSystemMode.Blacklist, "ERR 5", true)]
    [InlineData(FilterSystemMode.Blacklist, "T12 OK", true)]
    [InlineData(FilterSystemMode.Blacklist, "OK", false)]
    public void FilterMarksMessagesByMode(FilterSystemMode mode, string message, bool filtered)
    {
        var rules = new FilterRuleLines
        {
            new() { Mode = PatternMatchMode.Contains, MatchPattern = "ERR" },
            new() { Mode = PatternMatchMode.RegEx, MatchPattern = @"^T\d+" },
            new() { Mode = PatternMatchMode.Exact, MatchPattern = "OK", Disable = true },
        };
        var filter = new FilterHandler(mode, rules, Handler());
        Assert.Equal(filtered, filter.Filter(Packet(message), BracketDataType.Decimal, Source.Remote, true).MarkAsFiltered);
        Assert.False(filter.Filter(Packet(message), BracketDataType.Decimal, Source.Remote, false).MarkAsFiltered);
    }

    [Fact]
    public void FilterTypedIntoTheGridsNewRowIsAppliedAndAnUntypedNewRowIsNot()
    {
        using var window = new EditFiltersDockableWindow();
        FilterRuleLines applied = null;
        window.ChangesApplied += (_, _, rules) => applied = rules;
        window.Show();
        var grid = window.Controls.OfType<DataGridView>().Single();
        var apply = window.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().Single(i => i.Text == "Apply");
        grid.CurrentCell = grid[1, grid.NewRowIndex]; // entered, nothing typed
        apply.PerformClick();
        Assert.Empty(applied);
        grid.BeginEdit(true);
        grid.EditingControl.Text = "ERR";
        grid.CurrentCell = grid[2, 0]; // Tab
        grid.CurrentCell = grid[1, grid.NewRowIndex]; // Enter into the next new row
        apply.PerformClick();
        Assert.Equal("ERR", Assert.Single(applied).MatchPattern);
        foreach (string pattern in new[] { "WARN", "OK" }) // the last one typed while an edit of row 1 is still open
        {
            grid.CurrentCell = grid[1, 0];
            grid.BeginEdit(true);
            grid.CurrentCell = grid[1, grid.NewRowIndex];
            grid.BeginEdit(true);
            grid.EditingControl.Text = pattern;
            grid.CurrentCell = grid[2, grid.NewRowIndex - 1];
        }
        apply.PerformClick();
        Assert.Equal(new[] { "ERR", "WARN", "OK" }, applied.Select(r => r.MatchPattern));
    }

    [Theory]
    [InlineData("VAL=42", "READ|HIGH 42", "END OF SEQUENCE")]
    [InlineData("VAL=3", "READ", "TIMEOUT-STOP")]
    public void SequenceSendsWaitsForReplyBranchesOnVariableAndTimesOut(string reply, string expectedSends, string expectedMessage)
    {
        var lines = new SequenceLines
        {
            new() { Mode = SequenceLineMode.Send, Command = "READ" },
            new() { Mode = SequenceLineMode.Wait_ResponseRegExMatch, Command = @"VAL=(\d+)", Arguments = "%v%", Timeout = "3000" },
            new() { Mode = SequenceLineMode.IfVarGreaterThan, Command = "v", Arguments = "10", IfPassGoto = "5", IfFailGoto = "4" },
            new() { Mode = SequenceLineMode.Wait_ResponseExact, Command = "NEVER", Timeout = "200" },
            new() { Mode = SequenceLineMode.Send, Command = "HIGH %v%" },
        };
        var sent = new List<string>();
        var messages = new List<string>();
        var sequencer = new SequenceHandler { MessageHandler = Handler(), CommunicationSimulatorSettings = new CommunicationSimulatorSettings { Bracket_DataType = BracketDataType.Decimal } };
        sequencer.Sequences = new Sequences { new Sequence { Name = "Test", SequenceLines = lines } };
        sequencer.SendMessageEvent += (bytes, _) => { lock (sent) sent.Add(Latin1.GetString(bytes)); };
        Utilities.WriteToOutputWindowEventHandler output = m => { lock (messages) messages.Add(m); };
        Utilities.WriteToOutputWindowEvent += output;
        try
        {
            sequencer.StartSequence(0);
            WaitFor(() => sent.Count == 1);
            Thread.Sleep(200);
            sequencer.ReceivedMessage(Packet(reply), BracketDataType.Decimal, Source.Remote);
            WaitFor(() => messages.Any(m => m.Contains(expectedMessage)));
            Assert.Equal(expectedSends, string.Join("|", sent));
            Assert.Contains(messages, m => m.Contains(expectedMessage));
        }
        finally
        {
            Utilities.WriteToOutputWindowEvent -= output;
            sequencer.StopSequence();
        }
    }

    [Fact]
    public void StoppedSequenceIgnoresTheReplyItWasWaitingFor()
    {
        var sent = new List<string>();
        var sequencer = new SequenceHandler { MessageHandler = Handler(), CommunicationSimulatorSettings = new CommunicationSimulatorSettings { Bracket_DataType = BracketDataType.Decimal } };
        sequencer.Sequences = new Sequences { new Sequence { Name = "Test", SequenceLines = new SequenceLines
        {
            new() { Mode = SequenceLineMode.Wait_ResponseContains, Command = "GO", Timeout = "5000" },
            new() { Mode = SequenceLineMode.Send, Command = "DONE" },
        } } };
        sequencer.SendMessageEvent += (bytes, _) => { lock (sent) sent.Add(Latin1.GetString(bytes)); };
        sequencer.StartSequence(0);
        Thread.Sleep(200);
        sequencer.StopSequence();
        sequencer.ReceivedMessage(Packet("GO"), BracketDataType.Decimal, Source.Remote);
        Thread.Sleep(300);
        lock (sent) Assert.Empty(sent);
    }
}
