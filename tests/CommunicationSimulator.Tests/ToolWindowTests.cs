using Common_DataTypes;
using CommunicationSimulator;

public class ToolWindowTests
{
    static MessagePacket Packet(string text) => new MessagePacket { Data = System.Text.Encoding.ASCII.GetBytes(text) };

    [Fact]
    public void TracerPairsResponsesWithTheirCommandAndCountsRepeats()
    {
        var tracer = new CommandAndResponsesHandler();
        tracer.CurrentCommand = Packet("PING");
        tracer.CurrentResponse = Packet("PONG");
        tracer.CurrentCommand = Packet("PING");
        tracer.CurrentResponse = Packet("PONG");
        tracer.CurrentCommand = Packet("STATUS");
        tracer.CurrentCommand = Packet("PING");

        var rows = tracer.CommandsAndResponses.CommandsAndResponsesList;
        Assert.Equal(2, rows.Count);
        Assert.Equal(3, rows[0].command.count);
        Assert.Equal(2, Assert.Single(rows[0].responses).count);
        Assert.Equal(1, rows[1].command.UnansweredCount);
        Assert.Empty(rows[1].responses);
        Assert.Null(tracer.CurrentResponse);

        // Terminators come off only where the data holds them
        tracer.CurrentCommand = new MessagePacket { Data = [2, (byte)'G'], STX = [2], ETX = [3] };
        tracer.CurrentResponse = new MessagePacket { Data = [(byte)'O', (byte)'K'], STX = [2], ETX = [3] };
        Assert.Equal(new byte[] { (byte)'G' }, rows[2].command.DataWithoutTerminators());
        Assert.Equal(new byte[] { (byte)'O', (byte)'K' }, rows[2].responses[0].DataWithoutTerminators());
    }

    [Fact]
    public void TracerKeepsLockedEntriesWithinTheLimitAndOnClearAndRecordsNothingWhenDisabled()
    {
        var tracer = new CommandAndResponsesHandler { MaxStoredResponseCountDefault = 2 };
        tracer.CurrentCommand = Packet("READ");
        tracer.CurrentResponse = Packet("A");
        tracer.CommandsAndResponses.CommandsAndResponsesList[0].responses[0].locked = true;
        tracer.CurrentResponse = Packet("B");
        tracer.CurrentResponse = Packet("C");
        var responses = tracer.CommandsAndResponses.CommandsAndResponsesList[0].responses;
        Assert.Equal(new[] { "A", "C" }, responses.Select(r => System.Text.Encoding.ASCII.GetString(r.data)));

        tracer.CommandsAndResponses.CommandsAndResponsesList[0].command.locked = true;
        tracer.CurrentCommand = Packet("WRITE");
        tracer.Clear();
        var kept = Assert.Single(tracer.CommandsAndResponses.CommandsAndResponsesList);
        Assert.Equal("A", System.Text.Encoding.ASCII.GetString(Assert.Single(kept.responses).data));

        tracer.Enabled = false;
        tracer.CurrentCommand = Packet("IGNORED");
        Assert.Single(tracer.CommandsAndResponses.CommandsAndResponsesList);
    }

    [Fact]
    public void MessageWindowDropsTextWhilePaused()
    {
        using var window = new CommunicationsDockableWindow();
        window.AppendTextToLog("shown\n");
        window.PauseOutputWindowToolBarButton.PerformClick();
        window.AppendTextToLog("frozen\n");
        Assert.True(window.Paused);
        Assert.Equal("shown\n", window.OutputWindow.Text);
    }

    [Fact]
    public void CommandTypedIntoTheEditorShowsAndSendsFromTheSidebar()
    {
        var commands = new Common.DeviceCommands();
        using var editor = new Common_UI.DeviceCommandsEditorDockableWindow { DeviceCommands = commands };
        using var sidebar = new DeviceCommandsToolDockableWindow { Commands = commands };
        editor.Show();
        var grid = editor.Controls.OfType<DataGridView>().Single();
        grid.CurrentCell = grid["SendText", grid.NewRowIndex];
        grid.BeginEdit(true);
        grid.EditingControl.Text = "PING<13>";
        grid.CurrentCell = grid["Name", 0];
        grid.BeginEdit(true);
        grid.EditingControl.Text = "Ping";
        grid.CurrentCell = grid["SendText", grid.NewRowIndex];
        var button = sidebar.Controls[0].Controls.OfType<Button>().Single();
        Assert.Equal(("Ping", "PING<13>"), (button.Text, button.Tag));
    }
}
