/*
 * Implements PROFINET DCP Identify discovery. DcpProtocol turns DCP messages into big-endian
 * payloads and back, and wraps them in Ethernet frames with EtherType 0x8892, accepting a VLAN tag
 * on read. ProfinetDiscoveryDevice answers Identify requests sent to its MAC or to the discovery
 * multicast address with name and ID blocks. ProfinetDiscoveryController builds Identify-All
 * requests and accepts only responses that match its transaction. DiscoveryEndpoint runs either
 * role over a pcap live device or a UDP loopback socket; Open must run before Discover, and one
 * lock guards the transaction, deadline, pending-response count and disposal flag.
 */
using Common_DataTypes;
using SharpPcap;
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
namespace CommunicationSimulator.Profinet;
public static class DcpProtocol
{
    public const ushort EtherType = 0x8892, IdentifyRequest = 0xFEFE, IdentifyResponse = 0xFEFF; public const int MaximumPayload = 1500;
    /// <summary>
    /// Each read returns a new array, so a caller that changes it cannot alter the address other
    /// callers compare against.
    /// </summary>
    public static byte[] DiscoveryAddress => [1, 14, 207, 0, 0, 0];
    public static ushort Word(ReadOnlySpan<byte> b) => BinaryPrimitives.ReadUInt16BigEndian(b);
    static void Put(Span<byte> b, ushort v) => BinaryPrimitives.WriteUInt16BigEndian(b, v);
    public static byte[] Encode(DcpMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // The limit of 256 blocks matches the check in Decode, so anything encoded here can be
        // decoded again.
        if (message.Blocks == null || message.Blocks.Count > 256) throw new ArgumentException("Invalid DCP blocks.");
        // The size is the 12-byte header plus, for each block, a 4-byte block header, its data and
        // one pad byte when the data length is odd. For example, blocks of 5 and 6 bytes give 12 +
        // (4+5+1) + (4+6) = 32, and checked turns any overflow into an exception.
        int length = 12; foreach (var block in message.Blocks)
        { if (block?.Data == null || block.Data.Length > MaximumPayload) throw new ArgumentException("Invalid DCP block."); checked { length += 4 + block.Data.Length + (block.Data.Length & 1); } }
        // Header layout: frame ID, service, type, 32-bit transaction, response delay, then a data
        // length that excludes the header (32 - 12 = 20 in the example above).
        if (length > MaximumPayload) throw new ArgumentException("DCP payload exceeds Ethernet MTU."); var bytes = new byte[length]; Put(bytes, message.FrameId); bytes[2] = message.Service; bytes[3] = message.Type; BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), message.Transaction); Put(bytes.AsSpan(8), message.ResponseDelay); Put(bytes.AsSpan(10), (ushort)(length - 12));
        // The length written for each block is the unpadded size; the pad byte stays zero because
        // the array is freshly allocated.
        int p = 12; foreach (var block in message.Blocks)
        { bytes[p] = block.Option; bytes[p + 1] = block.Suboption; Put(bytes.AsSpan(p + 2), (ushort)block.Data.Length); block.Data.CopyTo(bytes, p + 4); p += 4 + block.Data.Length + (block.Data.Length & 1); }
        return bytes;
    }
    public static DcpMessage Decode(ReadOnlySpan<byte> b)
    {
        if (b.Length < 12 || b.Length > MaximumPayload) throw new InvalidDataException("Invalid DCP payload length.");
        // Parsing stops at the declared data length, so trailing bytes are ignored, such as the
        // padding Ethernet adds to reach 60 bytes.
        int finish = 12 + Word(b[10..]); if (finish > b.Length) throw new InvalidDataException("Truncated DCP payload.");
        // Each block needs a 4-byte header, and its end includes the pad byte; for example, n = 5
        // moves p forward by 10. A block that runs past the declared end, or a 257th block, is
        // rejected.
        var blocks = new List<DcpBlock>(); for (int p = 12; p < finish;) { if (blocks.Count >= 256 || finish - p < 4) throw new InvalidDataException("Invalid DCP block header."); int n = Word(b[(p + 2)..]), next = p + 4 + n + (n & 1); if (next > finish) throw new InvalidDataException("Truncated DCP block or alignment."); blocks.Add(new(b[p], b[p + 1], b.Slice(p + 4, n).ToArray())); p = next; }
        return new(Word(b), b[2], b[3], BinaryPrimitives.ReadUInt32BigEndian(b[4..]), Word(b[8..]), blocks);
    }
    public static byte[] Ethernet(byte[] destination, byte[] source, DcpMessage message)
    { ValidateMac(source); ValidateMac(destination); var payload = Encode(message); var frame = new byte[Math.Max(60, 14 + payload.Length)]; destination.CopyTo(frame, 0); source.CopyTo(frame, 6); Put(frame.AsSpan(12), EtherType); payload.CopyTo(frame, 14); return frame; }
    public static DcpMessage FromEthernet(byte[] frame, out byte[] source, out byte[] destination)
    { if (frame == null || frame.Length < 26) throw new InvalidDataException("Truncated Ethernet DCP frame."); int offset = 14, type = Word(frame.AsSpan(12)); if (type == 0x8100) { if (frame.Length < 30) throw new InvalidDataException("Truncated VLAN frame."); type = Word(frame.AsSpan(16)); offset = 18; } if (type != EtherType) throw new InvalidDataException("Not PROFINET Ethernet."); source = frame.AsSpan(6, 6).ToArray(); destination = frame.AsSpan(0, 6).ToArray(); return Decode(frame.AsSpan(offset)); }
    internal static void ValidateMac(byte[] address) { if (address == null || address.Length != 6) throw new ArgumentException("A MAC address must contain six bytes."); }
}
/// <summary>
/// Station name plus vendor and device IDs, as carried in Identify blocks 2/2 and 2/3.
/// </summary>
public sealed record DiscoveryIdentity(string StationName, ushort VendorId, ushort DeviceId);
/// <summary>Virtual RT DCP device that answers Identify requests.</summary>
public sealed class ProfinetDiscoveryDevice
{
    readonly byte[] mac; readonly DiscoveryIdentity identity;
    /// <summary>
    /// Rejects multicast (low bit of the first byte set) and all-zero MACs. A station name is 1–240
    /// characters in dot-separated labels of 1–63 characters from a–z, 0–9 and '-', and no label
    /// may start or end with '-'. The MAC is cloned so later changes by the caller have no effect
    /// here.
    /// </summary>
    public ProfinetDiscoveryDevice(byte[] mac, DiscoveryIdentity identity)
    { DcpProtocol.ValidateMac(mac); ArgumentNullException.ThrowIfNull(identity); if ((mac[0] & 1) != 0 || mac.All(x => x == 0)) throw new ArgumentException("Device requires a unicast MAC address."); var name = identity.StationName; if (string.IsNullOrEmpty(name) || name.Length > 240 || name.Split('.').Any(label => label.Length == 0 || label.Length > 63 || label[0] == '-' || label[^1] == '-' || label.Any(c => !((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')))) throw new ArgumentException("Use a lowercase DNS-style PROFINET station name."); this.mac = (byte[])mac.Clone(); this.identity = identity; }
    /// <summary>Returns null for foreign or unsupported queries; otherwise one unicast Identify response.</summary>
    public byte[] HandleIdentify(byte[] frame)
    {
        var request = DcpProtocol.FromEthernet(frame, out byte[] sender, out byte[] target);
        // Only frames addressed to this device's own MAC or to the discovery multicast address are
        // considered.
        if (!target.SequenceEqual(mac) && !target.SequenceEqual(DcpProtocol.DiscoveryAddress)) return null;
        // Ignores senders with a multicast or all-zero MAC, and frames that claim this device's
        // own MAC as source.
        if ((sender[0] & 1) != 0 || sender.All(x => x == 0) || sender.SequenceEqual(mac)) return null;
        if (request.FrameId != DcpProtocol.IdentifyRequest || request.Service != 5 || request.Type != 0 || request.Blocks.Count == 0) return null;
        // Every block must be either the Identify-All filter (0xFF/0xFF, empty) or a name filter
        // equal to this station's name. A request naming another station, or carrying any other
        // option, gets no reply.
        foreach (var block in request.Blocks) { bool all = block.Option == 0xFF && block.Suboption == 0xFF && block.Data.Length == 0, name = block.Option == 2 && block.Suboption == 2 && block.Data.SequenceEqual(Encoding.ASCII.GetBytes(identity.StationName)); if (!all && !name) return null; }
        // Both block bodies start with two zero bytes. The name block then holds the ASCII name,
        // and the ID block holds vendor ID at offset 2 and device ID at 4, which is what
        // ReadIdentity checks.
        var station = new byte[2 + identity.StationName.Length]; Encoding.ASCII.GetBytes(identity.StationName).CopyTo(station, 2); var ids = new byte[6]; BinaryPrimitives.WriteUInt16BigEndian(ids.AsSpan(2), identity.VendorId); BinaryPrimitives.WriteUInt16BigEndian(ids.AsSpan(4), identity.DeviceId);
        // The response echoes the request's transaction, so the controller can pair it with its
        // request. Its type is 1 and its response delay is 0.
        var response = new DcpMessage(DcpProtocol.IdentifyResponse, 5, 1, request.Transaction, 0, new[] { new DcpBlock(2, 2, station), new DcpBlock(2, 3, ids), new DcpBlock(2, 4, new byte[] { 0, 0, 1, 0 }) });
        return DcpProtocol.Ethernet(sender, mac, response);
    }
}
/// <summary>Client-side RT DCP controller: builds Identify-All requests with EtherType 0x8892 and reads Identify responses.</summary>
public static class ProfinetDiscoveryController
{
    /// <summary>
    /// Sends to the multicast discovery address with a single empty 0xFF/0xFF block, so every
    /// device that accepts Identify-All may reply.
    /// </summary>
    public static byte[] Identify(byte[] localMac, uint transaction, ushort responseDelay = 128) => DcpProtocol.Ethernet(DcpProtocol.DiscoveryAddress, localMac, new(DcpProtocol.IdentifyRequest, 5, 0, transaction, responseDelay, new DcpBlock[] { new(255, 255, Array.Empty<byte>()) }));
    /// <summary>Validates an Identify response and returns its station name, vendor ID and device ID.</summary>
    public static DiscoveryIdentity ReadIdentity(byte[] frame, byte[] localMac, uint transaction)
    {
        DcpProtocol.ValidateMac(localMac);
        var message = DcpProtocol.FromEthernet(frame, out byte[] source, out byte[] destination);
        // Rejects frames not addressed to localMac, sent from a multicast or zero MAC, or not an
        // Identify response for this transaction.
        if (!destination.SequenceEqual(localMac) || (source[0] & 1) != 0 || source.All(x => x == 0) || message.FrameId != DcpProtocol.IdentifyResponse || message.Service != 5 || message.Type != 1 || message.Transaction != transaction) throw new InvalidDataException("Unrelated DCP Identify response.");
        var names = message.Blocks.Where(b => b.Option == 2 && b.Suboption == 2).ToArray(); var ids = message.Blocks.Where(b => b.Option == 2 && b.Suboption == 3).ToArray();
        // Requires exactly one name block and one ID block. The name block must be 3–242 bytes (a
        // 2-byte prefix plus 1–240 characters), the ID block exactly 6, both with a zero leading
        // word, and the name must be printable ASCII 32–126.
        if (names.Length != 1 || ids.Length != 1 || names[0].Data.Length < 3 || names[0].Data.Length > 242 || ids[0].Data.Length != 6 || DcpProtocol.Word(names[0].Data) != 0 || DcpProtocol.Word(ids[0].Data) != 0 || names[0].Data.Skip(2).Any(c => c < 32 || c > 126)) throw new InvalidDataException("Missing, duplicate or invalid DCP station identity.");
        return new(Encoding.ASCII.GetString(names[0].Data, 2, names[0].Data.Length - 2), DcpProtocol.Word(ids[0].Data.AsSpan(2)), DcpProtocol.Word(ids[0].Data.AsSpan(4)));
    }
}
/// <summary>Discovery endpoint over a native Npcap capture adapter or a UDP loopback test transport.</summary>
public sealed class DiscoveryEndpoint : IDisposable
{
    /// <summary>
    /// gate serialises receive callbacks, Discover, delayed responses and Dispose; the fields on
    /// the next line are read and written only under it.
    /// </summary>
    readonly bool server; readonly ProfinetSettings settings; readonly CancellationTokenSource cancel = new(); readonly object gate = new();
    /// <summary>
    /// transaction starts at a random positive value and moves on with each Discover. A deadline of
    /// 0 means Discover has not run yet, and the client then ignores all responses.
    /// </summary>
    UdpClient udp; ILiveDevice capture; ProfinetDiscoveryDevice device; byte[] mac; uint transaction = (uint)Random.Shared.Next(1, int.MaxValue); int responsesPending; long deadline; bool disposed;
    public Action<string> Activity; public Action<string, DiscoveryIdentity> Discovered;
    public DiscoveryEndpoint(bool server, ProfinetSettings settings) { this.server = server; this.settings = settings.Copy(); }
    /// <summary>
    /// Open matches settings.Adapter against the name part of these strings exactly.
    /// </summary>
    public static string[] Adapters() => CaptureDeviceList.Instance.Select(d => d.Name + " — " + d.Description).ToArray();
    public void Open()
    {
        if (settings.Transport == ProfinetTransport.Local_Test_UDP)
        {
            if (settings.TestPort < 1024 || settings.TestPort > 65535)
                throw new ArgumentException("Test port must be 1024–65535.");
            // Fixed locally administered MACs: ...:02 for the responder and ...:01 for the client,
            // so the two test roles never share a source address.
            mac = new byte[] { 2, 0, 0, 0, 0, (byte)(server ? 2 : 1) };
        }
        else
        {
            capture = CaptureDeviceList.Instance.FirstOrDefault(d => d.Name == settings.Adapter);
            if (capture == null) throw new ArgumentException("Select an exact capture adapter name from List adapters.");
            // Promiscuous mode with a 100 ms read timeout. The filter passes DCP frames whether
            // untagged or VLAN-tagged, matching what FromEthernet accepts.
            capture.Open(DeviceModes.Promiscuous, 100); mac = capture.MacAddress.GetAddressBytes(); capture.Filter = "ether proto 0x8892 or (vlan and ether proto 0x8892)";
        }
        // Only the responder builds a device, and its constructor throws here if the MAC or
        // station name is invalid.
        if (server) device = new(mac, new(settings.StationName, settings.VendorId, settings.DeviceId));
        if (settings.Transport == ProfinetTransport.Local_Test_UDP)
        {
            // The responder binds TestPort and the client an ephemeral port, because Discover
            // sends to TestPort. ReceiveLoop is started without being awaited.
            udp = new(new IPEndPoint(IPAddress.Loopback, server ? settings.TestPort : 0)); ReceiveLoop();
        }
        else { capture.OnPacketArrival += Packet; capture.StartCapture(); }
        Activity?.Invoke((server ? "Discovery responder listening" : "Discovery capture open; press Discover") + "; beta, no cyclic IO connection. " + settings.Transport);
    }
    async Task ReceiveLoop()
    {
        // Only loopback senders are processed. The sender's endpoint is passed on so the responder
        // replies to the client's ephemeral port.
        try { while (!cancel.IsCancellationRequested) { var r = await udp.ReceiveAsync(cancel.Token); if (IPAddress.IsLoopback(r.RemoteEndPoint.Address)) Process(r.Buffer, r.RemoteEndPoint); } }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex) { if (!cancel.IsCancellationRequested) Activity?.Invoke("Receive failed: " + ex.Message); }
    }
    /// <summary>
    /// Capture callback; remote is null because Send ignores it when no UDP socket exists.
    /// </summary>
    void Packet(object sender, PacketCapture packet) { try { Process(packet.GetPacket().Data, null); } catch (Exception ex) { if (!cancel.IsCancellationRequested) Activity?.Invoke("Capture failed: " + ex.Message); } }
    public void Discover()
    {
        lock (gate)
        {
            if (disposed || server) throw new InvalidOperationException("Open the client first.");
            // A new transaction per Discover makes ReadIdentity reject late replies to an earlier
            // request.
            transaction++;
            // Responses are accepted for 3000 ms from now; Process checks this deadline.
            deadline = Environment.TickCount64 + 3000;
            Send(ProfinetDiscoveryController.Identify(mac, transaction), new IPEndPoint(IPAddress.Loopback, settings.TestPort));
            Activity?.Invoke("Identify sent; discovery results accepted for 3 seconds. This does not establish cyclic IO.");
        }
    }
    void Process(byte[] frame, IPEndPoint remote)
    {
        try
        {
            lock (gate)
            {
                if (disposed) return;
                if (!server)
                {
                    // Outside the result window, responses are dropped before parsing.
                    if (deadline == 0 || Environment.TickCount64 > deadline) return;
                    var identity = ProfinetDiscoveryController.ReadIdentity(frame, mac, transaction);
                    // Re-parses only to get the responder's source MAC, which is reported as a hex
                    // string with the identity.
                    DcpProtocol.FromEthernet(frame, out byte[] d, out _);
                    Discovered?.Invoke(Convert.ToHexString(d), identity);
                    return;
                }
                // A null reply means the frame was foreign or unsupported; malformed frames throw
                // InvalidDataException, which the outer catch swallows.
                byte[] reply = device.HandleIdentify(frame);
                if (reply == null) return;
                // The delay comes from the last two MAC bytes modulo the request's ResponseDelay,
                // times 10 ms. For example, the test responder's MAC ending 00 02 with a delay of
                // 128 gives 2 % 128 = 2, so 20 ms.
                var request = DcpProtocol.FromEthernet(frame, out _, out _);
                // Deterministic per-device delay bucket, 10 ms per virtual device bucket.
                int millis = (mac[4] * 256 + mac[5]) % Math.Max(1, (int)request.ResponseDelay);
                // No more than 64 replies wait at once; Respond's finally block frees the slot.
                if (responsesPending < 64)
                {
                    responsesPending++;
                    // Not awaited, so the lock is released while the delay runs.
                    _ = Respond(reply, remote, millis * 10);
                }
            }
        }
        catch (InvalidDataException) { }
    }
    async Task Respond(byte[] response, IPEndPoint remote, int delay)
    {
        try
        {
            // Dispose cancels this token, which ends pending waits through
            // OperationCanceledException.
            await Task.Delay(delay, cancel.Token);
            lock (gate)
            {
                // Dispose may have run during the delay, in which case the socket or capture must
                // not be used.
                if (disposed) return;
                Send(response, remote);
                Activity?.Invoke("Identify response sent for " + settings.StationName);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!cancel.IsCancellationRequested) Activity?.Invoke("Response failed: " + ex.Message); }
        finally { lock (gate) responsesPending--; }
    }
    /// <summary>
    /// In capture mode remote is unused; the frame already carries the destination MAC.
    /// </summary>
    void Send(byte[] frame, IPEndPoint remote) { if (udp != null) udp.Send(frame, frame.Length, remote); else capture.SendPacket(frame); }
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            // Cancelling ends ReceiveLoop and any pending Respond delays.
            cancel.Cancel();
            udp?.Dispose();
        }
        // The capture is stopped outside the lock, so a Packet callback waiting on gate can
        // return, see disposed, and finish.
        if (capture != null)
        {
            capture.OnPacketArrival -= Packet;
            try { capture.StopCapture(); }
            finally { capture.Close(); capture.Dispose(); }
        }
    }
}
