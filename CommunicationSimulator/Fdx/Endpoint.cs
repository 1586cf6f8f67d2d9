using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Common_DataTypes;

namespace CommunicationSimulator.Fdx;

/// <summary>
/// FDX 1.0 over UDP. The server binds Host:Port, keeps the data groups, answers requests, sends cyclic
/// groups while its measurement runs and reports status. The client sends commands to Host:Port and
/// waits for the answer of requests that have one.
/// </summary>
public sealed class Endpoint : IDisposable
{
    #region Fields
    const ushort ErrorGroupInvalid = 2, ErrorSizeInvalid = 3;
    readonly bool server;
    readonly FdxSettings settings;
    readonly object gate = new object();
    readonly Dictionary<int, byte[]> groups = new Dictionary<int, byte[]>();
    readonly Dictionary<int, System.Threading.Timer> cyclic = new Dictionary<int, System.Threading.Timer>();
    readonly Dictionary<TaskCompletionSource<bool>, Func<Command, bool>> waiting = new Dictionary<TaskCompletionSource<bool>, Func<Command, bool>>();
    readonly Stopwatch measurement = new Stopwatch();
    UdpClient udp;
    IPEndPoint remote;
    ushort sequence;
    bool stopped, disposed;
    #endregion

    public event Action<string> Activity;
    public event Action<int, byte[]> DataReceived;
    public event Action<bool, long> StatusReceived;

    public Endpoint(bool server, FdxSettings settings)
    {
        this.server = server;
        this.settings = settings.Copy();
        foreach (FdxGroup group in this.settings.Groups) groups[group.Id] = FdxSettings.ParseHex(group.InitialHex);
    }

    /// <summary>Server: the simulated measurement is running.</summary>
    public bool Running { get { lock (gate) return measurement.IsRunning; } }

