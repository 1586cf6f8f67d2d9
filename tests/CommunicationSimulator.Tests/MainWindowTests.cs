using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Common;
using Common_DataTypes;
using CommunicationSimulator;
using WeifenLuo.WinFormsUI.Docking;

[CollectionDefinition(nameof(MainWindowTests), DisableParallelization = true)]
public class MainWindowTestsCollection : ICollectionFixture<MainWindowTests.Window> { }

/// <summary>The main window as Main runs it: ChromeForm in Application.Run on an STA thread; the tests act through Invoke.</summary>
[Collection(nameof(MainWindowTests))]
public class MainWindowTests
{
    public sealed class Window : IDisposable
    {
        public ChromeForm Form;
        readonly Thread thread;

        public Window()
        {
            foreach (var state in new[] { "CommunicationsSimulatorDesktop.settings", "CommunicationsSimulatorLocalInstance.settings" })
                File.Delete(Path.GetDirectoryName(Application.ExecutablePath) + "\\" + state); // left by an earlier run beside the test host
            var shown = new ManualResetEventSlim();
            Exception error = null;
            thread = new Thread(() => { try { Form = new ChromeForm(); Form.Shown += (s, e) => shown.Set(); Application.Run(Form); } catch (Exception e) { error = e; shown.Set(); } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(shown.Wait(120000), "the main window did not open");
            Assert.Null(error);
        }

        public void Dispose()
        {
            // the FDX and PROFINET windows mark the settings changed on every disconnect: close past the save prompt
            Ui(() => { typeof(ChromeForm).GetField("closeDecisionAccepted", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, true); Form.Close(); });
            thread.Join(30000);
        }

        public T Ui<T>(Func<T> action) => (T)Form.Invoke(action);
        public void Ui(Action action) => Form.Invoke(action);
        public object Field(string name) => typeof(ChromeForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        public object Call(string name, params object[] args) =>
            typeof(ChromeForm).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(Form, args);
        public CommunicationSimulatorSettings Settings => (CommunicationSimulatorSettings)Field("mSimulatorSettings");
        public CommunicationsDockableWindow Messages => (CommunicationsDockableWindow)Field("mCommunicationsDockableWindow");
        public ToolStripItem Item(string text) => ((ToolStripSplitButton)Field("toolStripSplitButton1")).DropDownItems.Cast<ToolStripItem>().First(i => i.Text == text);
    }

    readonly Window w;
    public MainWindowTests(Window window) { w = window; w.Ui(() => { w.Call("ClearDirtyFlag"); w.Call("toolStripButton_NewFile_Click", null, null); }); }

    static void WaitFor(Func<bool> condition, string what)
    {
        for (var end = DateTime.UtcNow.AddSeconds(20); !condition(); Thread.Sleep(50))
            Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
    }

    [Fact]
    public void OpensWithItsDockedWindows()
    {
        w.Ui(() =>
        {
            Assert.Equal("New - Communication Simulator", w.Form.Text);
            Assert.Equal(DockState.Document, w.Messages.DockState);
            Assert.Equal(DockState.DockRight, ((DockContent)w.Field("mPropertyDockableWindow")).DockState);
            Assert.False(((DockContent)w.Field("mAiAgentWindow")).IsHidden);
            Assert.Same(w.Settings, ((PropertyGrid)w.Field("mSimulatorSettingsPropertyGrid")).SelectedObject);
        });
    }

    [Fact]
    public void SavedSimulatorFileOpensWithItsSettings()
    {
        string path = Path.Combine(Path.GetTempPath(), "MainWindowTests-" + Guid.NewGuid().ToString("N") + ".Simulator");
        try
        {
            w.Ui(() =>
            {
                w.Settings.Communication_Type = CommunicationType.TCP_Client;
                w.Settings.TCP_Port = 4321;
                w.Settings.Notes = "kept";
                w.Settings.Autoresponses.Add(new AutoResponseLine { Mode = PatternMatchMode.Exact, ReceivedMessagePattern = "PING", ResponseMessage = "PONG" });
                typeof(ChromeForm).GetField("mCurrentFullPathForSimulator", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(w.Form, path);
                w.Call("toolStripButton_Save_Click", "Save", null);
                w.Call("toolStripButton_NewFile_Click", null, null);
                Assert.Equal(CommunicationType.Serial_Sniffer, w.Settings.Communication_Type);
                Assert.True((bool)w.Call("LoadSimulatorFile", path));
                Assert.Equal(CommunicationType.TCP_Client, w.Settings.Communication_Type);
                Assert.Equal(4321, w.Settings.TCP_Port);
                Assert.Equal("PONG", w.Settings.Autoresponses.Single().ResponseMessage);
                Assert.Contains("kept", w.Messages.OutputWindow.Text);
                Assert.StartsWith(Path.GetFileNameWithoutExtension(path) + " - ", w.Form.Text);
            });
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void TcpServerShowsAClientsLineAndAutoRespondsToIt()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        w.Ui(() =>
        {
            w.Settings.Communication_Type = CommunicationType.TCP_Server;
            w.Settings.TCP_Port = port;
            w.Settings.Auto_Respond = true;
            w.Settings.Autoresponses.Add(new AutoResponseLine { Mode = PatternMatchMode.Exact, ReceivedMessagePattern = "PING", ResponseMessage = "PONG" });
            w.Call("SetupGUIBinding");
            ((ToolStripButton)w.Field("toolStripButtonOpenConnect")).PerformClick();
        });
        try
        {
            using var client = new TcpClient();
            WaitFor(() => { try { client.Connect(IPAddress.Loopback, port); return true; } catch (SocketException) { return false; } }, "the listener");
            var stream = client.GetStream();
            stream.ReadTimeout = 20000;
            stream.Write(new byte[] { (byte)'P', (byte)'I', (byte)'N', (byte)'G', 13 }, 0, 5);
            var answer = new byte[5];
            for (int read = 0; read < answer.Length;) read += stream.Read(answer, read, answer.Length - read);
            Assert.Equal("PONG\r", System.Text.Encoding.ASCII.GetString(answer));
            WaitFor(() => w.Ui(() => w.Messages.OutputWindow.Text.Contains("PING") && w.Messages.OutputWindow.Text.Contains("PONG")), "the message window");
            Assert.True(w.Ui(() => w.Messages.SendButton.Enabled));
        }
        finally { w.Ui(() => ((ToolStripButton)w.Field("toolStripButtonCloseDisconnect")).PerformClick()); }
    }

    [Theory]
    [InlineData("FDX Client", CommunicationType.FDX_Client, "Fdx_Host", "FdxWindow")]
    [InlineData("PROFINET Device", CommunicationType.PROFINET_Server, "Profinet_StationName", "ProfinetWindow")]
    [InlineData("Modbus Server", CommunicationType.Modbus_Server, "Modbus_Port", "ModbusWindow")]
    [InlineData("OPC UA Client", CommunicationType.OPC_UA_Client, "OpcUa_Endpoint", "OpcUaWindow")]
    [InlineData("EtherCAT Sniffer", CommunicationType.EtherCAT_Sniffer, "EtherCAT_Sniffer_ESI_Folder", "EtherCatSnifferWindow")]
    public void WindowMenuSwitchesTheModeAndShowsItsSettingsAndWindow(string menu, CommunicationType mode, string setting, string window)
    {
        w.Ui(() =>
        {
            w.Item(menu).PerformClick();
            Assert.Equal(mode, w.Settings.EffectiveCommunicationType);
            Assert.True(w.Settings.m_dctd.GetProperty(setting).IsBrowsable);
            Assert.False(w.Settings.m_dctd.GetProperty("TCP_Port").IsBrowsable);
            Assert.Contains(((DockPanel)w.Field("dockPanel1")).Contents.OfType<DockContent>(), c => c.GetType().Name == window && !c.IsHidden);
        });
    }

    [Theory] // (Modbus too in the program; here Mono's WinForms posts the Modbus window's await to the thread of the Modbus tests' windows)
    [InlineData("FDX Server", "Fdx_Port", "FdxActive")]
    [InlineData("PROFINET Device", "Profinet_TestPort", "ProfinetActive")]
    public void ToolbarConnectAndDisconnectShowAndStopAWindowsSession(string menu, string setting, string active)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        ToolStripItem connect = null, disconnect = null;
        w.Ui(() =>
        {
            w.Item(menu).PerformClick();
            typeof(CommunicationSimulatorSettings).GetProperty(setting).SetValue(w.Settings, port);
            (connect, disconnect) = ((ToolStripItem)w.Field("toolStripButtonOpenConnect"), (ToolStripItem)w.Field("toolStripButtonCloseDisconnect"));
            connect.PerformClick();
        });
        WaitFor(() => w.Ui(() => disconnect.Enabled && !connect.Enabled), "Disconnect enabled");
        w.Ui(() => disconnect.PerformClick());
        Assert.True(w.Ui(() => connect.Enabled && !disconnect.Enabled && !(bool)typeof(ChromeForm).GetProperty(active, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w.Form)));
    }

    [Fact]
    public void PassiveModbusTcpCaptureIsSetUpOnAFreshHandler() =>
        w.Ui(() => w.Call("ConfigurePassiveTcpCapture", new CommunicationsHandlerSystem.CommunicationsHandler()));

    [Theory]
    [InlineData(CommunicationType.CAN, "CAN_Device_ID", new[] { "mCanReceiveDockableWindow", "mCanTransmitDockableWindow", "mCanWatchDockableWindow", "mCanStatisticsDockableWindow" })]
    [InlineData(CommunicationType.Web_Sniffer, "WebSniffer_Port", new[] { "webSniffer" })]
    public void ChoosingAModeInTheSettingsOpensItsWindows(CommunicationType mode, string setting, string[] windows)
    {
        w.Ui(() =>
        {
            var grid = (PropertyGrid)w.Field("mSimulatorSettingsPropertyGrid");
            w.Call("SelectGridItem", "Communication Type");
            var old = w.Settings.Communication_Type;
            w.Settings.Communication_Type = mode;
            w.Call("propertyGrid1_PropertyValueChanged", grid, new PropertyValueChangedEventArgs(grid.SelectedGridItem, old));
            Assert.True(w.Settings.m_dctd.GetProperty(setting).IsBrowsable);
            foreach (var name in windows)
                Assert.False(((DockContent)w.Field(name)).IsHidden, name);
        });
    }

    [Fact]
    public void AiAgentMenuOpensTheAgentWindow()
    {
        w.Ui(() =>
        {
            var agent = (DockContent)w.Field("mAiAgentWindow");
            agent.Hide();
            w.Item("AI Agent").PerformClick();
            Assert.False(agent.IsHidden);
        });
    }
}
