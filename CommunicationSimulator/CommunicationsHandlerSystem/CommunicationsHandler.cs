using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Timers;
using Multimedia;

using System.Runtime.InteropServices;


using SharpPcap;
using SharpPcap.LibPcap;
using PacketDotNet;
using ProtocolType = System.Net.Sockets.ProtocolType;
using System.Net.NetworkInformation;
using CanCommunication;
using Common;
using EtherCatCommunication;


namespace CommunicationsHandlerSystem
{
    public partial class CommunicationsHandler
    {
        private OrderedSessionTracker etherCatSessions;
        private long etherCatSequence;

        public MessageSource DeviceID;
        public int AutoTCPListenDisconnectTimeMS;
        public int WaitOnResponseTimeoutMS;

        public event Action<PassiveCaptureChunk> PassiveChunkCaptured;
        public bool PassiveTcpDecoderOnly { get; set; }
        public event Action<CaptureFrame> EtherCatFrameCaptured;
        public event Action<SessionBoundary> EtherCatSessionStarted;

        private bool mPortsAlreadOpen;
        public bool ShowPings
        {
            get { return mShowPings; }
            set { mShowPings = value; }
        }

        public bool ShowSynAckFin
        {
            get { return mShowSynAckFin; }
            set { mShowSynAckFin = value; }
        }

        public bool PortsAlreadyOpen
        {
            get { return MPortsAlreadOpen; }
            set { MPortsAlreadOpen = value; }
        }
        public bool MPortsAlreadOpen
        {
            get { return mPortsAlreadOpen; }
            set { mPortsAlreadOpen = value; }
        }
        private bool mShowPings;
        private bool mShowSynAckFin;
        private Encoding mEncoder = Encoding.GetEncoding("iso-8859-1");
        private ReceiveTermMode mReceiveTermMode;
        private CommunicationType mCommunicationType;
        private MessageConverterType mMessageConverterType;

        private SerialPort mSerialPort_Primary;
        private SerialReceiveSession serialReceiveSession;
        private void StopSerialReceiver()
        {
            var session = serialReceiveSession;
            if (session == null)
                return;
            MPortsAlreadOpen = false;
            session.Stop();   // may throw if the receive thread is finishing
            serialReceiveSession = null;
        }
        public SerialPort SerialPort_Primary { get { return mSerialPort_Primary; } }

        // LAN packets accumulated over the terminator timeout before one
        // coherent message is posted. Keyed by the source of each packet so
        // chunks of different origins never interleave into a single message.
        private readonly object lanTimeoutLock = new object();
        private readonly object lanTimeoutDeliveryLock = new object();
        private readonly Dictionary<string, LanTimeoutBuffer> lanTimeoutBuffers =
            new Dictionary<string, LanTimeoutBuffer>();

        private sealed class LanTimeoutBuffer
        {
            public List<byte> Bytes = new List<byte>();
            public DataPacket LastPacket;
            public long LastArrival;
            public System.Threading.Timer Timer;
        }

        private void ClearLanTimeoutBuffers()
        {
            lock (lanTimeoutLock)
            {
                foreach (var state in lanTimeoutBuffers.Values)
                    state.Timer.Dispose();
                lanTimeoutBuffers.Clear();
            }
        }

        // Captured-but-untransmitted LAN bytes plus serial staging. No deadline
        // state is consumed: timers may fire later and deliver current bytes.
        private byte[] ReceiveBufferSnapshot()
        {
            lock (lanTimeoutLock)
            {
                var snapshot = new List<byte>();
                if (mByteBufferList != null) snapshot.AddRange(mByteBufferList);
                foreach (var state in lanTimeoutBuffers.Values)
                    snapshot.AddRange(state.Bytes);
                return snapshot.ToArray();
            }
        }

        private void BufferLanTimeoutPacket(DataPacket packet)
        {
            // Report every packet the instant it is captured, before the
            // message timeout, so the UI can show unfinished messages too.
            PacketRecevied?.Invoke(this, packet);

            string key = packet.SourceIP.ToString();
            lock (lanTimeoutLock)
            {
                LanTimeoutBuffer state;
                if (!lanTimeoutBuffers.TryGetValue(key, out state))
                {
                    state = new LanTimeoutBuffer();
                    state.Timer = new System.Threading.Timer(_ => FlushLanTimeoutBuffer(key, state), null, Timeout.Infinite, Timeout.Infinite);
                    lanTimeoutBuffers.Add(key, state);
                }
                state.Bytes.AddRange(packet.Data);
                state.LastPacket = packet;
                state.LastArrival = Stopwatch.GetTimestamp();
                state.Timer.Change(Math.Max(1, TerminatorTimeout), Timeout.Infinite);
            }
        }

        private void FlushLanTimeoutBuffer(string key, LanTimeoutBuffer state)
        {
            lock (lanTimeoutDeliveryLock)
            {
                Common_DataTypes.MessagePacket messagePacket;
                lock (lanTimeoutLock)
                {
                    LanTimeoutBuffer current;
                    if (mCommunicationType != CommunicationType.Ethernet_IP ||
                        ReceiveTermMode != ReceiveTermMode.TimeoutTerminator ||
                        !lanTimeoutBuffers.TryGetValue(key, out current) || !ReferenceEquals(current, state)
                        || state.Bytes.Count == 0)
                    {
                        return;
                    }

                    // A packet can be assigned between timer expiration and
                    // taking this lock. Re-arm for the remainder of its window
                    // instead of flushing before that packet's terminator.
                    double elapsedMilliseconds =
                        (Stopwatch.GetTimestamp() - state.LastArrival) * 1000.0 / Stopwatch.Frequency;
                    double remainingMilliseconds = TerminatorTimeout - elapsedMilliseconds;
                    if (remainingMilliseconds > 0)
                    {
                        state.Timer.Change(Math.Max(1, (int)Math.Ceiling(remainingMilliseconds)), Timeout.Infinite);
                        return;
                    }

                    messagePacket = new Common_DataTypes.MessagePacket
                    {
                        Data = state.Bytes.ToArray(),
                        DataPacket = state.LastPacket,
                        TimeStamp = state.LastPacket.TimeStamp,
                        SynchronousResponse = mQueueSendsUntilReponse
                    };
                    state.Bytes.Clear();
                    state.LastPacket = null;
                }

                MessageReceived?.Invoke(this, messagePacket);
                CheckForEmptyBuffer();
                MessageReceivedPostHandeler();
            }
        }

        // Regex Message Detection
        private string mRegExPatternForMessageDetection = ".*";
        public string RegExPatternForMessageDetection
        {
            get
            {
                return mRegExPatternForMessageDetection;
            }
            set
            {
                mRegExPatternForMessageDetection = value;
            }
        }

        // TCP/UDP Communications
        private Socket mTCP_Listener_Handler_Socket;
        private Socket mTCP_Listener_Socket;
        private IPEndPoint mTCP_Local_EndPoint;

        public string mRemote1_Nickname = "";
        public string Remote1_Nickname
        {
            get
            {
                return mRemote1_Nickname;
            }
            set
            {
                mRemote1_Nickname = value;
            }
        }
        public string Remote2_Nickname { get; set; }

        private Socket mTCP_Connect_Socket;
        private Socket mTCP_Socket_Client;

        private UdpClient mUDP_Client;
        private UDPData mUDP_Receive_DataBuffer;

        private IPEndPoint mUDP_Local_EndPoint;
        private IPEndPoint mUDP_Remote_EndPoint;
        public IPEndPoint UDP_RemoteEndPoint { get { return mUDP_Remote_EndPoint; } }
        public IPEndPoint UDP_LocalEndPoint { get { return mUDP_Local_EndPoint; } }
        public bool UDP_Multicast_SendEnabled => mCommunicationType != CommunicationType.UDPMulticast || udpMulticastOperation != UdpMulticastOperation.Receive;
        public bool UDP_Multicast_ReceiveEnabled => mCommunicationType == CommunicationType.UDPMulticast && udpMulticastOperation != UdpMulticastOperation.Transmit;
        public IPEndPoint UDP_BoundEndPoint { get { try { return mUDP_Client?.Client?.LocalEndPoint as IPEndPoint; } catch (ObjectDisposedException) { return null; } catch (SocketException) { return null; } } }
        private UdpMulticastOperation udpMulticastOperation;
        private IPAddress udpMulticastInterface;
        private int udpMulticastTtl;
        private int udpMulticastInterfaceIndex;
        private bool udpMulticastLoopback;
        private bool udpMulticastSharePort;

        private IPEndPoint mTCP_Remote_EndPoint;

        // Data Buffer
        private Stopwatch mStopwatchData;
        private Stopwatch mStopwatchMessage;
        private List<byte> mByteBufferList;
        private DataPacket mlastDataPacket;
        private int mCheckBufferTime;
        // Unified timer for time-based message detection
        private System.Timers.Timer mTimerBufferCheck;
        private Multimedia.Timer mTimerTerminator;
        private System.Timers.Timer mTimer_Connection;

        // TCP Listen AutoDisconnect
        private System.Timers.Timer mWaitOnResponse_Timeout;
        private System.Timers.Timer mTimer_AutoDisconnectTCP;

        // Filters
        private List<IPAddress> mSourceIpFilters = new List<IPAddress>();
        private List<IPAddress> mDestinationIpFilters = new List<IPAddress>();
        private bool mMergeSourceAndDestinationPorts;
        private List<int> mSourcePortsFilters;
        private List<int> mDestinationPortsFilters;

        // Terminators
        private byte[] mStartTerminatorsReading;
        private byte[] mEndTerminatorsForReading;
        private byte[] mStartTerminatorsForSending;
        private byte[] mEndTerminatorsForSending;
        public int Term_Byte_Count = 1;

        // Send and Wait for Response
        private bool mQueueSendsUntilReponse;
        private Queue<byte[]> SendQueue = new Queue<byte[]>();

        public CommunicationsHandler()
        {
            mTimer_AutoDisconnectTCP = new System.Timers.Timer();
            mTimer_AutoDisconnectTCP.Elapsed += new ElapsedEventHandler(AutoDisconnectTCP_Elapsed);
            mWaitOnResponse_Timeout = new System.Timers.Timer();
            mWaitOnResponse_Timeout.Elapsed += new ElapsedEventHandler(WaitOnResponse_Timeout_Elapsed);
        }

        // Message Detection
        public ReceiveTermMode ReceiveTermMode
        {
            get
            {
                return mReceiveTermMode;
            }
            set
            {
                bool flush = mCommunicationType == CommunicationType.Ethernet_IP &&
                    mReceiveTermMode == ReceiveTermMode.TimeoutTerminator &&
                    mReceiveTermMode != value;
                if (mReceiveTermMode != value)
                    ClearLanTimeoutBuffers();
                mReceiveTermMode = value;
                if (flush)
                    CheckForEmptyBuffer();
            }
        }
        public List<IPAddress> SourceIpFilters
        {
            get
            {
                return mSourceIpFilters;
            }
            set
            {
                mSourceIpFilters = value;
            }
        }
        public List<IPAddress> DestinationIpFilters
        {
            get
            {
                return mDestinationIpFilters;
            }
            set
            {
                mDestinationIpFilters = value;
            }
        }
        public bool MergeSourceAndDestinationPorts
        {
            get
            {
                return mMergeSourceAndDestinationPorts;
            }
            set
            {
                mMergeSourceAndDestinationPorts = value;
            }
        }
        public List<int> SourcePortsFilters
        {
            get
            {
                return mSourcePortsFilters;
            }
            set
            {
                mSourcePortsFilters = value;
            }
        }
        public List<int> DestinationPortsFilters
        {
            get
            {
                return mDestinationPortsFilters;
            }
            set
            {
                mDestinationPortsFilters = value;
            }
        }
        public int TerminatorTimeout
        {
            get
            {
                if (mTimerTerminator == null)
                {
                    mTimerTerminator = new Multimedia.Timer();
                    mTimerTerminator.Tick += new EventHandler(mTimerTerminator_Tick);
                    mTimerTerminator.Resolution = 1;
                }
                return mTimerTerminator.Period;
            }
            set
            {
                if (value != 0)
                {
                    if (mTimerTerminator == null)
                    {
                        mTimerTerminator = new Multimedia.Timer();
                        mTimerTerminator.Tick += new EventHandler(mTimerTerminator_Tick);
                        mTimerTerminator.Resolution = 1;
                    }
                    mTimerTerminator.Period = value;
                }
            }
        }
        public double BufferCheckTimeout
        {
            get
            {
                if (mTimerBufferCheck == null)
                {
                    mTimerBufferCheck = new System.Timers.Timer();
                    mTimerBufferCheck.Elapsed += new ElapsedEventHandler(Buffer_TimeoutElapsed);
                }
                return mTimerBufferCheck.Interval;
            }
            set
            {
                if (mTimerBufferCheck == null)
                {
                    mTimerBufferCheck = new System.Timers.Timer();
                    mTimerBufferCheck.Elapsed += new ElapsedEventHandler(Buffer_TimeoutElapsed);
                }
                mTimerBufferCheck.Interval = value;
            }
        }
        public int CheckBufferTime { get { return mCheckBufferTime; } set { mCheckBufferTime = value; } }
        // Terminators
        public byte[] StartTerminatorsForReading { get { return mStartTerminatorsReading; } set { mStartTerminatorsReading = value; } }
        public byte[] EndTerminatorsForReading { get { return mEndTerminatorsForReading; } set { mEndTerminatorsForReading = value; } }
        public byte[] StartTerminatorsForSending { get { return mStartTerminatorsForSending; } set { mStartTerminatorsForSending = value; } }
        public byte[] EndTerminatorsForSending { get { return mEndTerminatorsForSending; } set { mEndTerminatorsForSending = value; } }

