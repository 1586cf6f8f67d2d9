// Stand-in for the OPC Foundation UA .NET stack (OPCFoundation.NetStandard.Opc.Ua, not served here), written from its callers:
// the own wire format over TCP. A frame is a 4-byte length and one tagged value; a request is [service, args],
// a response [status, message, results]. Tags are the BuiltInType numbers; 100 + tag is an array of that element type.
using System.Net;
using System.Net.Sockets;

namespace Opc.Ua
{
    internal static class Wire
    {
        static readonly Type[] Types = TypeInfo.SystemTypes;
        const int ArrayTag = 100, ObjectTag = (int)BuiltInType.Variant, MaxFrame = 16 << 20;

        static int Tag(Type type)
        {
            int tag = Array.IndexOf(Types, type);
            return tag > 0 ? tag : type.IsArray ? ObjectTag : throw new NotSupportedException("Cannot encode " + type + ".");
        }

        public static void Write(BinaryWriter w, object value)
        {
            if (value is Variant variant) value = variant.Value;
            if (value == null) { w.Write((byte)0); return; }
            if (value is Array array && value is not byte[])
            {
                w.Write((byte)(ArrayTag + Tag(value.GetType().GetElementType()))); w.Write(array.Length);
                foreach (var item in array) Write(w, item);
                return;
            }
            w.Write((byte)Tag(value.GetType()));
            switch (value)
            {
                case bool v: w.Write(v); break;
                case sbyte v: w.Write(v); break;
                case byte v: w.Write(v); break;
                case short v: w.Write(v); break;
                case ushort v: w.Write(v); break;
                case int v: w.Write(v); break;
                case uint v: w.Write(v); break;
                case long v: w.Write(v); break;
                case ulong v: w.Write(v); break;
                case float v: w.Write(v); break;
                case double v: w.Write(v); break;
                case string v: w.Write(v); break;
                case DateTime v: w.Write(v.ToBinary()); break;
                case Guid v: w.Write(v.ToByteArray()); break;
                case byte[] v: w.Write(v.Length); w.Write(v); break;
                case NodeId or ExpandedNodeId: w.Write(value.ToString()); break;
                case StatusCode v: w.Write(v.Code); break;
                case QualifiedName v: w.Write(v.Name ?? ""); w.Write(v.NamespaceIndex); break;
                case LocalizedText v: w.Write(v.Text ?? ""); break;
                case Argument v: w.Write(v.Name ?? ""); Write(w, v.DataType); w.Write(v.ValueRank); Write(w, v.ArrayDimensions?.ToArray()); break;
                case DataValue v: Write(w, v.Value); w.Write(v.StatusCode.Code); w.Write(v.SourceTimestamp.ToBinary()); break;
                default: throw new NotSupportedException("Cannot encode " + value.GetType() + ".");
            }
        }

        public static object Read(BinaryReader r)
        {
            int tag = r.ReadByte();
            if (tag >= ArrayTag)
            {
                var array = Array.CreateInstance(Types[tag - ArrayTag], r.ReadInt32());
                for (int i = 0; i < array.Length; i++) array.SetValue(Read(r), i);
                return array;
            }
            return (BuiltInType)tag switch
            {
                BuiltInType.Null => null,
                BuiltInType.Boolean => r.ReadBoolean(),
                BuiltInType.SByte => r.ReadSByte(),
                BuiltInType.Byte => r.ReadByte(),
                BuiltInType.Int16 => r.ReadInt16(),
                BuiltInType.UInt16 => r.ReadUInt16(),
                BuiltInType.Int32 => r.ReadInt32(),
                BuiltInType.UInt32 => r.ReadUInt32(),
                BuiltInType.Int64 => r.ReadInt64(),
                BuiltInType.UInt64 => r.ReadUInt64(),
                BuiltInType.Float => r.ReadSingle(),
                BuiltInType.Double => r.ReadDouble(),
                BuiltInType.String => r.ReadString(),
                BuiltInType.DateTime => DateTime.FromBinary(r.ReadInt64()),
                BuiltInType.Guid => new Guid(r.ReadBytes(16)),
                BuiltInType.ByteString => r.ReadBytes(r.ReadInt32()),
                BuiltInType.NodeId => NodeId.Parse(r.ReadString()),
                BuiltInType.ExpandedNodeId => ExpandedNodeId.Parse(r.ReadString()),
                BuiltInType.StatusCode => new StatusCode(r.ReadUInt32()),
                BuiltInType.QualifiedName => new QualifiedName(r.ReadString(), r.ReadUInt16()),
                BuiltInType.LocalizedText => new LocalizedText(r.ReadString()),
                BuiltInType.ExtensionObject => new Argument { Name = r.ReadString(), DataType = (NodeId)Read(r), ValueRank = r.ReadInt32(), ArrayDimensions = Dimensions((uint[])Read(r)) },
                BuiltInType.DataValue => new DataValue(new Variant(Read(r)), r.ReadUInt32(), DateTime.FromBinary(r.ReadInt64())),
                _ => throw new InvalidDataException("Unknown value tag " + tag + ".")
            };
        }

