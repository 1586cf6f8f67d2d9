/*
 * Runs a Modbus endpoint over TCP or a serial line, either as a server answering from a DataStore
 * or as a client sending one request at a time. Start opens the transport under gate; a server
 * then launches an accept loop that gives each TCP peer its own Serve task, or one Serve task on
 * the serial stream. Stop cancels the shared token and releases everything through StopCore. Serve
 * and Exchange frame traffic through Protocol, wait the serial inter-frame silence before sending,
 * and count requests and errors with Interlocked.
 */
using Common_DataTypes;
using System.Buffers;
using System.Net.Sockets;

namespace CommunicationSimulator.Modbus;
public sealed class Session : IDisposable
{
  /// <summary>
  /// gate guards the transport fields, Running and peers. requestGate serialises client exchanges,
  /// so a request and its response never interleave with another and transaction is advanced by one
  /// thread at a time.
  /// </summary>
  private readonly object gate = new(), requestGate = new();
  private readonly HashSet<TcpClient> peers = new();
  private readonly ModbusSettings settings;
  private readonly bool server;
  private CancellationTokenSource? cancellation;
  private TcpListener? listener;
  private TcpClient? client;
  private CommunicationsHandlerSystem.SerialPort? serial;
  private System.IO.Stream? stream;
  private ushort transaction;
  private long requests, errors;
  public DataStore Store { get; }
  public Action<string>? Log { get; set; }
  public Action? Changed { get; set; }
  public bool Running { get; private set; }
  /// <summary>
  /// Reports the port actually bound, which differs from settings.Port when the listener was given
  /// port 0.
  /// </summary>
  public int BoundPort => listener?.LocalEndpoint is System.Net.IPEndPoint p ? p.Port : settings.Port;
  public long Requests => Interlocked.Read(ref requests);
  public long Errors => Interlocked.Read(ref errors);
  public Session(ModbusSettings settings, bool server, DataStore? store = null)
  { settings.Validate(); this.settings = settings.Copy(); this.server = server; Store = store ?? new(settings.TableSize);
    if (store == null && server)
      foreach (var v in this.settings.InitialValues) if (v.Address < Store.Size) Store.Set(v.Area, v.Address, v.Value);
  }
  /// <summary>
  /// A log callback throwing InvalidOperationException is ignored, so logging cannot abort a serve
  /// loop or a request.
  /// </summary>
  void Report(string text) { try { Log?.Invoke(text); } catch (InvalidOperationException) { } }
  public void Start()
  {
    settings.Validate();
    lock (gate)
    {
      if (Running) return;
      cancellation = new();
      // If any step fails, the catch calls StopCore, which releases what was opened and leaves
      // Running false before rethrowing.
      try
      {
        if (settings.Connection == ModbusConnection.TCP)
        {
          if (server)
          {
            listener = new TcpListener(System.Net.IPAddress.Parse(settings.Host), settings.Port);
            listener.Start(16);
          }
          else
          {
            client = new();
            using var connect = new System.Threading.CancellationTokenSource(settings.TimeoutMilliseconds);
            // Blocks the caller until connected; the token source cancels the attempt after
            // TimeoutMilliseconds.
            client.ConnectAsync(settings.Host, settings.Port, connect.Token).AsTask().GetAwaiter().GetResult();
            client.NoDelay = true; stream = client.GetStream(); stream.WriteTimeout = settings.TimeoutMilliseconds;
          }
        }
        else
        {
          serial = new(settings.SerialPort, settings.BaudRate, settings.Parity, settings.DataBits, settings.StopBits) { Handshake = System.IO.Ports.Handshake.None, RtsEnable = settings.RtsEnable, DtrEnable = settings.DtrEnable, ReadTimeout = settings.TimeoutMilliseconds, WriteTimeout = settings.TimeoutMilliseconds };
          serial.Open(); serial.DiscardInBuffer(); stream = new SerialStream(serial);
        }
        Running = true;
        if (server)
        {
          var token = cancellation.Token;
          if (listener != null) _ = AcceptLoop(listener, token);
          else { var serialStream = stream!; _ = Task.Run(() => Serve(serialStream, token, true)); }
        }
        Report(server ? "Server listening." : "Client connected.");
      }
      catch
      { StopCore(); throw; }
    }
  }
  private async Task AcceptLoop(TcpListener listener, CancellationToken token)
  {
    // Cancellation ends the loop quietly. A socket or disposal error while not cancelled is logged
    // and stops the whole session.
    try
    {
      while (!token.IsCancellationRequested)
      {
        var peer = await listener.AcceptTcpClientAsync(token);
        peer.NoDelay = true;
        lock (gate)
        {
          // At most 16 peers are served at once. Extra connections, and any accepted after Stop,
          // are closed immediately.
          if (!Running || token.IsCancellationRequested || peers.Count >= 16) { peer.Dispose(); continue; }
          peers.Add(peer);
        }
        // The task owns and disposes the client and removes it from peers when Serve returns.
        _ = Task.Run(() => { try { using var owned = peer; var stream = owned.GetStream(); stream.WriteTimeout = settings.TimeoutMilliseconds; Serve(stream, token, false); } finally { lock (gate) peers.Remove(peer); } });
      }
    }
    catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
    { if (!token.IsCancellationRequested) { Report(ex.Message); Stop(); } }
  }
  private void SerialSilence(CancellationToken token)
  {
    if (serial == null) return;
    // This is one character time in milliseconds: start bit, data bits, optional parity bit and
    // stop bits, times 1000 / baud. At 9600 baud with 8N1 that is 10 bits, about 1.042 ms.
    double bits = (1 + settings.DataBits + (settings.Parity == System.IO.Ports.Parity.None ? 0 : 1) + (settings.StopBits == System.IO.Ports.StopBits.Two ? 2 : settings.StopBits == System.IO.Ports.StopBits.OnePointFive ? 1.5 : 1)) * 1000.0 / settings.BaudRate;
    // Waits 3.5 character times but at least 1.75 ms, rounded up. 9600 baud gives 3.65, so 4 ms;
    // at 115200 baud 3.5 times is about 0.30 ms, so the floor gives 2 ms.
    int milliseconds = (int)Math.Ceiling(Math.Max(1.75, 3.5 * bits));
    // Cancellation wakes the wait early and becomes OperationCanceledException. Without a serial
    // port the method returns at once, so TCP sends are not delayed.
    if (token.WaitHandle.WaitOne(milliseconds)) token.ThrowIfCancellationRequested();
  }
  /// <summary>
  /// Each frame read goes through a DeadlineStream given TimeoutMilliseconds; response tells
  /// Protocol.Read whether it parses a reply or a request.
  /// </summary>
  private Frame ReadFrame(Stream input, bool response)
  { var deadline = new DeadlineStream(input, settings.TimeoutMilliseconds); return Protocol.Read(deadline, settings.Framing, response); }
  private void Serve(Stream channel, CancellationToken token, bool serialLine)
  {
    while (!token.IsCancellationRequested)
    {
      try
      {
        // The short timeout covers only the wait for a frame to begin, so cancellation is checked
        // at least every 250 ms; such timeouts just restart the loop.
        channel.ReadTimeout = 250;
        int first;
        try { first = channel.ReadByte(); } catch (TimeoutException) { continue; } catch (IOException ex) when (ex.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut or SocketError.WouldBlock }) { continue; }
        // -1 means the peer closed the stream, which ends this Serve.
        if (first < 0) break;
        // The polled byte is fed back, so the parser reads the frame from its first byte.
        var input = new PrefixStream(channel, (byte)first);
        var frame = ReadFrame(input, false);
        // On a serial line unit 0 is a broadcast; over TCP it is handled only if it equals UnitId.
        bool accepted = serialLine && frame.Unit == 0;
        if (frame.Unit != settings.UnitId && !accepted) continue;
        // Broadcasts execute only write function codes 5, 6, 15, 16 and 22; other broadcasts are
        // dropped unanswered.
        if (accepted && frame.Pdu[0] is not (5 or 6 or 15 or 16 or 22)) continue;
        var response = Store.Execute(frame.Pdu); Interlocked.Increment(ref requests);
        // A response with the function code's high bit set is an exception response and counts as
        // an error.
        if ((response[0] & 0x80) != 0) Interlocked.Increment(ref errors);
        Report("RX unit " + frame.Unit + " " + Convert.ToHexString(frame.Pdu) + (accepted ? " (broadcast; no reply)" : " → " + Convert.ToHexString(response))); Changed?.Invoke();
        if (accepted) continue;
        SerialSilence(token);
        var bytes = Protocol.Encode(settings.Framing, frame.Transaction, frame.Unit, response);
        channel.Write(bytes, 0, bytes.Length);
      }
      catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException or OperationCanceledException)
      {
        if (token.IsCancellationRequested) break;
        Interlocked.Increment(ref errors);
        Report("Frame rejected: " + ex.Message);
        // A bad frame ends a TCP connection. On a serial line the loop waits out the silence and
        // discards buffered input to resynchronise, and stops serving if that fails.
        if (!serialLine) break;
        try { SerialSilence(token); serial!.DiscardInBuffer(); } catch { break; }
      }
    }
  }
  public ushort[] Exchange(byte[] pdu, bool broadcast = false)
  {
    lock (requestGate)
    {
      if (!Running || server) throw new InvalidOperationException("Connect the Modbus client first.");
      // A broadcast needs a serial connection and a write function; it goes out with unit 0.
      if (broadcast && (settings.Connection == ModbusConnection.TCP || pdu[0] is not (5 or 6 or 15 or 16 or 22)))
        throw new ArgumentException("Broadcast is available only for serial write functions.");
      // A ModbusException counts as an error but keeps the connection. Any other failure counts,
      // stops the session and is rethrown, so Start must be called again.
      try
      {
        var token = cancellation!.Token; SerialSilence(token);
        // transaction wraps from 65535 to 0.
        var id = unchecked(++transaction);
        var unit = broadcast ? (byte)0 : (byte)settings.UnitId;
        var packet = Protocol.Encode(settings.Framing, id, unit, pdu);
        stream!.Write(packet, 0, packet.Length); Report("TX unit " + unit + " " + Convert.ToHexString(pdu));
        // A broadcast gets no reply, so nothing is read and an empty array is returned.
        if (broadcast) { Interlocked.Increment(ref requests); return []; }
        var response = ReadFrame(stream!, true);
        // Transaction ids are compared only with TCP framing.
        if (response.Unit != unit || (settings.Framing == ModbusFraming.TCP && response.Transaction != id))
          throw new IOException("Response unit/transaction mismatch.");
        Interlocked.Increment(ref requests); Report("RX " + Convert.ToHexString(response.Pdu));
        return Protocol.ValidateResponse(pdu, response.Pdu);
      }
      catch (ModbusException) { Interlocked.Increment(ref errors); throw; }
      catch { Interlocked.Increment(ref errors); Stop(); throw; }
    }
  }
  public void Stop()
  {
    // Cancelling and disposing before taking gate avoids waiting on a holder of gate. StopCore
    // then disposes again and clears the fields.
    cancellation?.Cancel(); client?.Dispose(); serial?.Dispose();
    lock (gate) StopCore();
  }
  private void StopCore()
  {
    // Running goes false under gate, so the accept loop closes any peer it accepts afterwards.
    Running = false; cancellation?.Cancel(); listener?.Stop(); listener = null; client?.Dispose(); client = null;
    foreach (var peer in peers.ToArray()) peer.Dispose();
    peers.Clear(); serial?.Dispose(); serial = null; stream = null;
  }
  public void Dispose() => Stop();
}
/// <summary>
/// This read-only stream returns one held byte, then reads on from inner. It cannot seek, write or
/// report a length, and ReadTimeout passes through to inner.
/// </summary>
internal sealed class PrefixStream(Stream inner, byte first) : Stream
{
  private int first = first;
  public override int ReadTimeout { get => inner.ReadTimeout; set => inner.ReadTimeout = value; }
  /// <summary>
  /// The held byte comes back alone in the first non-empty read, and -1 then marks it used. A
  /// zero-count read leaves the byte held.
  /// </summary>
  public override int Read(byte[] b,int o,int c){ if(c==0) return 0; if(first>=0){b[o]=(byte)first;first=-1;return 1;} return inner.Read(b,o,c);} 
  public override bool CanRead=>true; public override bool CanWrite=>false; public override bool CanSeek=>false; public override long Length=>throw new NotSupportedException(); public override long Position{get=>throw new NotSupportedException();set=>throw new NotSupportedException();}
  public override void Flush(){} public override void Write(byte[] b,int o,int c)=>throw new NotSupportedException(); public override long Seek(long a,SeekOrigin b)=>throw new NotSupportedException(); public override void SetLength(long n)=>throw new NotSupportedException();
}
