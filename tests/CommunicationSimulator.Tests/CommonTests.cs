using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using CanCommunication;
using Common;
using Common_DataTypes;

namespace CommunicationSimulator.Tests;

public class CommonTests
{
    [Fact]
    public void SettingsRoundTripThroughTheProgramsXmlSerializer()
    {
        var settings = new CommunicationSimulatorSettings { Communication_Type = CommunicationType.TCP_Client, Receive_End_Mode = ReceiveTermMode.Timeout, Bracket_DataType = BracketDataType.Hex, TCP_Port = 4001 };
        settings.Autoresponses.Add(new AutoResponseLine { Mode = PatternMatchMode.RegEx, ReceivedMessagePattern = "^SET (\\d+)$", ResponseMessage = "OK", RegexVariableNames = "%Value%", StaticVariables = "%Mode%=1" });
        settings.Device_Commands.Add(new DeviceCommand { Name = "Ping", SendText = "PING<13>" });
        settings.CanBus.CanTxMessages.Add(new CanTxMessage { MessageId = "256x", Data = "01 02" });
        settings.Modbus_Client.Port = 1502;
        settings.Fdx_Server.Groups[0].InitialHex = "0102";

        var serializer = new XmlSerializer(settings.GetType());
        var xml = new StringWriter();
        serializer.Serialize(xml, settings);
        var loaded = (CommunicationSimulatorSettings)serializer.Deserialize(new StringReader(xml.ToString()));

        Assert.Contains("<Communication_Type>TCP_Client</Communication_Type>", xml.ToString()); // canonical name, not an alias
        Assert.Equal((CommunicationType.TCP_Client, ReceiveTermMode.Timeout, BracketDataType.Hex, 4001), (loaded.Communication_Type, loaded.Receive_End_Mode, loaded.Bracket_DataType, loaded.TCP_Port));
        Assert.Equal(("^SET (\\d+)$", "%Value%", "%Mode%=1"), (loaded.Autoresponses[0].ReceivedMessagePattern, loaded.Autoresponses[0].RegexVariableNames, loaded.Autoresponses[0].StaticVariables));
        Assert.Equal("PING<13>", loaded.Device_Commands[0].SendText);
        Assert.Equal("256x", loaded.CanBus.CanTxMessages[0].MessageId);
        Assert.Equal((1502, "0102"), (loaded.Modbus_Client.Port, loaded.Fdx_Server.Groups[0].InitialHex));
        Assert.Contains("SimulatorScripting", loaded.ScriptingCode.ScriptCode);
    }

    [Fact]
    public void ModbusOpcUaAndFdxSettingsRefuseBadInput()
    {
        new ModbusSettings().Validate();
        new OpcUaSettings().Validate(server: true);
        new FdxSettings().Validate();

        Assert.Throws<ArgumentException>(() => new ModbusSettings { Connection = ModbusConnection.RS485, Framing = ModbusFraming.TCP }.Validate());
        Assert.Throws<ArgumentException>(() => new ModbusSettings { Connection = ModbusConnection.RS232, Framing = ModbusFraming.RTU, DataBits = 7 }.Validate());
        Assert.Throws<ArgumentException>(() => new ModbusSettings { UnitId = 0, Connection = ModbusConnection.RS232, Framing = ModbusFraming.ASCII }.Validate());
        Assert.Throws<ArgumentException>(() => new OpcUaSettings { Endpoint = "http://localhost:4840" }.Validate(server: false));
        Assert.Throws<ArgumentException>(() => new OpcUaSettings { Username = "operator", Security = OpcUaSecurity.Sign }.Validate(server: false));
        Assert.Throws<ArgumentException>(() => new OpcUaSettings { Nodes = { new OpcUaNodeDefinition { Identifier = "Simulator" } } }.Validate(server: true));
        Assert.Throws<ArgumentException>(() => new FdxSettings { Groups = [new FdxGroup { Id = 1 }, new FdxGroup { Id = 1 }] }.Validate());
        Assert.Throws<FormatException>(() => new FdxSettings { Groups = [new FdxGroup { InitialHex = "0G" }] }.Validate());
        Assert.Throws<ArgumentException>(() => new FdxSettings { CycleMilliseconds = 5 }.Validate());
    }