        static UInt32Collection Dimensions(uint[] values) { var list = new UInt32Collection(); if (values != null) list.AddRange(values); return list; }

        public static void Send(Stream stream, object[] message)
        {
            var buffer = new MemoryStream();
            var w = new BinaryWriter(buffer);
            w.Write(0); Write(w, message); w.Flush();
            buffer.Position = 0; w.Write((int)buffer.Length - 4);
            stream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
        }

        public static object[] Receive(Stream stream)
        {
            int length = BitConverter.ToInt32(ReadExactly(stream, 4), 0);
            if (length < 0 || length > MaxFrame) throw new InvalidDataException("OPC UA message too large.");
            return (object[])Read(new BinaryReader(new MemoryStream(ReadExactly(stream, length))));
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var data = new byte[count];
            for (int done = 0, n; done < count; done += n)
                if ((n = stream.Read(data, done, count - done)) == 0) throw new EndOfStreamException("The OPC UA peer closed the connection");
            return data;
        }

        public static IPAddress Address(string host) =>
            host == "localhost" ? IPAddress.Loopback : IPAddress.TryParse(host, out var address) ? address
            : Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? throw new ServiceResultException(StatusCodes.BadTcpEndpointUrlInvalid, "Unknown host " + host + ".");
    }

    /// <summary>The client end of one connection: one request at a time, each answered before the next.</summary>
    internal sealed class Channel : IDisposable
    {
        readonly TcpClient mClient;
        readonly Stream mStream;
        readonly SemaphoreSlim mGate = new SemaphoreSlim(1, 1);
        volatile bool mClosed;

        Channel(TcpClient client) { mClient = client; mStream = client.GetStream(); }

        public bool Open => !mClosed;

        public static async Task<Channel> ConnectAsync(string url, int timeout, CancellationToken cancellation)
        {
            var uri = new Uri(url);
            var client = new TcpClient { ReceiveTimeout = timeout, SendTimeout = timeout };
            try
            {
                var connect = client.ConnectAsync(Wire.Address(uri.Host), uri.Port);
                if (await Task.WhenAny(connect, Task.Delay(timeout, cancellation)).ConfigureAwait(false) != connect)
                    throw new ServiceResultException(StatusCodes.BadTimeout, "No answer from " + url + ".");
                await connect.ConfigureAwait(false);
                return new Channel(client);
            }
            catch (SocketException e) { client.Dispose(); throw new ServiceResultException(StatusCodes.BadNotConnected, "Cannot reach " + url + ": " + e.Message); }
            catch { client.Dispose(); throw; }
        }

        public object[] Call(string service, params object[] args)
        {
            if (mClosed) throw new ServiceResultException(StatusCodes.BadConnectionClosed, "The connection is closed.");
            mGate.Wait();
            try
            {
                Wire.Send(mStream, new object[] { service, args });
                var response = Wire.Receive(mStream);
                uint code = (uint)response[0];
                if (StatusCode.IsBad(code)) throw new ServiceResultException(code, (string)response[1]);
                return (object[])response[2];
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
                mClosed = true;
                throw new ServiceResultException(StatusCodes.BadConnectionClosed, e.Message);
            }
            finally { mGate.Release(); }
        }

        public Task<object[]> CallAsync(CancellationToken cancellation, string service, params object[] args) => Task.Run(() => Call(service, args), cancellation);

        public void Dispose() { mClosed = true; mClient.Close(); }
    }
}