        // Send and Wait for Response
        public bool QueueSendsUntilReponse
        {
            get
            {
                return mQueueSendsUntilReponse;
            }
            set
            {
                mQueueSendsUntilReponse = value;
                if (mQueueSendsUntilReponse) { WaitOnResponse_Start(); }
            }
        }

        // Packet Sniffer
        public Lan_Protocol SnifferProtocol;
        public IPAddress Device1IP;
        public IPAddress Device2IP;
        private PacketLogging_Options mPacketLogging_Options;
        public PacketLogging_Options PacketLogging_Options {
            get { return mPacketLogging_Options; }
            set { mPacketLogging_Options = value; }
        }
        // UDP MITM mode: deterministic one-to-one datagram forwarding. The
        // receiver keeps UDPClient's explicitly bound unicast socket, preserving
        // its ephemeral device-facing source port.
        private bool udpMitm;
        private volatile CommunicationsHandler udpMitmTarget;
        // Reporting is deliberately off the receive callback and below the
        // NIC/socket buffers. This prevents a UI floor or rendered log from
        // stopping the wire-rate copy in either direction.
        private volatile UdpMitmReports udpMitmReports;
        private sealed class UdpMitmReports
        {
            public readonly Queue<DataPacket> Packets = new Queue<DataPacket>();
            public bool Running;
            public long PendingBytes;
        }
        public event DataReceviedEventHandler UdpMitmDatagramForwarded;
        private void QueueUdpMitmReport(DataPacket packet)
        {
            UdpMitmReports reports = udpMitmReports;
            if (reports == null) return;

            bool start = false, overflow = false;
            lock (reports.Packets)
            {
                if (!ReferenceEquals(reports, udpMitmReports)) return;
                if (reports.Packets.Count >= 4096 || reports.PendingBytes + packet.Data.Length > 16777216)
                {
                    overflow = true;
                }
                else
                {
                    reports.Packets.Enqueue(packet);
                    reports.PendingBytes += packet.Data.Length;
                    if (!reports.Running) { reports.Running = true; start = true; }
                }
            }
            if (overflow)
            {
                FailOpen("UDP MITM reporting " + mUDP_Local_EndPoint, new InvalidOperationException("The UDP reporting queue is full (4096 datagrams or 16 MiB). Forwarding stopped; reduce script/reporting load before reconnecting."), false);
                return;
            }
            if (!start) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                while (ReferenceEquals(reports, udpMitmReports))
                {
                    DataPacket packet;
                    lock (reports.Packets)
                    {
                        if (reports.Packets.Count == 0) { reports.Running = false; break; }
                        packet = reports.Packets.Dequeue();
                        reports.PendingBytes -= packet.Data.Length;
                    }
                    try
                    {
                        if (!ReferenceEquals(reports, udpMitmReports)) break;
                        ProcessForMessageDetection(packet, MessageDetectionOverride.None);
                        if (ReferenceEquals(reports, udpMitmReports)) { ResetBufferTimer(); ResetTerminatorTimer(); }
                    }
                    catch (Exception ex)
                    {
                        if (ReferenceEquals(reports, udpMitmReports))
                            FailOpen("UDP MITM reporting " + mUDP_Local_EndPoint, ex, false);
                        break;
                    }
                }
            });
        }
        public void UDP_MITM_SetupCommunications(string localIp, int localPort, string remoteIp, int remotePort)
        {
            if (!IPAddress.TryParse(localIp, out var local) || local.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException("Local IP must be an IPv4 address (0.0.0.0 is allowed).");
            if (!IPAddress.TryParse(remoteIp, out var remote) || remote.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException("Device IP must be a unicast IPv4 address.");
            byte[] localAddress = local.GetAddressBytes();
            byte[] remoteAddress = remote.GetAddressBytes();
            if (localAddress[0] >= 224 || remoteAddress[0] >= 224 || remoteAddress[0] == 0)
                throw new ArgumentException("UDP MITM requires unicast device addresses and local interfaces; multicast/broadcast is not supported.");
            if (localPort < 1 || localPort > 65535 || remotePort < 1 || remotePort > 65535)
                throw new ArgumentOutOfRangeException("port", "Both local and device UDP ports must be between 1 and 65535.");
            UDP_SetupCommunications(localPort, localIp, remotePort, remoteIp);
            udpMitm = true;
        }

        public bool UDP_MITM_StartReceiving(CommunicationsHandler target)
        {
            if (!udpMitm || !MPortsAlreadOpen || target == null || !target.udpMitm || !target.MPortsAlreadOpen)
                throw new InvalidOperationException("Both UDP MITM sockets must be open before forwarding starts.");
            udpMitmTarget = target;
            try
            {
                StartUdpReceive();
                return true;
            }
            catch (Exception error)
            {
                return FailOpen("UDP MITM receiver " + mUDP_Local_EndPoint, error);
            }
        }

        private void StartUdpReceive()
        {
            var data = mUDP_Receive_DataBuffer;
            data.receiveEndpoint = new IPEndPoint(IPAddress.Any, 0);
            data.receiveSocket.BeginReceiveFrom(data.receiveBuffer, 0, data.receiveBuffer.Length,
                SocketFlags.None, ref data.receiveEndpoint, UDP_Receive, data);
        }

        private bool ForwardUdpDatagram(byte[] bytes)
        {
            UdpClient client = mUDP_Client;
            if (client == null || !MPortsAlreadOpen) return false;
            try { client.Send(bytes, bytes.Length, mUDP_Remote_EndPoint); return true; }
            catch (Exception error) { return FailOpen("UDP MITM send to " + mUDP_Remote_EndPoint, error, false); }
        }

        private static bool IsIpv4Multicast(IPAddress address)
        {
            byte[] b = address.GetAddressBytes();
            return b.Length == 4 && b[0] >= 224 && b[0] <= 239;
        }

        private static IPAddress UDP_AdapterAddress(IPPacketInformation info, IPEndPoint local)
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties properties = nic.GetIPProperties();
                var v4 = properties.GetIPv4Properties();
                if (v4?.Index != info.Interface) continue;
                IPAddress fallback = null;
                foreach (var unicast in properties.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (unicast.Address.Equals(info.Address) || unicast.Address.Equals(local.Address)) return unicast.Address;
                    fallback ??= unicast.Address;
                }
                return fallback;
            }
            return null;
        }

        // Mono has no ReceiveMessageFrom: a datagram counts as sent to the bound address on the joined interface.
        private IPPacketInformation UdpPacketInformation() => (IPPacketInformation)Activator.CreateInstance(typeof(IPPacketInformation),
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { mUDP_Local_EndPoint.Address, udpMulticastInterfaceIndex }, null);

        private void UDP_Receive(IAsyncResult result)
        {
            var data = (UDPData)result.AsyncState;
            UdpClient owningClient = data.client;
            if (!ReferenceEquals(owningClient, mUDP_Client)) return;
            bool mitm = udpMitm;
            IPEndPoint source = data.remote;
            try
            {
                SocketFlags flags = SocketFlags.None;
                int bytesRead = data.receiveSocket.EndReceiveFrom(result, ref data.receiveEndpoint); IPPacketInformation info = UdpPacketInformation();
                source = (IPEndPoint)data.receiveEndpoint;
                if (IsIpv4Multicast(mUDP_Local_EndPoint.Address) && !info.Address.Equals(mUDP_Local_EndPoint.Address)) { if (ReferenceEquals(owningClient, mUDP_Client)) StartUdpReceive(); return; }
                if (mCommunicationType == CommunicationType.UDPMulticast && udpMulticastInterfaceIndex != 0 && info.Interface != udpMulticastInterfaceIndex) { if (ReferenceEquals(owningClient, mUDP_Client)) StartUdpReceive(); return; }
                if (mitm && !source.Equals(mUDP_Remote_EndPoint)) { if (ReferenceEquals(owningClient, mUDP_Client)) StartUdpReceive(); return; }
                byte[] buffer = new byte[bytesRead]; Buffer.BlockCopy(data.receiveBuffer, 0, buffer, 0, bytesRead);
                if (!ReferenceEquals(owningClient, mUDP_Client)) return;
                if (mitm && (udpMitmTarget == null || !udpMitmTarget.ForwardUdpDatagram(buffer))) return;
                // On an ordinary/multicast local wildcard socket, the packet
                // metadata gives the Ethernet-selected IPv4 adapter. MITM keeps
                // its explicitly bound device-facing capture adapter.
                byte[] payload = buffer; Array.Resize(ref payload, bytesRead);
                DataPacket packet = new DataPacket
                {
                    Data = payload,
                    SourceIP = source.Address,
                    SourcePort = source.Port,
                    DestinationIP = info.Address,
                    DestinationPort = ((IPEndPoint)data.receiveSocket.LocalEndPoint).Port,
                    LocalAdapterIP = mitm ? info.Address : mCommunicationType == CommunicationType.UDPMulticast && !udpMulticastInterface.Equals(IPAddress.Any) ? udpMulticastInterface : UDP_AdapterAddress(info, (IPEndPoint)data.receiveSocket.LocalEndPoint),
                    DeviceNickname = Remote1_Nickname,
                    TimeStamp = DateTime.Now
                };
                if (mitm)
                {
                    UdpMitmDatagramForwarded?.Invoke(this, packet);
                    QueueUdpMitmReport(packet);
                    if (ReferenceEquals(owningClient, mUDP_Client)) StartUdpReceive();
                }
                else
                {
                    ProcessForMessageDetection(packet, MessageDetectionOverride.None);
                    ResetBufferTimer(); ResetTerminatorTimer();
                    if (ReferenceEquals(owningClient, mUDP_Client)) StartUdpReceive();
                }
            }
            catch (ObjectDisposedException e) { Console.WriteLine(e.Message); }
            catch (SocketException e)
            {
                if ((mitm || mCommunicationType == CommunicationType.UDPMulticast) && ReferenceEquals(owningClient, mUDP_Client))
                    FailOpen("UDP receive " + mUDP_Local_EndPoint, e, false);
                else Console.WriteLine(e.Message);
            }
            catch (InvalidOperationException e)
            {
                if ((mitm || mCommunicationType == CommunicationType.UDPMulticast) && ReferenceEquals(owningClient, mUDP_Client))
                    FailOpen("UDP processing " + mUDP_Local_EndPoint, e, false);
                else Console.WriteLine(e.Message);
            }
            catch (Exception e)
            {
                if (mitm || mCommunicationType == CommunicationType.UDPMulticast)
                {
                    if (ReferenceEquals(owningClient, mUDP_Client))
                        FailOpen("UDP processing " + mUDP_Local_EndPoint, e, false);
                }
                else throw;
            }
        }

        // Serial Comms Setup
        public void Serial_SetupCommunications(string PortName, int BaudRate, int DataBits, Parity Parity, StopBits StopBits, Handshake Handshake)
        {
            CleanupTransport();
            mCommunicationType = CommunicationType.Serial;
            mSerialPort_Primary = new SerialPort();
            mSerialPort_Primary.PortName = PortName;
            mSerialPort_Primary.BaudRate = BaudRate;
            mSerialPort_Primary.DataBits = DataBits;
            mSerialPort_Primary.Parity = Parity;
            mSerialPort_Primary.StopBits = StopBits;
            mSerialPort_Primary.Handshake = Handshake;

            mStopwatchMessage = new Stopwatch();
            mStopwatchMessage.Start();

            mStopwatchData = new Stopwatch();
            mStopwatchData.Start();

            mByteBufferList = new List<byte>();
            serialReceiveSession = new SerialReceiveSession(this, mSerialPort_Primary);
        }

        public byte[] DumpBuffer()
        {
            lock (lanTimeoutLock)
            {
                byte[] pendingData = ReceiveBufferSnapshot();
                mByteBufferList?.Clear();
                ClearLanTimeoutBuffers();
                return pendingData;
            }
        }

        private void ReceiveSerialBytes(SerialReceiveSession session)
        {
            if (session.Stopping || !ReferenceEquals(session.Port, mSerialPort_Primary))
                return;

            ResetBufferTimer();
            ResetTerminatorTimer();

            int bytesAvailable = session.Port.BytesToRead;
            byte[] dataRead = new byte[bytesAvailable];
            int bytesRead = session.Port.Read(dataRead, 0, bytesAvailable);
            if (bytesRead <= 0 || session.Stopping)
                return;
            if (bytesRead != dataRead.Length)
                Array.Resize(ref dataRead, bytesRead);

            PassiveChunkCaptured?.Invoke(new PassiveCaptureChunk(DateTime.UtcNow, "serial", 0, "", 0, 0u, false, false, false, dataRead));

            DataPacket packet = new DataPacket
            {
                DeviceNickname = Remote1_Nickname,
                Data = dataRead,
                TimeStamp = DateTime.Now
            };
            ProcessForMessageDetection(packet, MessageDetectionOverride.None);
        }

        // Can Comms Setup
        private CanBus mCanBus; public CanBus CANBus { get { return mCanBus; } set { mCanBus = value; if (mCanDevice != null) { mCanDevice.CanBus = mCanBus; } } }
        private ICanDevice mCanDevice; public ICanDevice CanDevice { get { return mCanDevice; } set { mCanDevice = value; } }
        public void CAN_SetupCommunications(string deviceHardwareID, string chn1BaudRate, string chn1DescriptorFilePath, string chn2BaudRate, string chn2DescriptorFilePath)
        {
            mCommunicationType = CommunicationType.CANBUS;

            if (mCanDevice != null && mCanDevice.IsOpen)
                return;

            mCanBus.ClearCanLiveMessages();
            mCanBus.ClearCanWatchRecordings();
            if (mCanDevice != null) { ((IDisposable)mCanDevice).Dispose(); }
            mCanDevice =
                string.IsNullOrEmpty(deviceHardwareID) || deviceHardwareID.Trim().Length == 0 ? null
                : CanDeviceRegistry.Create(deviceHardwareID); // hardware IO is deliberately deferred to open
            if (mCanDevice == null) { return; }
            mCanDevice.CanBus = mCanBus;
            mCanDevice.Channel1BaudRate = Convert.ToInt32(chn1BaudRate);
            mCanDevice.Channel2BaudRate = Convert.ToInt32(chn2BaudRate);
        }

        // UDP Comms Setup
        public void UDP_SetupCommunications(int UdpListenPort, string ListenIpMask, int UdpWritePort, string UdpWriteIpMask)
        {
            CleanupTransport();
            udpMitm = false;
            mCommunicationType = CommunicationType.UDP;
            mStopwatchMessage = new Stopwatch();
            mStopwatchMessage.Start();

            mStopwatchData = new Stopwatch();
            mStopwatchData.Start();

            mByteBufferList = new List<byte>();

            mUDP_Local_EndPoint = new IPEndPoint(IPAddress.Parse(ListenIpMask), UdpListenPort);
            mUDP_Remote_EndPoint = UdpWritePort == 0 ? null : new IPEndPoint(IPAddress.Parse(UdpWriteIpMask), UdpWritePort);
        }

        public void UDP_Multicast_SetupCommunications(string group, int port, string interfaceIp,
            UdpMulticastOperation operation, int ttl, bool loopback, bool sharePort)
        {
            IPAddress groupAddress = UdpMulticastValidation.Group(group);
            IPAddress adapterAddress = UdpMulticastValidation.Interface(interfaceIp);
            if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException(nameof(port), "Group port must be 1-65535.");
            if (ttl < 0 || ttl > 255) throw new ArgumentOutOfRangeException(nameof(ttl), "TTL must be 0-255.");
            if (!Enum.IsDefined(typeof(UdpMulticastOperation), operation))
                throw new ArgumentException("Choose a valid multicast operation.");
            UDP_SetupCommunications(port, groupAddress.ToString(),
                operation == UdpMulticastOperation.Receive ? 0 : port, groupAddress.ToString());
            mCommunicationType = CommunicationType.UDPMulticast;
            udpMulticastOperation = operation;
            udpMulticastInterface = adapterAddress;
            udpMulticastTtl = ttl;
            udpMulticastLoopback = loopback;
            udpMulticastSharePort = sharePort;
            ReceiveTermMode = ReceiveTermMode.AllAvailableBytes;
        }

        private bool OpenUdpMulticast()
        {
            try
            {
                udpMulticastInterfaceIndex = 0;
                bool specificInterface = !udpMulticastInterface.Equals(IPAddress.Any);
                if (specificInterface)
                {
                    foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        IPInterfaceProperties properties = adapter.GetIPProperties();
                        foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
                            if (unicast.Address.Equals(udpMulticastInterface))
                                udpMulticastInterfaceIndex = properties.GetIPv4Properties()?.Index ?? 0;
                    }
                    // IPAddress.Loopback (127.0.0.1) is an adapter-independent
                    // local multicast interface and has no adapter index.
                    if (udpMulticastInterfaceIndex == 0 && !IPAddress.IsLoopback(udpMulticastInterface))
                        throw new ArgumentException("Multicast Interface IP is not assigned to a local IPv4 adapter.");
                }

                mUDP_Client = new UdpClient(AddressFamily.InterNetwork);
                // Only a receiving socket may share its group:port with
                // other local sockets.
                bool bindForReceive = UDP_Multicast_ReceiveEnabled;
                mUDP_Client.ExclusiveAddressUse = !bindForReceive || !udpMulticastSharePort;
                mUDP_Client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive,
                    bindForReceive && udpMulticastSharePort);
                mUDP_Client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
                mUDP_Client.Client.Bind(new IPEndPoint(bindForReceive ? IPAddress.Any : udpMulticastInterface,
                    bindForReceive ? mUDP_Local_EndPoint.Port : 0));
                mUDP_Client.MulticastLoopback = udpMulticastLoopback;
                mUDP_Client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, udpMulticastTtl);
                if (specificInterface)
                    mUDP_Client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, udpMulticastInterface.GetAddressBytes());
                if (bindForReceive)
                {
                    if (udpMulticastInterface.Equals(IPAddress.Any))
                        mUDP_Client.JoinMulticastGroup(mUDP_Local_EndPoint.Address);
                    else
                        mUDP_Client.JoinMulticastGroup(mUDP_Local_EndPoint.Address, udpMulticastInterface);
                    mUDP_Receive_DataBuffer = new UDPData { client = mUDP_Client, receiveSocket = mUDP_Client.Client, remote = mUDP_Local_EndPoint };
                }
                MPortsAlreadOpen = true;
                ConnectionEvents?.Invoke(this, new ConnectionArgs { connectionEventTypes = ConnectionEventTypes.ConnectSuccess,
                    Message = "UDP Multicast " + udpMulticastOperation + ": group " + mUDP_Local_EndPoint +
                    ", interface " + udpMulticastInterface + ", local " + UDP_BoundEndPoint +
                    (UDP_Multicast_SendEnabled ? ", TTL " + udpMulticastTtl + ", loopback " + udpMulticastLoopback : ", transmission disabled") });
                if (bindForReceive && MPortsAlreadOpen && mUDP_Client != null) StartUdpReceive();
                return true;
            }
            catch (Exception e) { return FailOpen("UDP Multicast " + mUDP_Local_EndPoint, e, true); }
        }

        // TCP Client Setup
        public bool TCP_Connect_SetupCommunications(string Host, int TcpPortNumber)
        {
            CleanupTransport();
            mTCP_Remote_EndPoint = null;
            mCommunicationType = CommunicationType.TCPConnect;
            mStopwatchMessage = new Stopwatch();
            mStopwatchData = new Stopwatch();
            mByteBufferList = new List<byte>();
            try
            {
                IPAddress ipAddress;
                if (IPAddress.TryParse(Host, out ipAddress))
                {
                    mTCP_Remote_EndPoint = new IPEndPoint(ipAddress, TcpPortNumber);
                }
                else
                {
                    mTCP_Remote_EndPoint = GetIPEndPointFromHostName(Host, TcpPortNumber, false);
                }
            }
            catch (Exception e)
            {
                return FailOpen("TCP remote " + Host + ":" + TcpPortNumber, e);
            }
            if (mTCP_Remote_EndPoint != null)
            {
                mTCP_Connect_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                return true;
            }
            return FailOpen("TCP remote " + Host + ":" + TcpPortNumber, new InvalidOperationException("Host name could not be resolved."));
        }
        private readonly object connectionLock = new object();
        public static IPEndPoint GetIPEndPointFromHostName(string hostName, int port, bool throwIfMoreThanOneIP)
        {
            var addresses = System.Net.Dns.GetHostAddresses(hostName);
            var address = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork);
            if (address == null)
                throw new InvalidOperationException($"No IPv4 address was found for host {hostName}.");
            return new IPEndPoint(address, port);
        }
        private void TCP_Connect_Connected(IAsyncResult iar)
        {
            var client = (Socket)iar.AsyncState;
            lock (connectionLock)
            {
                // Ignore callbacks for an attempt that was already cancelled
                // and replaced by Close or a failed reconnect.
                if (!ReferenceEquals(client, mTCP_Connect_Socket))
                    return;
                try
                {
                    client.EndConnect(iar);
                    mTCP_Socket_Client = client;
                    StopConnectTimer();
                    MPortsAlreadOpen = true;
                    client.BeginReceive(mTCP_Received_Data, 0, mTCP_Received_Data_Size, SocketFlags.None, new AsyncCallback(TCP_Connect_ReceiveData), client);
                    ConnectionEvents?.Invoke(this, new ConnectionArgs
                    {
                        connectionEventTypes = ConnectionEventTypes.ConnectSuccess,
                        Message = "Connected to: " + mTCP_Remote_EndPoint.Address.ToString() + ":" + mTCP_Remote_EndPoint.Port.ToString()
                    });
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (Exception error)
                {
                    FailOpen("TCP remote " + mTCP_Remote_EndPoint, error);
                }
            }
        }

        private int mTCP_Received_Data_Size = 1024;
        private byte[] mTCP_Received_Data = new byte[1024];
        private void TCP_Connect_ReceiveData(IAsyncResult iar)
        {
            ResetBufferTimer();
            ResetTerminatorTimer();

            var client = (Socket)iar.AsyncState;
            if (!ReferenceEquals(client, mTCP_Connect_Socket))
                return;
            try
            {
                int bytesRead = client.EndReceive(iar);

                if (bytesRead > 0)
                {
                    var dataRead = new byte[bytesRead];
                    Array.Copy(mTCP_Received_Data, dataRead, bytesRead);
                    DataPacket packet = new DataPacket
                    {
                        Data = dataRead,
                        DeviceNickname = Remote1_Nickname,
                        TimeStamp = DateTime.Now
                    };

                    ProcessForMessageDetection(packet, MessageDetectionOverride.None);
                    // One outstanding receive per socket.
                    mTCP_Socket_Client.BeginReceive(mTCP_Received_Data, 0, mTCP_Received_Data_Size, SocketFlags.None, new AsyncCallback(TCP_Connect_ReceiveData), mTCP_Socket_Client);
                }
                else
                {
                    // Disconnected
                    Console.WriteLine("Remote device has disconnected...");
                    if (ConnectionEvents != null)
                    {
                        ConnectionEvents.Invoke(this, new ConnectionArgs
                        {
                            connectionEventTypes = ConnectionEventTypes.Disconnected,
                            Message = "Remote device has disconnected..."
                        });
                    }
                    MPortsAlreadOpen = false;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                if (ReferenceEquals(client, mTCP_Connect_Socket))
                {
                    MPortsAlreadOpen = false;
                    ConnectionEvents?.Invoke(this, new ConnectionArgs
                    {
                        connectionEventTypes = ConnectionEventTypes.Disconnected,
                        Message = "Remote device has disconnected: " + e.Message
                    });
                }
            }
        }
        private void TCP_Connect_SendData(IAsyncResult iar)
        {
            var client = (Socket)iar.AsyncState;

            // Complete sending the data to the remote device.
            try
            {
                int bytesSent = client.EndSend(iar);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        // TCP Listen Setup
        public void TCP_Listen_SetupCommunications(int TcpPortNumber)
        {
            CleanupTransport();
            mCommunicationType = CommunicationType.TCPListen;
            mStopwatchMessage = new Stopwatch();
            mStopwatchMessage.Start();

            mStopwatchData = new Stopwatch();
            mStopwatchData.Start();

            mByteBufferList = new List<byte>();

            mTCP_Local_EndPoint = new IPEndPoint(IPAddress.Any, TcpPortNumber);
            mTCP_Listener_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Mono on Linux: exclusive use clears SO_REUSEADDR, so a restart fails while the last connection is in
            // TIME_WAIT; left shared, the bind behaves as the exclusive one on Windows (a second listener is refused).
            mTCP_Listener_Socket.ExclusiveAddressUse = Environment.OSVersion.Platform != PlatformID.Unix;
        }
        public static ManualResetEvent allDone = new ManualResetEvent(false);
        public void TCP_Listen_AcceptCallback(IAsyncResult ar)
        {
            try
            {
                // Signal the main thread to continue.
                allDone.Set();

                Socket listener = (Socket)ar.AsyncState;
                Socket handler = listener.EndAccept(ar);
                if (!ReferenceEquals(listener, mTCP_Listener_Socket))
                {
                    // A connection that finished its handshake as the listener
                    // was being replaced/closed must not become the session's
                    // hidden "current client". The stale listener disposes it.
                    handler.Close();
                    return;
                }

                mTCP_Listener_Handler_Socket = handler;

                // Notify the host that we received a TCP connection request.
                if (ConnectionEvents != null)
                {
                    ConnectionEvents.Invoke(this, new ConnectionArgs
                    {
                        connectionEventTypes = ConnectionEventTypes.ConnectSuccess,
                        Message = "Accepted remote connection from: " + Utilities.ByteArrayToIPV4String(((System.Net.IPEndPoint)mTCP_Listener_Handler_Socket.RemoteEndPoint).Address.GetAddressBytes()) + ":" + ((System.Net.IPEndPoint)mTCP_Listener_Handler_Socket.RemoteEndPoint).Port.ToString() + " on port " + ((System.Net.IPEndPoint)mTCP_Listener_Handler_Socket.LocalEndPoint).Port.ToString()
                    });
                }

                // If a timer is set cut the connection after it elapses
                if (AutoTCPListenDisconnectTimeMS != 0)
                {
                    mTimer_AutoDisconnectTCP.Interval = AutoTCPListenDisconnectTimeMS;
                    mTimer_AutoDisconnectTCP.Start();
                }

                MPortsAlreadOpen = true;
                // Create the state object for the async receive.
                var state = new StateObject();
                state.workSocket = mTCP_Listener_Handler_Socket;
                mTCP_Listener_Handler_Socket.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(TCP_Listen_ReadCallback), state);
            }
            catch (ObjectDisposedException)
            {
                // Close() owns the locked teardown; do not dispose concurrently here.
            }
            catch (Exception error)
            {
                if (ReferenceEquals(ar.AsyncState, mTCP_Listener_Socket))
                    FailOpen("TCP listener " + mTCP_Local_EndPoint, error);
            }
        }
        public void TCP_Listen_ReadCallback(IAsyncResult ar)
        {
            ResetBufferTimer();
            ResetTerminatorTimer();

            var state = (StateObject)ar.AsyncState;
            var client = state.workSocket;
            if (!ReferenceEquals(client, mTCP_Listener_Handler_Socket))
                return;

            // Read data from the client socket. 
            try
            {
                int bytesRead = client.EndReceive(ar);

                if (bytesRead > 0)
                {
                    // Do not terminate a live inspection just because the
                    // human has wandered away; the timeout is explicitly for
                    // unattended abandoned connections.
                    if (AutoTCPListenDisconnectTimeMS != 0)
                    {
                        mTimer_AutoDisconnectTCP.Stop();
                        mTimer_AutoDisconnectTCP.Start();
                    }

                    var dataRead = new byte[bytesRead];
                    Array.Copy(state.buffer, dataRead, bytesRead);

                    DataPacket packet = new DataPacket
                    {
                        Data = dataRead,
                        DeviceNickname = Remote1_Nickname,
                        TimeStamp = DateTime.Now
                    };

                    // Process the data with the specified method of message detection
                    ProcessForMessageDetection(packet, MessageDetectionOverride.None);

                    client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(TCP_Listen_ReadCallback), state);
                }
                else
                {
                    // Disconnected
                    Console.WriteLine("Remote device has disconnected...");
                    if (ConnectionEvents != null)
                    {
                        ConnectionEvents.Invoke(this, new ConnectionArgs
                        {
                            connectionEventTypes = ConnectionEventTypes.Disconnected,
                            Message = "Remote device has disconnected..."
                        });
                    }
                    MPortsAlreadOpen = false;
                }
            }
            // Benign during replacement/close; the orchestrating operation
            // publishes the single state-changing outcome.
            catch (ObjectDisposedException) { }
            catch (SocketException e)
            {
                if (!ReferenceEquals(client, mTCP_Listener_Handler_Socket))
                    return;
                Console.WriteLine(e.Message);
                MPortsAlreadOpen = false;
                ConnectionEvents?.Invoke(this, new ConnectionArgs
                {
                    connectionEventTypes = ConnectionEventTypes.Disconnected,
                    Message = "Remote device has disconnected: " + e.Message
                });
            }

        }

        // Time Recording
        private long Timing_MillisecondsSinceLastDataRecieved()
        {
            long t = mStopwatchData.ElapsedMilliseconds;
            mStopwatchData.Reset();
            mStopwatchData.Start();
            return t;
        }
        private long Timing_MillisecondsSinceLastMessageRecieved()
        {
            long t = mStopwatchMessage.ElapsedMilliseconds;
            mStopwatchMessage.Reset();
            mStopwatchMessage.Start();
            return t;
        }

        // Event handlers
        private void AutoDisconnectTCP_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            mTimer_AutoDisconnectTCP.Stop();
            ConnectionEvents.Invoke(this, new ConnectionArgs
            {
                connectionEventTypes = ConnectionEventTypes.ConnectionTimeout, // the main window closes and listens again
                Message = "Connection closed due to timeout: " + AutoTCPListenDisconnectTimeMS.ToString()
            });
        }
        private void WaitOnResponse_Timeout_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            mQueueSendsUntilReponse = false;
            mWaitOnResponse_Timeout.Stop();
        }
        private void WaitOnResponse_Start()
        {
            if (WaitOnResponseTimeoutMS != 0)
            {
                mWaitOnResponse_Timeout.Interval = WaitOnResponseTimeoutMS;
                mWaitOnResponse_Timeout.Start();
            }
        }
        private void WaitOnResponse_Stop()
        {
            mWaitOnResponse_Timeout.Stop();
        }
        private void WaitOnResponse_Reset()
        {
            mWaitOnResponse_Timeout.Stop();
            mWaitOnResponse_Timeout.Start();
        }
        private void Buffer_TimeoutElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            mTimerBufferCheck.Stop();
            // The event is a no-message notification only; it must not steal
            // captured bytes or their boundary tags.
            byte[] pendingData = ReceiveBufferSnapshot();
            if (pendingData.Length > 0 && BufferHasDataTimeout != null)
                BufferHasDataTimeout.Invoke(this, pendingData);
        }
        private void mTimerTerminator_Tick(object sender, EventArgs e)
        {
            mTimerTerminator.Stop();
            ProcessForMessageDetection(null, MessageDetectionOverride.SendMessageWithCurrentBufferData);
        }
        public void SendCurrentBufferDataAsMessage()
        {
            mTimerTerminator.Stop();
            ProcessForMessageDetection(null, MessageDetectionOverride.SendMessageWithCurrentBufferData);
        }


        // Connection Events
        public bool OpenCommunications()
        {
            try
            {
                return OpenCommunicationsCore();
            }
            catch (Exception error)
            {
                // Resource acquisition and asynchronous setup are part of the
                // publicly reported open operation. Do not let a synchronous
                // failure escape the boolean API and globally crash the app.
                return FailOpen(mCommunicationType.ToString(), error);
            }
        }

        private bool OpenCommunicationsCore()
        {
            if (!MPortsAlreadOpen)
            {
                switch (mCommunicationType)
                {
                    case CommunicationType.RAWSOCKET: break;           // Raw
                    case CommunicationType.IP: break;                  // IP
                    case CommunicationType.ModbusTCP: break;            // Modbus
                    case CommunicationType.ModbusRTU: break;            // Modbus SerialPort
                    case CommunicationType.CANBUS:
                        {
                            try
                            {
                                // This is the first allocation/configuration
                                // boundary. Earlier selection/configuration
                                // only changed this object and never touched
                                // the adapter.
                                if (mCanDevice == null)
                                    throw new InvalidOperationException("Select a CAN device before connecting.");
                                if (!mCanDevice.Open(mCanDevice.HardwareID))
                                    throw new InvalidOperationException("CAN device could not be opened.");
                                mCanDevice.Configure(new List<CanChannelConfiguration>{
                                    new CanChannelConfiguration { Number = 1, BaudRate = mCanDevice.Channel1BaudRate, Enabled = mCanBus.Channel1Enabled },
                                    new CanChannelConfiguration { Number = 2, BaudRate = mCanDevice.Channel2BaudRate, Enabled = mCanBus.Channel2Enabled }
                                });
                                MPortsAlreadOpen = true;

                                if (ConnectionEvents != null)
                                    ConnectionEvents.Invoke(this, new ConnectionArgs
                                    {
                                        connectionEventTypes = ConnectionEventTypes.ConnectSuccess,
                                        Message = "CAN Device Open: " + mCanDevice.DeviceFriendlyName
                                    });
                                return true;
                            }
                            catch (Exception e)
                            {
                                string message = e.Message;
                                // Some devices restore their previous adapter state before
                                // throwing. Never leave a half-configured device open behind
                                // a connection that the UI reported as unavailable.
                                try { if (mCanDevice != null) mCanDevice.Close(); } catch (Exception closeError) { message += " Cleanup: " + closeError.Message; }
                                MPortsAlreadOpen = false;
                                if (ConnectionEvents != null)
                                    ConnectionEvents.Invoke(this, new ConnectionArgs
                                    {
                                        connectionEventTypes = ConnectionEventTypes.ConnectFail,
                                        Message = message
                                    });
                                return false;
                            }
                        }
                    case CommunicationType.Serial:
                        {
                            try
                            {
                                mSerialPort_Primary.Open();
                                MPortsAlreadOpen = true;
                                serialReceiveSession.Start();

                                if (ConnectionEvents != null)
                                    ConnectionEvents.Invoke(this, new ConnectionArgs
                                    {
                                        connectionEventTypes = ConnectionEventTypes.ConnectSuccess,
                                        Message = "Serial Port Open: " + mSerialPort_Primary.PortName + ", " +
                                    mSerialPort_Primary.BaudRate.ToString() + ", " +
                                    mSerialPort_Primary.DataBits.ToString() + ", " +
                                    mSerialPort_Primary.Parity.ToString() + ", " +
                                    mSerialPort_Primary.StopBits.ToString() + ", Nickname: " + Remote1_Nickname
                                    });
                                return mSerialPort_Primary.IsOpen;
                            }
                            catch (Exception error)
                            {
                                return FailOpen("Serial port " + mSerialPort_Primary?.PortName, error);
                            }
                        }
                    case CommunicationType.TCPListen:
                        {
                            if (mTCP_Listener_Socket != null)
                            {
                                try
                                {
                                    mTCP_Listener_Socket.Bind(mTCP_Local_EndPoint);
                                    mTCP_Listener_Socket.Listen(100);
                                    mTCP_Listener_Socket.BeginAccept(new AsyncCallback(TCP_Listen_AcceptCallback), mTCP_Listener_Socket);

                                    if (ConnectionEvents != null)
                                        ConnectionEvents.Invoke(this, new ConnectionArgs
                                        {
                                            connectionEventTypes = ConnectionEventTypes.Waiting,
                                            Message = "Waiting for incoming TCP connection on port " + mTCP_Local_EndPoint.Port.ToString() + "..."
                                        });

                                    return true;
                                }
                                catch (Exception error)
                                {
                                    return FailOpen("TCP listener " + mTCP_Local_EndPoint, error);
                                }
                            }
                            break;
                        }
                    case CommunicationType.TCPConnect:
                        {
                            if (mTCP_Connect_Socket != null)
                            {
                                StopConnectTimer();
                                mTimer_Connection = new System.Timers.Timer();
                                mTimer_Connection.Interval = 5000;
                                mTimer_Connection.Elapsed += timer_connection_Elapsed;
                                mTimer_Connection.Start();

                                MPortsAlreadOpen = true;
                                mTCP_Connect_Socket.BeginConnect(mTCP_Remote_EndPoint, new AsyncCallback(TCP_Connect_Connected), mTCP_Connect_Socket);
                                return true;
                            }
                            break;
                        }
                    case CommunicationType.UDPMulticast:
                        {
                            return OpenUdpMulticast();
                        }
                    case CommunicationType.UDP:
                        {
                            try
                            {
                                mUDP_Client = new UdpClient();
                                mUDP_Client.ExclusiveAddressUse = true;
                                // Required for directed subnet/limited broadcast
                                // sends on Windows.
                                mUDP_Client.EnableBroadcast = !udpMitm;
                                mUDP_Client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
                                byte[] ipByte = mUDP_Local_EndPoint.Address.GetAddressBytes();
                                if (ipByte.Length == 4)
                                {
                                    if (ipByte[0] >= 224 & ipByte[0] <= 239)
                                    {
                                        mUDP_Client.JoinMulticastGroup(mUDP_Local_EndPoint.Address);
                                        // One-shot probing of an existing group
                                        // should not fail behind an unrelated
                                        // ExclusiveAddressUse group member.
                                        mUDP_Client.MulticastLoopback = true;
                                        mUDP_Client.ExclusiveAddressUse = false;
                                        mUDP_Client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                                    }
                                }

                                // Multicast groups are received on the wildcard
                                // address; everything else binds its local address.
                                IPAddress bindAddress = IsIpv4Multicast(mUDP_Local_EndPoint.Address) ? IPAddress.Any : mUDP_Local_EndPoint.Address;
                                mUDP_Client.Client.Bind(new IPEndPoint(bindAddress, mUDP_Local_EndPoint.Port));
                                if (udpMitm) udpMitmReports = new UdpMitmReports();
                                mUDP_Receive_DataBuffer = new UDPData();
                                mUDP_Receive_DataBuffer.client = mUDP_Client;
                                mUDP_Receive_DataBuffer.receiveSocket = mUDP_Client.Client;
                                mUDP_Receive_DataBuffer.remote = mUDP_Local_EndPoint;

                                if (mUDP_Client != null)
                                {
                                    string remotePort = "None";
                                    if (mUDP_Remote_EndPoint != null)
                                    {
                                        remotePort = mUDP_Remote_EndPoint.Port.ToString();
                                    }
                                    string remoteIP = "None";
                                    if (mUDP_Remote_EndPoint != null)
                                    {
                                        remoteIP = mUDP_Remote_EndPoint.Address.ToString();
                                    }
                                    if (!udpMitm) StartUdpReceive();
                                    MPortsAlreadOpen = true;

                                    if (ConnectionEvents != null)
                                        ConnectionEvents.Invoke(this, new ConnectionArgs
                                        {
                                            connectionEventTypes = ConnectionEventTypes.ConnectSuccess,
                                            Message = "UDP - Listening: " + mUDP_Local_EndPoint + " Sending: " + remoteIP + ":" + remotePort
                                        });

                                    return true;
                                }
                            }
                            catch (Exception error)
                            {
                                return FailOpen("UDP listener " + mUDP_Local_EndPoint, error);
                            }
                            break;
                        }
                }
            }
            return false;
        }
        private void timer_connection_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (connectionLock)
            {
                if (!ReferenceEquals(sender, mTimer_Connection))
                    return;
                if (mTCP_Connect_Socket != null && !mTCP_Connect_Socket.Connected)
                    FailOpen("TCP remote " + mTCP_Remote_EndPoint, new TimeoutException("Connection timed out."));
                else
                    StopConnectTimer();
            }
        }
        // Data Handelers


        private void MessageReceivedPostHandeler()
        {
            WaitOnResponse_Reset();
            mQueueSendsUntilReponse = false;
            // Send any pending messages that were queued until response
            if (SendQueue != null && SendQueue.Count > 0)
            {
                byte[][] queued = SendQueue.ToArray();
                SendQueue.Clear();
                foreach (byte[] data in queued) SendData(data);
            }
        }


        public byte[] SendData(byte[] Data, bool AppendTerminators)
        {
            if (AppendTerminators) { return SendData(AppendSendingTerminators(Data)); }
            else { return SendData(Data); }
        }
        public Common_DataTypes.MessagePacket SendData(Common_DataTypes.MessagePacket messagePacket)
        {
            messagePacket.Data = SendData(messagePacket.Data);
            return messagePacket;
        }
        public byte[] SendData(byte[] Data)
        {
            if (!UDP_Multicast_SendEnabled || mCommunicationType == CommunicationType.UDPMulticast && Data != null && Data.Length > 65507) return null;
            if (mQueueSendsUntilReponse)
            {
                SendQueue.Enqueue(Data);
                return null;
            }
            if (!MPortsAlreadOpen)
                return null;

            if (Data == null)
                return null;

            try
            {
                switch (mCommunicationType)
                {
                    case CommunicationType.Serial:
                        {
                            mSerialPort_Primary.Write(Data, 0, Data.Length);
                            break;
                        }
                    case CommunicationType.TCPConnect:
                        {
                            // Begin sending the data to the remote device.
                            mTCP_Socket_Client.BeginSend(Data, 0, Data.Length, SocketFlags.None, new AsyncCallback(TCP_Connect_SendData), mTCP_Socket_Client);
                            break;
                        }
                    case CommunicationType.TCPListen:
                        {
                            // Write data to the remote device.
                            mTCP_Listener_Handler_Socket.Send(Data);
                            break;
                        }
                    case CommunicationType.UDP:
                    case CommunicationType.UDPMulticast:
                        {
                            // Write data to the remote device.
                            if (mUDP_Remote_EndPoint != null)
                                mUDP_Client.Send(Data, Data.Length, mUDP_Remote_EndPoint);
                            break;
                        }
                    case CommunicationType.RAWSOCKET:  // Raw
                        {
                            break;
                        }
                    case CommunicationType.IP:  // IP
                        {
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                if (mCommunicationType == CommunicationType.UDPMulticast) { FailOpen("UDP Multicast send " + mUDP_Remote_EndPoint, e); return null; }
                if (ConnectionEvents != null)
                    ConnectionEvents.Invoke(this, new ConnectionArgs
                    {
                        connectionEventTypes = ConnectionEventTypes.Disconnected,
                        Message = "Fatal error with communicaiton system..."
                    });
            }
            return Data;
        }

        private string MessageToStringConverter(byte[] Bytes)
        {
            switch (mMessageConverterType)
            {
                case MessageConverterType.Text_ASCII: { return Utilities.ByteArrayToString(Bytes); }
                case MessageConverterType.Text_HEX: { return Utilities.ByteArrayToHexString(Bytes); }
                case MessageConverterType.Text_BINARY: { return Utilities.ByteArrayToBinaryString(Bytes); }
                case MessageConverterType.Binary: { return string.Empty; }
                default: { return "Converter Type Not Defined"; }
            }
        }

        public byte[] AppendSendingTerminators(byte[] data)
        {
            return Utilities.ByteArrayCombine(StartTerminatorsForSending, data, EndTerminatorsForSending);
        }
        public byte[] AppendReceivingTerminators(byte[] data)
        {
            return Utilities.ByteArrayCombine(StartTerminatorsForReading, data, EndTerminatorsForReading);
        }
        public byte[] RemoveSendingTerminators(byte[] data)
        {
            return RemoveTerminatorsBytes(data, mStartTerminatorsForSending, mEndTerminatorsForSending);
        }
        public byte[] RemoveReceivingTerminators(byte[] data)
        {
            return RemoveTerminatorsBytes(data, mStartTerminatorsReading, mEndTerminatorsForReading);
        }
        public byte[] RemoveTerminatorsBytes(byte[] data, byte[] startTerminators, byte[] endTerminators)
        {
            if (startTerminators == null) { startTerminators = new byte[0]; }
            if (endTerminators == null) { endTerminators = new byte[0]; }

            if (data.Length >= startTerminators.Length)
            { 
                if (Utilities.ByteArrayCompare(Utilities.ByteArraySubset(data, 0, startTerminators.Length), startTerminators))
                {
                    data = Utilities.ByteArraySubset(data, startTerminators.Length, data.Length - startTerminators.Length);
                }
            }
            if (data.Length >= endTerminators.Length)
            {
                if (Utilities.ByteArrayCompare(Utilities.ByteArraySubset(data, data.Length - endTerminators.Length, endTerminators.Length), endTerminators))
                {
                    data = Utilities.ByteArraySubset(data, 0, data.Length - endTerminators.Length);
                }
            }
            return data;

        }

        // Message Terminator Detection
        private void ProcessForMessageDetection(DataPacket dataPacket, MessageDetectionOverride messageDetectionOverride)
        {
            // Hold raw LAN packets for the configured timeout and emit them
            // as one coherent message.
            if (mCommunicationType == CommunicationType.Ethernet_IP &&
                ReceiveTermMode == ReceiveTermMode.TimeoutTerminator &&
                messageDetectionOverride == MessageDetectionOverride.None &&
                dataPacket != null)
            {
                BufferLanTimeoutPacket(dataPacket);
                return; // delivery happens later (flush), no buffering yet
            }

            // Send packets to any packet listeners
            if (PacketRecevied != null && dataPacket != null)
            {
                PacketRecevied.Invoke(this, dataPacket);
            }
            /////////////// ALL MODES EXCEPT STANDARD //////////////////////
            if (messageDetectionOverride == MessageDetectionOverride.SendMessageWithPacketDataKeepBuffer)
            {
                Common_DataTypes.MessagePacket MessagePacket = new Common_DataTypes.MessagePacket
                {
                    Data = dataPacket.Data,
                    TimeStamp = dataPacket.TimeStamp,
                    SynchronousResponse = mQueueSendsUntilReponse,
                    DataPacket = dataPacket,
                    STX = mStartTerminatorsReading,
                    ETX = mEndTerminatorsForReading,
                    TreatAsPureAscii = true
                };

                if (MessageReceived != null)
                {
                    MessageReceived.Invoke(this, MessagePacket);
                }
                CheckForEmptyBuffer();
                MessageReceivedPostHandeler();
            }
            else
            {
                if (dataPacket != null)
                {
                    mlastDataPacket = dataPacket;
                    mByteBufferList.AddRange(dataPacket.Data);
                }
                else
                {

                    if (messageDetectionOverride == MessageDetectionOverride.SendMessageWithCurrentBufferData &&
                        (ReceiveTermMode == ReceiveTermMode.DelayTerminator || ReceiveTermMode == ReceiveTermMode.TimeoutTerminator))
                    {
                        if (mlastDataPacket != null)
                        {
                            dataPacket = mlastDataPacket;
                        }
                        else
                        {
                            CheckForEmptyBuffer();
                            return;
                        }
                    }
                    else
                    {
                        CheckForEmptyBuffer();
                        return;
                    }
                }

                if (ReceiveTermMode == ReceiveTermMode.DropItAll)
                {
                    mByteBufferList.Clear();
                    if (mByteBufferList.Count == 0)
                        CheckForEmptyBuffer();
                    MessageReceivedPostHandeler();
                }
                else if (ReceiveTermMode == ReceiveTermMode.AllAvailableBytes)
                {
                    Common_DataTypes.MessagePacket messagePacket = new Common_DataTypes.MessagePacket
                    {
                        Data = dataPacket.Data,
                        TimeStamp = dataPacket.TimeStamp,
                        SynchronousResponse = mQueueSendsUntilReponse,
                        DataPacket = dataPacket,
                        STX = mStartTerminatorsReading,
                        ETX = mEndTerminatorsForReading
                    };
                    mByteBufferList.Clear();
                    if (MessageReceived != null)
                    {
                        MessageReceived.Invoke(this, messagePacket);

                    }
                    if (mByteBufferList.Count == 0)
                        CheckForEmptyBuffer();
                    MessageReceivedPostHandeler();
                }
                else if (ReceiveTermMode == ReceiveTermMode.DelayTerminator || ReceiveTermMode == ReceiveTermMode.TimeoutTerminator)
                {
                    // Add bytes to buffer.. if the buffer timeout happens then trigger the message received..

                    if (messageDetectionOverride == MessageDetectionOverride.SendMessageWithCurrentBufferData && mByteBufferList.Count > 0)
                    {
                        Common_DataTypes.MessagePacket MessagePacket = new Common_DataTypes.MessagePacket
                        {
                            Data = mByteBufferList.ToArray(),
                            TimeStamp = dataPacket.TimeStamp,
                            SynchronousResponse = mQueueSendsUntilReponse,
                            DataPacket = dataPacket
                        };
                        mByteBufferList.Clear();

                        if (MessageReceived != null)
                        {
                            MessageReceived.Invoke(this, MessagePacket);
                        }

                        if (mByteBufferList.Count == 0)
                            CheckForEmptyBuffer();
                        MessageReceivedPostHandeler();
                    }
                }
                else if (ReceiveTermMode == ReceiveTermMode.FixedByteLength)
                {
                    while (mByteBufferList.Count >= Term_Byte_Count)
                    {
                        byte[] data = mByteBufferList.GetRange(0, Term_Byte_Count).ToArray();
                        Common_DataTypes.MessagePacket MessagePacket = new Common_DataTypes.MessagePacket
                        {
                            Data = data,
                            TimeStamp = dataPacket.TimeStamp,
                            SynchronousResponse = mQueueSendsUntilReponse,
                            DataPacket = dataPacket,
                            STX = mStartTerminatorsReading,
                            ETX = mEndTerminatorsForReading
                        };
                        mByteBufferList.RemoveRange(0, Term_Byte_Count);

                        if (MessageReceived != null)
                        {
                            MessageReceived.Invoke(this, MessagePacket);
                        }
                    }
                    if (mByteBufferList.Count == 0)
                        CheckForEmptyBuffer();
                    MessageReceivedPostHandeler();
                }
                else if ((ReceiveTermMode == ReceiveTermMode.StartEndTerminators && mEndTerminatorsForReading != null) || ReceiveTermMode == ReceiveTermMode.RegExPattern)
                {
                    string STX = "";
                    if (mStartTerminatorsReading != null)
                        STX = mEncoder.GetString(mStartTerminatorsReading);

                    string ETX = "";
                    ETX = mEncoder.GetString(mEndTerminatorsForReading);

                    string sData = mEncoder.GetString(mByteBufferList.ToArray());
                    MatchCollection mc;

                    if (ReceiveTermMode == ReceiveTermMode.StartEndTerminators)
                        mc = Regex.Matches(sData, "(" + Regex.Escape(STX) + ".*?" + Regex.Escape(ETX) + ")", RegexOptions.Singleline);
                    else
                        mc = Regex.Matches(sData, mRegExPatternForMessageDetection, RegexOptions.Singleline);

                    int removed = 0;
                    foreach (Match m in mc)
                    {
                        if (m.Value.Length > 0)
                        {
                            // Get Data bytes from string by encoding mathd matched (need to convert string to bytes)
                            byte[] bData = mEncoder.GetBytes(m.Groups[0].Value);

                            Common_DataTypes.MessagePacket MessagePacket = new Common_DataTypes.MessagePacket
                            {
                                Data = bData,
                                TimeStamp = dataPacket.TimeStamp,
                                SynchronousResponse = mQueueSendsUntilReponse,
                                DataPacket = dataPacket,
                                STX = mStartTerminatorsReading,
            ETX = mEndTerminatorsForReading
                            };
                            mByteBufferList.RemoveRange(0, m.Index + m.Length - removed);
                            removed = m.Index + m.Length;

                            if (MessageReceived != null)
                            {
                                MessageReceived.Invoke(this, MessagePacket);
                            }
                        }
                    }
                    if (mByteBufferList.Count == 0)
                        CheckForEmptyBuffer();
                    MessageReceivedPostHandeler();
                    return;
                }
            }
        }
        
        public int GetMessageRecivedInvocationCount()
        {
            if (MessageReceived != null) { return MessageReceived.GetInvocationList().Length; }
            else { return 0; }
        }
        // Connetion Event Handelers


        // Cleanup

        private void StopConnectTimer()
        {
            var timer = mTimer_Connection;
            mTimer_Connection = null;
            if (timer == null) return;
            timer.Elapsed -= timer_connection_Elapsed;
            timer.Stop();
            timer.Dispose();
        }

        // Every open/reopen/close path goes through this teardown. Serial
        // disposes its blocking receive thread; sockets, timers, and buffered
        // correlation state are cancelled without emitting a second outcome.
        private void CleanupTransport()
        {
            StopSerialReceiver();
            ClearLanTimeoutBuffers();
            udpMitmTarget = null;
            UdpMitmReports reports = udpMitmReports;
            udpMitmReports = null;
            if (reports != null) lock (reports.Packets) { reports.Packets.Clear(); reports.PendingBytes = 0; }
            lock (connectionLock)
            {
                MPortsAlreadOpen = false;
                StopConnectTimer();
                mTimer_AutoDisconnectTCP.Stop();
                mWaitOnResponse_Timeout.Stop();
                mTimerTerminator?.Stop();
                mTimerBufferCheck?.Stop();

                var serial = mSerialPort_Primary;
                mSerialPort_Primary = null;
                if (serial != null) { try { serial.Dispose(); } catch { } }
                foreach (var socket in new[] { mTCP_Connect_Socket, mTCP_Socket_Client, mTCP_Listener_Handler_Socket, mTCP_Listener_Socket })
                    { try { socket?.Dispose(); } catch { } }
                mTCP_Connect_Socket = mTCP_Socket_Client = mTCP_Listener_Handler_Socket = null; mTCP_Listener_Socket = null;

                var udp = mUDP_Client; mUDP_Client = null;
                try { udp?.Close(); } catch { }

                ICaptureDevice capture = activeCaptureDevice;
                activeCaptureDevice = null;
                if (capture != null)
                {
                    capture.OnPacketArrival -= device_OnPacketArrival;
                    try { if (capture.Started) capture.StopCapture(); } catch { }
                    FlushEtherCatSessions();
                    try { capture.Close(); } catch { }
                }
                mByteBufferList?.Clear();
                ClearLanTimeoutBuffers();
                SendQueue.Clear();
            }
        }

        private bool FailOpen(string endpoint, Exception error, bool opening = true)
        {
            CleanupTransport();
            var socketError = error as SocketException;
            string context = socketError == null ? "" :
                socketError.SocketErrorCode == SocketError.AddressAlreadyInUse
                ? " The address/port is already in use." : "";
            if (error is UnauthorizedAccessException) context = " Access denied; the port may be in use or access may be restricted.";
            ConnectionEvents?.Invoke(this, new ConnectionArgs
            {
                connectionEventTypes = ConnectionEventTypes.ConnectFail,
                errorCode = socketError?.ErrorCode ?? 0,
                Message = (opening ? "Could not open " : "Communication failed on ") + endpoint + ": " +
                    error.Message + context +
                    (socketError == null ? "" : " (" + socketError.SocketErrorCode + ", " + socketError.ErrorCode + ")")
            });
            return false;
        }
        public void CloseCommunications()
        {
            try
            {
                CloseCommunicationsCore();
            }
            finally
            {
                CleanupTransport();
            }
        }

        private void CloseCommunicationsCore()
        {
            switch (mCommunicationType)
            {
                case CommunicationType.CANBUS:
                    {
                        try { if (mCanDevice != null) mCanDevice.Close(); }
                        catch (Exception e)
                        {
                            if (ConnectionEvents != null)
                                ConnectionEvents.Invoke(this, new ConnectionArgs
                                {
                                    connectionEventTypes = ConnectionEventTypes.ConnectFail,
                                    Message = e.Message
                                });
                        }
                        MPortsAlreadOpen = false;
                        if (ConnectionEvents != null)
                            ConnectionEvents.Invoke(this, new ConnectionArgs
                            {
                                connectionEventTypes = ConnectionEventTypes.ConnectionClosed,
                                Message = "CAN device closed... "
                            });
                        break;
                    }
                case CommunicationType.Serial:
                    {
                        if (mSerialPort_Primary != null)
                        {
                            bool wasOpen = mSerialPort_Primary.IsOpen;
                            StopSerialReceiver();
                            try { mSerialPort_Primary.Close(); } catch { }
                            MPortsAlreadOpen = false;

                            if (wasOpen && ConnectionEvents != null)
                                ConnectionEvents.Invoke(this, new ConnectionArgs
                                {
                                    connectionEventTypes = ConnectionEventTypes.ConnectionClosed,
                                    Message = "Serial port closed... (" + mSerialPort_Primary.PortName + ")"
                                });
                        }
                        break;
                    }
                case CommunicationType.TCPConnect:
                    {
                        if (mTCP_Connect_Socket != null)
                        {
                            try { mTCP_Connect_Socket.Shutdown(SocketShutdown.Both); } catch { }
                            try { mTCP_Connect_Socket.Close(); } catch { }
                            if (ConnectionEvents != null)
                                ConnectionEvents.Invoke(this, new ConnectionArgs
                                {
                                    connectionEventTypes = ConnectionEventTypes.ConnectionClosed,
                                    Message = "Connection closed..."
                                });
                            mTCP_Connect_Socket = null;
                            MPortsAlreadOpen = false;
                        }
                        break;
                    }
                case CommunicationType.TCPListen:
                    {
                        if (mTCP_Listener_Handler_Socket != null && mTCP_Listener_Handler_Socket.Connected)
                        {
                            mTCP_Listener_Handler_Socket.Shutdown(SocketShutdown.Both);
                            mTCP_Listener_Handler_Socket.Close();
                            mTCP_Listener_Handler_Socket = null;
                            MPortsAlreadOpen = false;

                            if (mTCP_Listener_Socket != null)
                            {
                                mTCP_Listener_Socket.Close();
                                mTCP_Listener_Socket = null;
                                MPortsAlreadOpen = false;
                            }

                            if (ConnectionEvents != null)
                                ConnectionEvents.Invoke(this, new ConnectionArgs
                                {
                                    connectionEventTypes = ConnectionEventTypes.ConnectionClosed,
                                    Message = "Connection closed..."
                                });
                        }
                        else if (mTCP_Listener_Socket != null)
                        {

                            mTCP_Listener_Socket.Close();
                            mTCP_Listener_Socket = null;
                            MPortsAlreadOpen = false;

                            if (ConnectionEvents != null)
                                ConnectionEvents.Invoke(this, new ConnectionArgs
                                {
                                    connectionEventTypes = ConnectionEventTypes.ConnectionClosed,
                                    Message = "Waiting canceled..."
                                });

                        }
                        break;
                    }
                case CommunicationType.UDP:
                case CommunicationType.UDPMulticast:
                    {
                        var udpClient = mUDP_Client;
                        mUDP_Client = null;
                        if (udpClient != null)
                            udpClient.Close();
                        MPortsAlreadOpen = false;
                        if (ConnectionEvents != null)
                            ConnectionEvents.Invoke(this, new ConnectionArgs
                            {
                                connectionEventTypes = ConnectionEventTypes.ConnectionClosed,
                                Message = "Connection closed..."
                            });
                        break;
                    }
                case CommunicationType.RAWSOCKET: break;  // Raw
                case CommunicationType.IP: break;  // IP
                case CommunicationType.ModbusRTU: break;  // Modbus RTU
                case CommunicationType.ModbusTCP: break;  // Modbus TCP
            }
        }
        // Network Adapater Stuff
        private bool ListContainsIPAddress(List<IPAddress> ipList, IPAddress ipa)
        {
            if (ipList != null && ipa != null)
            {
                foreach (IPAddress ipf in ipList)
                {
                    if (Common.Utilities.ByteArrayCompare(ipf.GetAddressBytes(), ipa.GetAddressBytes()))
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        
        public List<PCAP_Adapter> PCAP_GetAdapters()
        {
            List<PCAP_Adapter> rVal = new List<PCAP_Adapter>();
            if (LibPcapLiveDeviceList.Instance.Count > 0)
            {
                
                foreach (LibPcapLiveDevice device in LibPcapLiveDeviceList.Instance)
                {
                    try
                    {
                        PCAP_Adapter pcapAdapter = new PCAP_Adapter();
                        device.Open(DeviceModes.None, 1000);
                        pcapAdapter.Device = device;
                        pcapAdapter.Description = device.Description;
                        pcapAdapter.MAC = device.MacAddress;
                        pcapAdapter.FullDescription = device.ToString();
                        pcapAdapter.IPs = new List<IPAddress>();
                        foreach (PcapAddress ipa in device.Addresses)
                        {
                            pcapAdapter.IPs.Add(ipa.Addr.ipAddress);
                        }
                        rVal.Add(pcapAdapter);
                    }
                    catch (PcapException) { } // list the adapters that can be opened
                    finally
                    {
                        device.Close();
                    }
                }
            }
            return rVal;
        }

        public void PCAP_StopCapturing(ICaptureDevice dev)
        {
            ClearLanTimeoutBuffers();
            if (dev != null) dev.OnPacketArrival -= device_OnPacketArrival;
            if (dev != null && dev.Started)
            {
                try { dev.StopCapture(); if (ConnectionEvents != null) ConnectionEvents.Invoke(this, new ConnectionArgs { connectionEventTypes = ConnectionEventTypes.ConnectionClosed, Message = "WinPcap capture mode stopped..." }); } catch { }
            }
            FlushEtherCatSessions();
            if (dev != null)
                try { dev.Close(); }
                finally { if (dev == activeCaptureDevice) activeCaptureDevice = null; }
            ClearLanTimeoutBuffers();
        }
        public void PCAP_StartCapturing(ICaptureDevice dev, CommunicationType comType)
        {
            // Reopening an existing monitor must cancel its previous capture,
            // device, and Ethernet reassembly state.
            CleanupTransport();
            activeCaptureDevice = dev;
            try { PCAP_StartCapturingCore(dev, comType); }
            catch (Exception error) { FailOpen(CommunicationTypeNames.Format(comType) + " capture device " + dev?.Description, error); }
        }

        private void FlushEtherCatSessions()
        {
            var finalSnapshot = etherCatSessions;
            etherCatSessions = null;
            if (finalSnapshot == null)
                return;
            finalSnapshot.Flush();
            if (finalSnapshot.LateFrames > 0 || finalSnapshot.MixedClockFrames > 0)
                SendDirectStringMessage("Live initialization analysis incomplete: " +
                    finalSnapshot.LateFrames + " late hardware frames, " +
                    finalSnapshot.MixedClockFrames + " mixed-clock frames. Retained raw recordings can be reanalyzed.", "EtherCAT");
        }

        private void PCAP_StartCapturingCore(ICaptureDevice dev, CommunicationType comType)
        {
            mCommunicationType = comType;
            if (comType == CommunicationType.EtherCAT)
            {
                etherCatSessions = new OrderedSessionTracker(boundary =>
                {
                    EtherCatSessionStarted?.Invoke(boundary);
                    SendDirectStringMessage("Initialization session " + boundary.Session + ": " + boundary.Evidence, "EtherCAT");
                });
                etherCatSequence = 0;
            }
            mStopwatchMessage = new Stopwatch();
            mStopwatchData = new Stopwatch();
            mByteBufferList = new List<byte>();

            dev.OnPacketArrival += new SharpPcap.PacketArrivalEventHandler(device_OnPacketArrival);

            int readTimeoutMilliseconds = 1000;
            dev.Open(DeviceModes.Promiscuous, readTimeoutMilliseconds);

            string packetFilter = "";
            if (mCommunicationType == CommunicationType.Ethernet_IP)
            {
                if (SnifferProtocol == Lan_Protocol.UDP) { packetFilter = "ip and udp or icmp"; }
                else if (SnifferProtocol == Lan_Protocol.TCP) { packetFilter = "ip and tcp or icmp"; }
                else if (SnifferProtocol == Lan_Protocol.Both) { packetFilter = "(ip and (udp or tcp)) or icmp"; }
                else { packetFilter = "icmp"; }
            }
            // EtherCAT is EtherType 0x88A4; up to two optional 802.1Q/802.1ad
            // tags may precede it.
            if (mCommunicationType == CommunicationType.EtherCAT)
                packetFilter = "ether[12:2] = 0x88a4 or " +
                    "((ether[12:2] = 0x8100 or ether[12:2] = 0x88a8) and " +
                     "(ether[16:2] = 0x88a4 or " +
                      "((ether[16:2] = 0x8100 or ether[16:2] = 0x88a8) and ether[20:2] = 0x88a4)))";
            if (mCommunicationType == CommunicationType.Ethernet_IP && PassiveTcpDecoderOnly)
                packetFilter = "(ip or ip6) and tcp";
            dev.Filter = packetFilter;

            dev.StartCapture();

            if (mCommunicationType == CommunicationType.Ethernet_IP && ConnectionEvents != null)
                ConnectionEvents.Invoke(this, new ConnectionArgs { connectionEventTypes = ConnectionEventTypes.ConnectSuccess, Message = "Ethernet capture mode started..." });
            if (mCommunicationType == CommunicationType.EtherCAT && ConnectionEvents != null)
                ConnectionEvents.Invoke(this, new ConnectionArgs { connectionEventTypes = ConnectionEventTypes.ConnectSuccess, Message = "WinPcap EtherCAT capture mode started..." });
        }

        private void device_OnPacketArrival(object sender, SharpPcap.PacketCapture e)
        {
            ProcessCapturedPacket(e.GetPacket());
        }
        private static T ExtractPacket<T>(Packet packet) where T : Packet => packet.Extract<T>();
        #pragma warning disable CS0618 // Legacy PacketDotNet flag accessors.
        private static bool TcpAck(TcpPacket packet) => packet.Acknowledgment;
        private static bool TcpSyn(TcpPacket packet) => packet.Synchronize;
        private static bool TcpFin(TcpPacket packet) => packet.Finished;
        #pragma warning restore CS0618

        private void ProcessCapturedPacket(RawCapture captured)
        {
            if (mCommunicationType == CommunicationType.EtherCAT)
            {
                var ethercatFrame = FrameDecoder.Decode(captured.Data,
                    captured.Timeval.Date.ToUniversalTime(), System.Threading.Interlocked.Increment(ref etherCatSequence));
                EtherCatFrameCaptured?.Invoke(ethercatFrame);
                etherCatSessions?.Observe(ethercatFrame);
                return;
            }

            DateTime packetTimeStamp = captured.Timeval.Date.ToLocalTime();
            string deviceName = "";
            try
            {
                Packet intermediatePacket =
                    Packet.ParsePacket(captured.LinkLayerType, captured.Data);

                // Passive TCP chunks for passive receive reassembly.
                var passiveTcpPacket = ExtractPacket<TcpPacket>(intermediatePacket);
                if (passiveTcpPacket is not null && passiveTcpPacket.ParentPacket is IPPacket passiveIpPacket)
                    PassiveChunkCaptured?.Invoke(new PassiveCaptureChunk(captured.Timeval.Date.ToUniversalTime(), passiveIpPacket.SourceAddress.ToString(),
                        (int)passiveTcpPacket.SourcePort, passiveIpPacket.DestinationAddress.ToString(), (int)passiveTcpPacket.DestinationPort, passiveTcpPacket.SequenceNumber, TcpSyn(passiveTcpPacket), TcpFin(passiveTcpPacket), passiveTcpPacket.Reset,
                        passiveTcpPacket.PayloadData));
                if (PassiveTcpDecoderOnly)
                    return;

                if (mCommunicationType == CommunicationType.Ethernet_IP)
                {
                    if (mPacketLogging_Options == PacketLogging_Options.Capture_All_Packets)
                    {
                        ipPacketLogging(intermediatePacket, packetTimeStamp);
                    }

                    // ICMP (ping)
                    if (intermediatePacket.PayloadPacket.PayloadPacket is IcmpV4Packet)
                    {

                        IcmpV4Packet icmp = ExtractPacket<IcmpV4Packet>(intermediatePacket);
                        IPPacket ipPacket = (IPPacket)icmp.ParentPacket;
                        IPAddress iPSource = ipPacket.SourceAddress;
                        IPAddress iPDestination = ipPacket.DestinationAddress;
                        // *******************************************
                        // ICMP
                        if (ListContainsIPAddress(mDestinationIpFilters, iPDestination) && ListContainsIPAddress(mSourceIpFilters, iPSource) && mShowPings)
                        {
                            if (Common.Utilities.ByteArrayCompare(iPSource.GetAddressBytes(), Device1IP.GetAddressBytes()))
                            { deviceName = Remote1_Nickname; }
                            if (Common.Utilities.ByteArrayCompare(iPSource.GetAddressBytes(), Device2IP.GetAddressBytes()))
                            { deviceName = Remote2_Nickname; }
                            byte[] data = Common.Utilities.StringToByteArray(icmp.TypeCode.ToString());

                            DataPacket dataPacket = new DataPacket
                            {
                                SourceIP = iPSource,
                                DestinationIP = iPDestination,
                                Data = data,
                                DeviceNickname = deviceName,
                                TimeStamp = packetTimeStamp
                            };
                            ProcessForMessageDetection(dataPacket, MessageDetectionOverride.SendMessageWithPacketDataKeepBuffer);
                        }
                    }
                    // TCP
                    else if (intermediatePacket.PayloadPacket.PayloadPacket is TcpPacket)
                    {
                        // *******************************************
                        // TCP
                        if (SnifferProtocol == Lan_Protocol.TCP || SnifferProtocol == Lan_Protocol.Both)
                        {
                            // get packet object
                            TcpPacket tcpPacket = null;
                            tcpPacket = ExtractPacket<TcpPacket>(intermediatePacket);

                            // Get IP Addresses
                            IPPacket ipPacket = tcpPacket.ParentPacket as IPPacket;
                            if (ipPacket is null) return;

                            // get ports
                            int srcPort = tcpPacket.SourcePort;
                            int dstPort = tcpPacket.DestinationPort;

                            // get data
                            byte[] data = tcpPacket.PayloadData;

                            IPAddress iPSource = ipPacket.SourceAddress;
                            IPAddress iPDestination = ipPacket.DestinationAddress;

                            if (Common.Utilities.ByteArrayCompare(iPSource.GetAddressBytes(), Device1IP.GetAddressBytes()))
                            {
                                deviceName = Remote1_Nickname;
                            }
                            if (Common.Utilities.ByteArrayCompare(iPSource.GetAddressBytes(), Device2IP.GetAddressBytes()))
                            {
                                deviceName = Remote2_Nickname;
                            }

                            if (ListContainsIPAddress(mDestinationIpFilters, iPDestination) && ListContainsIPAddress(mSourceIpFilters, iPSource))
                            {
                                if (mPacketLogging_Options == PacketLogging_Options.TCP_UDP_Only)
                                {
                                    // Logging
                                    ipPacketLogging(intermediatePacket, packetTimeStamp);
                                }

                                // Test Filter
                                if (mDestinationPortsFilters.Contains(dstPort) || mSourcePortsFilters.Contains(srcPort))
                                {
                                    if (data != null && data.Length > 0)
                                    {
                                        ResetTerminatorTimer();
                                        DataPacket dataPacket = new DataPacket
                                        {
                                            SourceIP = iPSource,
                                            DestinationIP = iPDestination,
                                            SourcePort = srcPort,
                                            DestinationPort = dstPort,
                                            Data = data,
                                            DeviceNickname = deviceName,
                                            TimeStamp = packetTimeStamp
                                        };
                                        ResetBufferTimer();
                                        ProcessForMessageDetection(dataPacket, MessageDetectionOverride.None);
                                    }
                                    // Dont get any data so process syn, acks and fin packets
                                    else
                                    {
                                        if ((TcpAck(tcpPacket) || TcpSyn(tcpPacket) || TcpFin(tcpPacket)) && mShowSynAckFin)
                                        {
                                            List<string> csvControlFlags = new List<string>();
                                            if (TcpSyn(tcpPacket) && !TcpAck(tcpPacket))
                                            { csvControlFlags.Add("Syn (Port:" + dstPort.ToString() + ")"); }
                                            if (TcpSyn(tcpPacket) && TcpAck(tcpPacket))
                                            { csvControlFlags.Add("Syn"); }
                                            if (TcpAck(tcpPacket))
                                            { csvControlFlags.Add("Ack"); }
                                            if (TcpFin(tcpPacket))
                                            { csvControlFlags.Add("Fin"); }

                                            data = Common.Utilities.StringToByteArray(string.Join(",", csvControlFlags.ToArray()));

                                            // Show in text box and add to CSV output
                                            DataPacket dataPacket = new DataPacket
                                            {
                                                SourceIP = iPSource,
                                                DestinationIP = iPDestination,
                                                SourcePort = srcPort,
                                                DestinationPort = dstPort,
                                                Data = data,
                                                DeviceNickname = deviceName,
                                                TimeStamp = packetTimeStamp
                                            };
                                            ProcessForMessageDetection(dataPacket, MessageDetectionOverride.SendMessageWithPacketDataKeepBuffer);
                                        }

                                    }
                                }
                            }
                        }
                    }
                    // UDP
                    else if (intermediatePacket.PayloadPacket.PayloadPacket is UdpPacket)
                    {
                        // *******************************************
                        // UDP

                        if (SnifferProtocol == Lan_Protocol.UDP || SnifferProtocol == Lan_Protocol.Both)
                        {
                            // get packet object
                            IPPacket ipPacket = null;
                            UdpPacket udpPacket = ExtractPacket<UdpPacket>(intermediatePacket);

                            ipPacket = (IPPacket)udpPacket.ParentPacket;

                            // Get to the IP
                            ipPacket = (IPPacket)udpPacket.ParentPacket;

                            // get ports
                            int srcPort = udpPacket.SourcePort;
                            int dstPort = udpPacket.DestinationPort;

                            // get data
                            byte[] data = udpPacket.PayloadData;

                            IPAddress iPSource = ipPacket.SourceAddress;
                            IPAddress iPDestination = ipPacket.DestinationAddress;
                            if (Common.Utilities.ByteArrayCompare(iPSource.GetAddressBytes(), Device1IP.GetAddressBytes()))
                            {
                                deviceName = Remote1_Nickname;
                            }
                            if (Common.Utilities.ByteArrayCompare(iPSource.GetAddressBytes(), Device2IP.GetAddressBytes()))
                            {
                                deviceName = Remote2_Nickname;
                            }

                            if (ListContainsIPAddress(mDestinationIpFilters, iPDestination) && ListContainsIPAddress(mSourceIpFilters, iPSource))
                            {

                                if (mPacketLogging_Options == PacketLogging_Options.TCP_UDP_Only)
                                {
                                    // Logging
                                    ipPacketLogging(intermediatePacket, packetTimeStamp);
                                }

                                // Test Filter
                                if (mDestinationPortsFilters.Contains(dstPort) || mSourcePortsFilters.Contains(srcPort))
                                {
                                    if (data != null && data.Length > 0)
                                    {
                                        DataPacket dataPacket = new DataPacket
                                        {
                                            SourceIP = iPSource,
                                            DestinationIP = iPDestination,
                                            SourcePort = srcPort,
                                            DestinationPort = dstPort,
                                            Data = data,
                                            DeviceNickname = deviceName,
                                            TimeStamp = packetTimeStamp
                                        };

                                        ResetTerminatorTimer();
                                        ResetBufferTimer();
                                        ProcessForMessageDetection(dataPacket, MessageDetectionOverride.None);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Malformed, non-Ethernet (Linux captures include 'any'/loopback
                // pseudo-headers) or otherwise unparseable frames must not kill
                // LibPcap's packet-loop thread. The driver stops capturing when
                // this event handler throws.
            }
        }

        // Inject a system/status line into the normal capture stream,
        // distinct from device traffic.
        private void SendDirectStringMessage(string message, string deviceName)
        {
            DataPacket dataPacket = new DataPacket
            {
                SourceIP = IPAddress.Broadcast,
                DestinationIP = IPAddress.Broadcast,
                SourcePort = 0,
                DestinationPort = 0,
                Data = Utilities.StringToByteArray(message),
                DeviceNickname = deviceName,
                TimeStamp = DateTime.Now
            };
            ProcessForMessageDetection(dataPacket, MessageDetectionOverride.SendMessageWithPacketDataKeepBuffer);
        }

        //Timers!
        private void ResetBufferTimer()
        {
            if (mTimerBufferCheck != null)
            {
                mTimerBufferCheck.Stop();
                mTimerBufferCheck.Interval = BufferCheckTimeout;
                mTimerBufferCheck.Start();
            }
        }
        private void CheckForEmptyBuffer()
        {
            if (mByteBufferList != null && mByteBufferList.Count > 0)
                return;
            // Keep the no-message "buffer has data" warning quiet while held
            // LAN frames are still within their bounded assembly window.
            lock (lanTimeoutLock)
            {
                foreach (var buffered in lanTimeoutBuffers.Values)
                {
                    if (buffered.Bytes.Count > 0)
                        return;
                }
            }
            if (BufferHasDataTimeout != null)
                BufferHasDataTimeout.Invoke(this, new byte[0]);
        }
        private void ResetTerminatorTimer()
        {
            // LAN timeout assembly is byte-stateful rather than deadline-driven:
            // do not cancel-and-restart on every packet, which would starve
            // timer callbacks under a continuous stream.
            if (ReceiveTermMode == ReceiveTermMode.TimeoutTerminator &&
                mCommunicationType != CommunicationType.Ethernet_IP && mTimerTerminator != null)
            {
                mTimerTerminator.Stop();
                mTimerTerminator.Period = TerminatorTimeout;
                mTimerTerminator.Start();
            }
        }

        // Static Helper Functions

        public string GetLocalIpAddressesAsString()
        {
            String IPs = "";
            IPHostEntry host;
            host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork) { IPs += ip.ToString() + ", "; }
            }
            if (IPs.EndsWith(", ")) { IPs = IPs.Substring(0, IPs.Length - 2); }
            return IPs;
        }
        public List<string> GetLocalIpAddressesAsListOfStrings()
        {
            List<string> IPs = new List<string>();
            IPHostEntry host;
            host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork) { IPs.Add(ip.ToString()); }
            }
            return IPs;
        }


        public event BinaryBufferHasDataTimeoutEventHandler BufferHasDataTimeout;
        public delegate void BinaryBufferHasDataTimeoutEventHandler(object sender, byte[] data);

        public event ConnectionEventHandler ConnectionEvents;
        public delegate void ConnectionEventHandler(object sender, ConnectionArgs connectionArgs);

        public event DataReceviedEventHandler PacketRecevied;
        public delegate void DataReceviedEventHandler(object sender, DataPacket packet);

        public event MessageReceviedEventHandler MessageReceived;
        public delegate void MessageReceviedEventHandler(object sender, Common_DataTypes.MessagePacket packet);

        private ICaptureDevice activeCaptureDevice;

        private enum MessageDetectionOverride
        {
            None = 1,
            SendMessageWithPacketDataKeepBuffer = 2,
            SendMessageWithCurrentBufferData = 4,
        }

        public enum MessageSource
        {
            Device1 = 0,
            Device2 = 1,
            Local = 2,
            Remote = 3,
            // names the main window uses (Source_AUTOSECOND: TCP MITM opens its destination once Device1 is open)
            SendBox = Local, API = Local, Channel_1 = Device1, Source1 = Device1, Source2 = Device2, Source_AUTOSECOND = Device1,
        }

        // Reads a serial port on its own background thread; DataReceived only
        // wakes the reader.
        private sealed class SerialReceiveSession
        {
            private readonly CommunicationsHandler owner;
            internal readonly SerialPort Port;
            private readonly Thread reader;
            private bool started;
            private bool disposed;
            internal volatile bool Stopping;
            private readonly AutoResetEvent ready = new AutoResetEvent(false);
            private readonly object signalLock = new object();

            internal SerialReceiveSession(CommunicationsHandler owner, SerialPort port)
            {
                this.owner = owner;
                Port = port;
                reader = new Thread(ReadLoop) { IsBackground = true, Name = "Serial receive " + port.PortName };
                Port.DataReceived += Notify;
            }

            private void Notify(object sender, SerialDataReceivedEventArgs args)
            {
                lock (signalLock)
                {
                    if (!disposed && !Stopping)
                        ready.Set();
                }
            }

            internal void Start()
            {
                started = true;
                reader.Start();
                Notify(Port, null);
            }

            private void ReadLoop()
            {
                try
                {
                    while (!Stopping)
                    {
                        ready.WaitOne(20); // Mono never raises DataReceived: poll as well
                        while (!Stopping && Port.IsOpen && Port.BytesToRead > 0)
                            owner.ReceiveSerialBytes(this);
                    }
                }
                catch (Exception error)
                {
                    if (!Stopping)
                        owner.ConnectionEvents?.Invoke(owner, new ConnectionArgs
                        {
                            connectionEventTypes = ConnectionEventTypes.Disconnected,
                            Message = "Serial receive failed on " + Port.PortName + ": " + error.Message
                        });
                }
            }

            internal void Stop()
            {
                lock (signalLock)
                {
                    Stopping = true;
                    if (!disposed)
                        ready.Set();
                }
                Port.DataReceived -= Notify;
                try { Port.Close(); } catch { }
                if (started && (ReferenceEquals(Thread.CurrentThread, reader) || !reader.Join(2000)))
                    throw new InvalidOperationException("The previous serial receive callback is still finishing. Retry disconnect/connect after it returns.");
                lock (signalLock)
                {
                    if (!disposed)
                    {
                        disposed = true;
                        ready.Dispose();
                    }
                }
            }
        }
    }
}
