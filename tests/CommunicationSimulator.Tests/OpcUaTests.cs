using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Common_DataTypes;
using CommunicationSimulator.OpcUa;
using ScriptingHandlerSystem;

namespace CommunicationSimulator.Tests;

/// <summary>Certificate stores shared by the tests, so each role makes its key once.</summary>
public sealed class OpcUaStores : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "OpcUaTests-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}

/// <summary>Run alone: key generation and the script compile would slow the timing tests beside them.</summary>
[CollectionDefinition(nameof(OpcUaTests), DisableParallelization = true)]
public sealed class OpcUaCollection;

[Collection(nameof(OpcUaTests))]
public sealed class OpcUaTests(OpcUaStores stores) : IClassFixture<OpcUaStores>
{
    /// <summary>The applied script, compiled by the program's script compiler; its Scale answers the server method.</summary>
    static readonly Lazy<object> Script = new(() => ScriptingHelpers.CompileAndCreateScript(
        "public class SimulatorScripting { public int Scale(int value, double factor) => (int)(value * factor); }", "SimulatorScripting", false, Path.GetTempPath()).CompiledAssembly);

    readonly string root = stores.Root;
    readonly string endpoint = "opc.tcp://127.0.0.1:" + FreePort() + "/CommunicationSimulator";

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }

    static readonly Dictionary<OpcUaValueType, string> Initial = new()
    {
        [OpcUaValueType.Boolean] = "true", [OpcUaValueType.SByte] = "-5", [OpcUaValueType.Byte] = "200", [OpcUaValueType.Int16] = "-300",
        [OpcUaValueType.UInt16] = "60000", [OpcUaValueType.Int32] = "-70000", [OpcUaValueType.UInt32] = "4000000000", [OpcUaValueType.Int64] = "-5000000000",
        [OpcUaValueType.UInt64] = "18000000000000000000", [OpcUaValueType.Float] = "1.5", [OpcUaValueType.Double] = "2.25", [OpcUaValueType.String] = "text",
        [OpcUaValueType.DateTime] = "2026-01-02T03:04:05.0000000Z", [OpcUaValueType.Guid] = "0f8fad5b-d9cb-469f-a165-70867728950e", [OpcUaValueType.ByteString] = "AQID"
    };

    async Task<UaServer> Listen(OpcUaSecurity security)
    {
        var settings = new OpcUaSettings { Endpoint = endpoint, Security = security };
        foreach (var type in Initial.Keys) settings.Nodes.Add(new OpcUaNodeDefinition { Identifier = "V" + type, DataType = type, InitialValue = Initial[type] });
        var method = new OpcUaMethodDefinition { Identifier = "Scale", ScriptMethod = "Scale" };
        method.Inputs.Add(new OpcUaArgumentDefinition { Name = "value", DataType = OpcUaValueType.Int32 });
        method.Inputs.Add(new OpcUaArgumentDefinition { Name = "factor", DataType = OpcUaValueType.Double });
        method.Outputs.Add(new OpcUaArgumentDefinition { Name = "result", DataType = OpcUaValueType.Int32 });
        settings.Methods.Add(method);
        var script = Script.Value;
        var server = new UaServer { ValidateMethod = m => UaServer.ResolveScript(script, m), InvokeMethod = (m, inputs) => UaServer.CallScript(script, m, inputs) };
        await server.StartAsync(settings, Path.Combine(root, "server"));
        return server;
    }

    [Fact]
    public async Task ClientBrowsesReadsWritesCallsAndSubscribesServerVariables()
    {
        using var server = await Listen(OpcUaSecurity.None);
        using var client = new UaClient();
        var settings = new OpcUaSettings { Endpoint = endpoint, Security = OpcUaSecurity.None, PublishingMilliseconds = 100 };
        await client.ConnectAsync(settings, rootOverride: Path.Combine(root, "client"));
        Assert.True(client.Connected);

        var folder = (await client.BrowseAsync(client.StableId(Opc.Ua.ObjectIds.ObjectsFolder))).Single(r => r.BrowseName.Name == "Simulator");
        var children = await client.BrowseAsync(client.StableId(folder.NodeId));
        Assert.Equal(Initial.Keys.Select(t => "V" + t).Concat(["Scale"]), children.Select(r => r.BrowseName.Name));
        foreach (var type in Initial.Keys)
        {
            var id = client.NamespaceNode("V" + type, settings.NamespaceUri);
            Assert.Equal(type, await client.ReadValueTypeAsync(id));
            Assert.Equal(UaConfiguration.Parse(type, Initial[type]), (await client.ReadAsync(id)).Value);
        }

        var int32 = client.NamespaceNode("VInt32", settings.NamespaceUri);
        Assert.False(Opc.Ua.StatusCode.IsBad(await client.WriteAsync(int32, OpcUaValueType.Int32, "42")));
        Assert.Equal(42, server.Snapshot()["VInt32"].Value);

        var signature = await client.ReadMethodAsync(client.StableId(folder.NodeId), client.NamespaceNode("Scale", settings.NamespaceUri));
        var result = await client.CallMethodAsync(signature, ["21", "2.5"]);
        Assert.Equal(52, result.OutputArguments.Single().Value);

        var changes = new BlockingCollection<object>();
        client.ValueChanged = (_, value) => changes.Add(value.Value);
        await client.SubscribeAsync([new OpcUaWatchDefinition { NodeId = client.NamespaceNode("VDouble", settings.NamespaceUri) }], 100);
        Assert.True(changes.TryTake(out var first, 5000));
        Assert.Equal(2.25, first);
        server.SetValue("VDouble", OpcUaValueType.Double, "7.5");
        Assert.True(changes.TryTake(out var changed, 5000));
        Assert.Equal(7.5, changed);
    }

    [Fact]
    public async Task WrongEndpointAndUntrustedSecuredServerFail()
    {
        var client = new UaClient();
        var wrong = await Assert.ThrowsAsync<Opc.Ua.ServiceResultException>(() => client.ConnectAsync(new OpcUaSettings { Endpoint = endpoint, Security = OpcUaSecurity.None }, rootOverride: Path.Combine(root, "client")));
        Assert.Contains("Cannot reach " + endpoint, wrong.Message);

        using var server = await Listen(OpcUaSecurity.SignAndEncrypt);
        var untrusted = await Assert.ThrowsAsync<Opc.Ua.ServiceResultException>(() => client.ConnectAsync(new OpcUaSettings { Endpoint = endpoint }, rootOverride: Path.Combine(root, "client")));
        Assert.Contains("does not trust the server certificate", untrusted.Message);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(root, "client", "rejected", "certs"), "*.der"));
        var downgrade = await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConnectAsync(new OpcUaSettings { Endpoint = endpoint, Security = OpcUaSecurity.None }, rootOverride: Path.Combine(root, "client")));
        Assert.Contains("No security downgrade was made", downgrade.Message);
        Assert.False(client.Connected);
        using var certificates = new OpcUaCertificatesWindow(new OpcUaSettings { Endpoint = endpoint }, false);
        var hidden = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        typeof(OpcUaCertificatesWindow).GetField("root", hidden).SetValue(certificates, Path.Combine(root, "client"));
        typeof(OpcUaCertificatesWindow).GetMethod("Reload", hidden).Invoke(certificates, null);
        certificates.Controls.OfType<ListBox>().Single().SelectedIndex = 0; // the rejected server certificate, described on Mono too
        Assert.Matches("SHA-256: [0-9A-F]{64}$", certificates.Controls.OfType<TextBox>().Single().Text);
    }
}