    [Fact]
    public void UtilitiesConvertHexDecimalAndBracketCodes()
    {
        Assert.Equal(new byte[] { 1, 10, 255 }, Utilities.HexStringToByteArray("01 0A-ff"));
        Assert.Throws<FormatException>(() => Utilities.HexStringToByteArray("0G"));
        Assert.False(Utilities.HexStringCheckIfValid("123"));
        Assert.Equal("01 0A FF", Utilities.ByteArrayToHexString(new byte[] { 1, 10, 255 }));
        Assert.Equal(new byte[] { 1, 2, 255 }, Utilities.DecStringToByteArray("1, 2 255"));
        Assert.Throws<OverflowException>(() => Utilities.DecStringToByteArray("256"));

        Assert.Equal("\u0002A\r", Utilities.ReplaceBracketsInString("<02>A<13>", BracketDataType.Decimal));
        Assert.Equal(new byte[] { 13, 10 }, "<0D><0A>".BracketsToBytes(BracketDataType.Hex));
        Assert.Equal("<99x>", Utilities.ReplaceBracketsInString("<99x>", BracketDataType.Decimal)); // not a code: kept
        Assert.Equal("<0D><0A>", Utilities.ConvertBracketCodeBase("<13><10>", BracketDataType.Decimal, BracketDataType.Hex));
        Assert.Equal("<02>_", Utilities.ConvertBracketCodeBase("<STX>_", BracketDataType.Alphabetical, BracketDataType.Decimal));
        Assert.Equal("A<32>B<13>", Utilities.ReplaceWhitespaceWithBracketsInString("A B\r", BracketDataType.Decimal));
        Assert.Equal("A B<0D>", Utilities.ReplaceWhitespaceWithBracketsInString("A B\r", BracketDataType.HexSkipSpaces));

        Utilities.SimulatorVariablesReference = new SyncList<AutoResponseStaticVariable>();
        Utilities.SetSimulatorVariableValue("Voltage", "12");
        Utilities.SetSimulatorVariableValue("Reading", "V=%Voltage%");
        Assert.Equal("V=12 ok ", Utilities.ReplaceVariablesNameWithValues("%Reading% ok %Missing%"));
        Assert.Equal("12", Utilities.ReplaceSpecialCommandsInString(Utilities.ReplaceVariablesNameWithValues("%RandomIntegerBand(%Voltage%,0,1)%"))); // upper limit exclusive
    }

    [Fact]
    public void SyncListReportsAddedItemsAndChangedValues()
    {
        var list = new SyncList<AutoResponseStaticVariable>();
        var changes = new List<(ListChangedType, string)>();
        list.ListChanged += (s, e) => changes.Add((e.ListChangedType, e.PropertyDescriptor?.Name));
        Utilities.SimulatorVariablesReference = list;

        Utilities.SetSimulatorVariableValue("Count", "1");
        Utilities.SetSimulatorVariableValue("Count", "2");

        Assert.Equal(new[] { (ListChangedType.ItemAdded, (string)null), (ListChangedType.ItemChanged, "Value") }, changes);
    }

    [Fact]
    public void PropertyGridShowsTheCategoriesMadeBrowsableForTheCommunicationType()
    {
        var settings = new CommunicationSimulatorSettings { Communication_Type = CommunicationType.Modbus_Server };
        foreach (PropertyDescriptor pd in TypeDescriptor.GetProperties(typeof(CommunicationSimulatorSettings)))
            settings.m_dctd.GetProperty(pd.Name).SetIsBrowsable(pd.Category == "Simulator Settings" || pd.Category == "Modbus Settings" && settings.ShowModbusProperty(pd.Name));
        using var grid = new PropertyGrid { SelectedObject = settings };

        GridItem root = grid.SelectedGridItem;
        while (root.Parent != null) root = root.Parent;
        var shown = root.GridItems.Cast<GridItem>().ToDictionary(c => c.Label, c => c.GridItems.Cast<GridItem>().Select(p => p.Label).ToList());

        Assert.Equal(new[] { "Modbus Settings", "Simulator Settings" }, shown.Keys.OrderBy(k => k));
        Assert.Contains("Modbus table size", shown["Modbus Settings"]);
        Assert.DoesNotContain("Modbus poll interval (ms)", shown["Modbus Settings"]); // client only
    }

    [Fact]
    public void ScriptCommandRunsOnlyAUniqueLiteralCall()
    {
        var script = new ScriptStub();
        Assert.False(ScriptCommand.TryInvoke("PING<13>", script, out _));
        Assert.True(ScriptCommand.TryInvoke("Script.Set(\"a\\\"b\", 3, true, null)", script, out string failure));
        Assert.Null(failure);
        Assert.Equal("a\"b3True", script.Last);
        Assert.True(ScriptCommand.TryInvoke("Script.Set(\"a\")", script, out failure));
        Assert.Contains("no public synchronous function", failure);
        Assert.True(ScriptCommand.TryInvoke("Script.Set(x + 1, 3, true, null)", script, out failure));
        Assert.NotNull(failure);
    }

    public class ScriptStub
    {
        public string Last;
        public void Set(string text, int count, bool flag, object nothing) => Last = text + count + flag + (nothing ?? "");
    }

    [Fact]
    public void MultimediaTimerRepeatsWhenPeriodicAndFiresOnceWhenOneShot()
    {
        int periodic = 0, once = 0;
        var repeating = new Multimedia.Timer { Period = 10 };
        var single = new Multimedia.Timer { Period = 10, Mode = Multimedia.TimerMode.OneShot };
        repeating.Tick += (s, e) => periodic++;
        single.Tick += (s, e) => once++;
        repeating.Start(); single.Start();
        for (int waited = 0; (periodic < 3 || once < 1) && waited < 5000; waited += 50) Thread.Sleep(50);
        repeating.Stop();
        Assert.True(periodic >= 3, "periodic ticks: " + periodic);
        Assert.Equal(1, once);
        Assert.False(single.IsRunning);
    }
}