    #region Open and close
    public async Task OpenAsync()
    {
        IPAddress address = IPAddress.TryParse(settings.Host, out IPAddress parsed) ? parsed
            : (await Dns.GetHostAddressesAsync(settings.Host)).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        remote = new IPEndPoint(address, settings.Port);
        udp = server ? new UdpClient(remote) : new UdpClient(0);
        _ = ReceiveLoop(udp);
        Activity?.Invoke(server ? $"FDX server listening on {remote}" : $"FDX client sending to {remote}");
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            foreach (var timer in cyclic.Values) timer.Dispose();
            cyclic.Clear();
            foreach (var request in waiting.Keys) request.TrySetCanceled();
            waiting.Clear();
        }
        udp?.Close();
    }
    #endregion

    #region Groups and measurement
    public byte[] ReadGroup(int id)
    {
        lock (gate) return groups.TryGetValue(id, out byte[] data) ? data : throw new ArgumentException($"FDX group {id} is not defined.");
    }

    public void SetGroup(int id, byte[] data)
    {
        lock (gate) groups[id] = (byte[])data.Clone();
    }

    /// <summary>Server: starts or stops the simulated measurement; cyclic groups are sent only while it runs.</summary>
    public void SetRunning(bool running)
    {
        lock (gate)
        {
            if (running == measurement.IsRunning) return;
            if (running) measurement.Restart(); else measurement.Stop();
            stopped = !running;
        }
        Activity?.Invoke(running ? "Measurement started" : "Measurement stopped");
    }
    #endregion

    #region Send and receive
    /// <summary>Sends one command. Requests with an answer (data and status requests, start, stop) wait for it
    /// and throw <see cref="TimeoutException"/> when none comes in the configured time.</summary>
    public async Task RequestAsync(Command command)
    {
        Func<Command, bool> answer = (CommandCode)command.Code switch
        {
            CommandCode.DataRequest => c => (c.Code == (ushort)CommandCode.DataExchange || c.Code == (ushort)CommandCode.DataError) && Protocol.Word(c.Body, 0) == Protocol.Word(command.Body, 0),
            CommandCode.StatusRequest or CommandCode.Start or CommandCode.Stop => c => c.Code == (ushort)CommandCode.Status,
            _ => null
        };
        var reply = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (answer != null) lock (gate) waiting[reply] = answer;
        Send(remote, command);
        if (answer == null) return;
        if (await Task.WhenAny(reply.Task, Task.Delay(settings.TimeoutMilliseconds)) != reply.Task)
        {
            lock (gate) waiting.Remove(reply);
            throw new TimeoutException("FDX response timeout.");
        }
        await reply.Task;
    }

    void Send(IPEndPoint target, params Command[] commands)
    {
        byte[] data;
        lock (gate)
        {
            if (disposed) throw new ObjectDisposedException(nameof(Endpoint));
            sequence = (ushort)((sequence + 1) & 0x7FFF);
            data = Protocol.Encode(sequence, commands);
        }
        udp.Send(data, data.Length, target);
    }

    async Task ReceiveLoop(UdpClient socket)
    {
        while (!disposed)
        {
            UdpReceiveResult result;
            try { result = await socket.ReceiveAsync(); }
            catch (SocketException) { continue; }
            catch (Exception) { return; }
            try
            {
                foreach (Command command in Protocol.Decode(result.Buffer).Commands)
                    if (server) Serve(result.RemoteEndPoint, command); else Receive(command);
            }
            catch (Exception ex) { Activity?.Invoke("FDX datagram rejected: " + ex.Message); }
        }
    }

    void Receive(Command command)
    {
        byte[] body = command.Body;
        switch ((CommandCode)command.Code)
        {
            case CommandCode.DataExchange:
                byte[] data = body.Skip(4).ToArray();
                lock (gate) if (groups.ContainsKey(Protocol.Word(body, 0))) groups[Protocol.Word(body, 0)] = data;
                DataReceived?.Invoke(Protocol.Word(body, 0), data);
                break;
            case CommandCode.Status:
                StatusReceived?.Invoke(body[0] == 2, BinaryPrimitives.ReadInt64LittleEndian(body.AsSpan(4)));
                break;
            case CommandCode.DataError:
                Activity?.Invoke($"FDX error {Protocol.Word(body, 2)} for group {Protocol.Word(body, 0)}");
                break;
            default:
                Activity?.Invoke($"FDX command {(CommandCode)command.Code} received");
                break;
        }
        lock (gate)
            foreach (var request in waiting.Where(w => w.Value(command)).Select(w => w.Key).ToList())
            {
                waiting.Remove(request);
                request.TrySetResult(true);
            }
    }

    void Serve(IPEndPoint sender, Command command)
    {
        byte[] body = command.Body;
        int id = body.Length >= 2 ? Protocol.Word(body, 0) : -1;
        bool known;
        lock (gate) known = groups.ContainsKey(id);
        switch ((CommandCode)command.Code)
        {
            case CommandCode.DataRequest:
                Send(sender, known ? Protocol.Exchange(id, ReadGroup(id)) : Protocol.Error(id, ErrorGroupInvalid));
                break;
            case CommandCode.DataExchange:
                if (!known || Protocol.Word(body, 2) != ReadGroup(id).Length)
                {
                    Send(sender, Protocol.Error(id, known ? ErrorSizeInvalid : ErrorGroupInvalid));
                    break;
                }
                SetGroup(id, body.Skip(4).ToArray());
                DataReceived?.Invoke(id, ReadGroup(id));
                break;
            case CommandCode.FreeRunningRequest:
                if (!known) { Send(sender, Protocol.Error(id, ErrorGroupInvalid)); break; }
                int period = Math.Max(10, (int)(Protocol.Dword(body, 4) / 1_000_000));
                lock (gate)
                {
                    if (cyclic.TryGetValue(id, out var old)) old.Dispose();
                    cyclic[id] = new System.Threading.Timer(_ => Cycle(sender, id), null, 0, period);
                }
                Activity?.Invoke($"Cyclic group {id} every {period} ms to {sender}");
                break;
            case CommandCode.FreeRunningCancel:
                lock (gate) if (cyclic.TryGetValue(id, out var timer)) { timer.Dispose(); cyclic.Remove(id); }
                Activity?.Invoke($"Cyclic group {id} cancelled");
                break;
            case CommandCode.Start:
            case CommandCode.Stop:
                if (settings.AllowRemoteControl) SetRunning(command.Code == (ushort)CommandCode.Start);
                else Activity?.Invoke("Remote start/stop ignored; remote control is not allowed.");
                Send(sender, Status());
                break;
            case CommandCode.StatusRequest:
                Send(sender, Status());
                break;
            default:
                Activity?.Invoke($"FDX command {(CommandCode)command.Code} received");
                break;
        }
    }

    void Cycle(IPEndPoint target, int id)
    {
        try { if (Running) Send(target, Protocol.Exchange(id, ReadGroup(id))); }
        catch (Exception ex) { if (!disposed) Activity?.Invoke("Cyclic send failed: " + ex.Message); }
    }

    /// <summary>Status: measurement state (0 not started, 2 running, 3 stopped) and measurement time in ns.</summary>
    Command Status()
    {
        var body = new byte[12];
        lock (gate)
        {
            body[0] = (byte)(measurement.IsRunning ? 2 : stopped ? 3 : 0);
            BinaryPrimitives.WriteInt64LittleEndian(body.AsSpan(4), measurement.Elapsed.Ticks * 100);
        }
        return Protocol.Make(CommandCode.Status, body);
    }
    #endregion
}
