// Stand-in: members of newer .NET (5 to 10) that the program calls and .NET Framework 4.8 lacks,
// written as C# 14 extension members on the framework's own types. Each does the real work.
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace System
{
    public static class NetCompatExtensions
    {
        extension(Convert)
        {
            public static string ToHexString(byte[] bytes) => ToHex(bytes, 0, bytes.Length);
            public static string ToHexString(byte[] bytes, int offset, int length) => ToHex(bytes, offset, length);
            public static string ToHexString(ReadOnlySpan<byte> bytes) => ToHex(bytes.ToArray(), 0, bytes.Length);

            public static byte[] FromHexString(string text)
            {
                if (text == null) throw new ArgumentNullException(nameof(text));
                if (text.Length % 2 != 0) throw new FormatException("The input is not a valid hex string as its length is not a multiple of 2.");
                var bytes = new byte[text.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = (byte)(HexDigit(text[2 * i]) << 4 | HexDigit(text[2 * i + 1]));
                return bytes;
            }
        }

        static string ToHex(byte[] bytes, int offset, int length)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            var builder = new StringBuilder(length * 2);
            for (int i = offset; i < offset + length; i++) builder.Append(bytes[i].ToString("X2"));
            return builder.ToString();
        }

        static int HexDigit(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            throw new FormatException("The input is not a valid hex string as it contains a non-hex character.");
        }

        extension(SHA256)
        {
            public static byte[] HashData(byte[] source) { using var sha = SHA256.Create(); return sha.ComputeHash(source); }
            public static byte[] HashData(ReadOnlySpan<byte> source) => HashData(source.ToArray());
        }

        extension(HMACSHA256)
        {
            public static byte[] HashData(byte[] key, byte[] source) { using var hmac = new HMACSHA256(key); return hmac.ComputeHash(source); }
        }

        extension(Math)
        {
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
            public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;
            public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
        }

        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        extension(float)
        {
            public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        }

        extension(OperatingSystem)
        {
            public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        extension(BitConverter)
        {
            public static float Int32BitsToSingle(int value) => BitConverter.ToSingle(BitConverter.GetBytes(value), 0);
            public static int SingleToInt32Bits(float value) => BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
        }

        extension(ArgumentNullException)
        {
            public static void ThrowIfNull(object argument, [Runtime.CompilerServices.CallerArgumentExpression(nameof(argument))] string paramName = null)
            {
                if (argument == null) throw new ArgumentNullException(paramName);
            }
        }

        static readonly Threading.ThreadLocal<Random> sharedRandom = new Threading.ThreadLocal<Random>(() => new Random(Guid.NewGuid().GetHashCode()));

        extension(Random)
        {
            public static Random Shared => sharedRandom.Value;
        }

        extension(Environment)
        {
            public static long TickCount64 => (long)(Diagnostics.Stopwatch.GetTimestamp() * 1000.0 / Diagnostics.Stopwatch.Frequency);
        }

        extension(Net.Sockets.UdpClient client)
        {
            public async Threading.Tasks.Task<Net.Sockets.UdpReceiveResult> ReceiveAsync(Threading.CancellationToken token)
            {
                var receive = client.ReceiveAsync();
                if (await Threading.Tasks.Task.WhenAny(receive, Threading.Tasks.Task.Delay(-1, token)) != receive) throw new OperationCanceledException(token);
                return await receive;
            }
        }

        extension(DateTime)
        {
            public static DateTime UnixEpoch => new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        extension(ObjectDisposedException)
        {
            public static void ThrowIf(bool condition, object instance)
            {
                if (condition) throw new ObjectDisposedException(instance?.GetType().FullName);
            }
        }

        extension(Enum)
        {
            public static bool IsDefined<TEnum>(TEnum value) where TEnum : struct, Enum => Enum.IsDefined(typeof(TEnum), value);
            public static TEnum[] GetValues<TEnum>() where TEnum : struct, Enum => (TEnum[])Enum.GetValues(typeof(TEnum));
            public static TEnum Parse<TEnum>(string value) where TEnum : struct, Enum => (TEnum)Enum.Parse(typeof(TEnum), value);
        }

        extension(string text)
        {
            public string[] Split(char separator, StringSplitOptions options) => text.Split(new[] { separator }, options);
        }

        extension(IO.Path)
        {
            public static bool IsPathFullyQualified(string path) =>
                path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/')
                || path.StartsWith("\\\\", StringComparison.Ordinal)
                || IO.Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal);
        }

        extension(IO.File)
        {
            public static void Move(string source, string destination, bool overwrite)
            {
                if (overwrite && IO.File.Exists(destination)) IO.File.Delete(destination);
                IO.File.Move(source, destination);
            }
        }

        extension<TKey, TValue>(Dictionary<TKey, TValue> dictionary)
        {
            public TValue GetValueOrDefault(TKey key) => dictionary.TryGetValue(key, out var value) ? value : default;
            public TValue GetValueOrDefault(TKey key, TValue defaultValue) => dictionary.TryGetValue(key, out var value) ? value : defaultValue;

            public bool Remove(TKey key, out TValue value)
            {
                if (!dictionary.TryGetValue(key, out value)) return false;
                dictionary.Remove(key);
                return true;
            }
        }

        extension<T>(List<T> list)
        {
            public void AddRange(ReadOnlySpan<T> items) { foreach (var item in items) list.Add(item); }
        }

        extension<TFirst>(IEnumerable<TFirst> first)
        {
            public IEnumerable<(TFirst First, TSecond Second)> Zip<TSecond>(IEnumerable<TSecond> second) => first.Zip(second, (a, b) => (a, b));
        }
    }
}

namespace System.Collections.Generic
{
    /// <summary>Stand-in: compares objects by reference.</summary>
    public sealed class ReferenceEqualityComparer : IEqualityComparer<object>, Collections.IEqualityComparer
    {
        public static ReferenceEqualityComparer Instance { get; } = new ReferenceEqualityComparer();
        ReferenceEqualityComparer() { }
        public new bool Equals(object x, object y) => ReferenceEquals(x, y);
        public int GetHashCode(object obj) => Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }
}

// ---- Updater: members its Core and UpdateWorkflow call, and the Mono mends they need. ----
namespace System
{
    using Collections.ObjectModel;
    using Diagnostics;
    using IO;
    using Net.Http;
    using Runtime.InteropServices;
    using Security.Cryptography;
    using Text.RegularExpressions;
    using Threading;
    using Threading.Tasks;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Engines;
    using Org.BouncyCastle.Crypto.Parameters;
    using Org.BouncyCastle.Crypto.Signers;
    using Org.BouncyCastle.OpenSsl;
    using Org.BouncyCastle.Security;

    public static class UpdaterCompatExtensions
    {
        extension(SHA256)
        {
            public static byte[] HashData(Stream source) { using var sha = SHA256.Create(); return sha.ComputeHash(source); }
        }

        extension(string text)
        {
            public bool StartsWith(char value) => text.Length > 0 && text[0] == value;
            public bool EndsWith(char value) => text.Length > 0 && text[text.Length - 1] == value;
        }

        extension(Stream stream)
        {
            public int Read(Span<byte> buffer)
            {
                var bytes = new byte[buffer.Length];
                int read = stream.Read(bytes, 0, bytes.Length);
                bytes.AsSpan(0, read).CopyTo(buffer);
                return read;
            }

            public void Write(ReadOnlySpan<byte> buffer) { var bytes = buffer.ToArray(); stream.Write(bytes, 0, bytes.Length); }

            public async Task<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
            {
                if (MemoryMarshal.TryGetArray((ReadOnlyMemory<byte>)buffer, out ArraySegment<byte> segment))
                    return await stream.ReadAsync(segment.Array, segment.Offset, segment.Count, token);
                var bytes = new byte[buffer.Length];
                int read = await stream.ReadAsync(bytes, 0, bytes.Length, token);
                bytes.AsSpan(0, read).CopyTo(buffer.Span);
                return read;
            }

            public Task WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default) =>
                MemoryMarshal.TryGetArray(buffer, out ArraySegment<byte> segment)
                    ? stream.WriteAsync(segment.Array, segment.Offset, segment.Count, token)
                    : stream.WriteAsync(buffer.ToArray(), 0, buffer.Length, token);
        }

        extension(HttpContent content)
        {
            public Task<Stream> ReadAsStreamAsync(CancellationToken token) => content.ReadAsStreamAsync();
        }

        extension(Path)
        {
            public static string GetRelativePath(string relativeTo, string path)
            {
                string from = Path.GetFullPath(relativeTo).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string to = Path.GetFullPath(path);
                if (to.StartsWith(from, StringComparison.Ordinal)) return to.Substring(from.Length);
                if (to + Path.DirectorySeparatorChar == from) return ".";
                string relative = Uri.UnescapeDataString(new Uri(from).MakeRelativeUri(new Uri(to)).ToString());
                return relative.Replace('/', Path.DirectorySeparatorChar);
            }
        }

        extension(RSA rsa)
        {
            /// <summary>Imports a PEM public key ("PUBLIC KEY" or "RSA PUBLIC KEY").</summary>
            public void ImportFromPem(string input)
            {
                if (new PemReader(new StringReader(input)).ReadObject() is not RsaKeyParameters key)
                    throw new ArgumentException("No supported key formats were found in the PEM text.");
                rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
            }

            /// <summary>Mono: its RSA cannot verify RSASignaturePadding.Pss; this verifies RSA-PSS (salt = hash length).</summary>
            public bool VerifyPss(byte[] data, byte[] signature, HashAlgorithmName hash)
            {
                var signer = new PssSigner(new RsaEngine(), DigestUtilities.GetDigest(hash.Name));
                signer.Init(false, DotNetUtilities.GetRsaPublicKey(rsa.ExportParameters(false)));
                signer.BlockUpdate(data, 0, data.Length);
                try { return signer.VerifySignature(signature); }
                catch (CryptoException) { return false; }
            }
        }

        extension(Process process)
        {
            public Task WaitForExitAsync(CancellationToken token = default) =>
                Task.Run(() => { while (!process.WaitForExit(100)) token.ThrowIfCancellationRequested(); });
        }

        extension(ProcessStartInfo info)
        {
            /// <summary>Each added argument is quoted onto Arguments (Windows rules; shell-like rules under Mono).</summary>
            public Collection<string> ArgumentList => new ProcessArguments(info);
        }

        sealed class ProcessArguments(ProcessStartInfo info) : Collection<string>
        {
            protected override void InsertItem(int index, string item)
            {
                base.InsertItem(index, item);
                string quoted = Type.GetType("Mono.Runtime") != null
                    ? Regex.Replace(item, "[\\\\\"$`]", "\\$0")
                    : Regex.Replace(Regex.Replace(item, "(\\\\*)\"", "$1$1\\\""), "(\\\\+)$", "$1$1");
                info.Arguments += (info.Arguments.Length > 0 ? " \"" : "\"") + quoted + "\"";
            }
        }
    }
}

namespace System.Threading
{
    /// <summary>Mono: named mutexes are process-local. A lock on a file named after the mutex (in the temp folder)
    /// is seen by every process; once taken it is held until this process ends.</summary>
    public static class ProcessLock
    {
        static readonly Collections.Generic.Dictionary<string, IO.FileStream> held = new();

        static IO.FileStream Open(string name) => new(IO.Path.Combine(IO.Path.GetTempPath(), name + ".lock"),
            IO.FileMode.OpenOrCreate, IO.FileAccess.ReadWrite, IO.FileShare.ReadWrite);

        public static bool Take(string name)
        {
            lock (held)
            {
                if (held.ContainsKey(name)) return true;
                var file = Open(name);
                try { file.Lock(0, 1); }
                catch (IO.IOException) { file.Dispose(); return false; }
                held.Add(name, file);
                return true;
            }
        }

        /// <summary>True when no process holds the lock.</summary>
        public static bool Free(string name)
        {
            lock (held)
            {
                if (held.ContainsKey(name)) return false;
                using var file = Open(name);
                try { file.Lock(0, 1); file.Unlock(0, 1); return true; }
                catch (IO.IOException) { return false; }
            }
        }
    }
}

// ---- Strip chart. ----
namespace System
{
    using System.Collections.Generic;
    using System.Linq;

    public static class NetCompatStripChart
    {
        extension<T>(IEnumerable<T> source)
        {
            public IEnumerable<T> TakeLast(int count)
            {
                var list = source as IList<T> ?? source.ToList();
                return list.Skip(Math.Max(0, list.Count - count));
            }
        }
    }

    /// <summary>WinForms (.NET Core 3.0+) TextBox.PlaceholderText: a cue banner on Windows; kept but not drawn under Mono.
    /// The same class as in the web sniffer's block: when both blocks meet, keep one copy.</summary>
    public static class NetCompatForms
    {
        static readonly Runtime.CompilerServices.ConditionalWeakTable<Windows.Forms.TextBox, string> placeholders = new();

        [Runtime.InteropServices.DllImport("user32.dll", CharSet = Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);

        extension(Windows.Forms.TextBox box)
        {
            public string PlaceholderText
            {
                get => placeholders.TryGetValue(box, out var text) ? text : "";
                set
                {
                    placeholders.Remove(box); placeholders.Add(box, value ?? "");
                    if (!OperatingSystem.IsWindows()) return;
                    if (box.IsHandleCreated) SendMessage(box.Handle, 0x1501, (IntPtr)1, value);
                    else box.HandleCreated += (_, _) => SendMessage(box.Handle, 0x1501, (IntPtr)1, box.PlaceholderText);
                }
            }
        }
    }
}

// ---- Community window and upload. ----
namespace System
{
    using IO;
    using Threading;
    using Threading.Tasks;

    public static class NetCompatCommunity
    {
        extension(File)
        {
            public static async Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken token = default)
            {
                using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, true);
                await stream.WriteAsync(bytes, 0, bytes.Length, token);
            }
        }

        extension(Stream stream)
        {
            public void ReadExactly(byte[] buffer)
            {
                for (int offset = 0, read; offset < buffer.Length; offset += read)
                    if ((read = stream.Read(buffer, offset, buffer.Length - offset)) == 0) throw new EndOfStreamException();
            }
        }
    }
}

namespace System.Security.Cryptography.X509Certificates
{
    /// <summary>The .NET 9 certificate loader: a public certificate from a DER or PEM file.</summary>
    public static class X509CertificateLoader
    {
        public static X509Certificate2 LoadCertificateFromFile(string path) => new X509Certificate2(path);
    }

    public static class X509CompatExtensions
    {
        extension(X509Certificate certificate)
        {
            public string GetCertHashString(HashAlgorithmName algorithm)
            {
                using var hash = IncrementalHash.CreateHash(algorithm);
                hash.AppendData(certificate.GetRawCertData());
                return Convert.ToHexString(hash.GetHashAndReset());
            }
        }
    }
}

// ---- Web sniffer proxy: networking members of newer .NET. ----
namespace System.Net.Http
{
    public enum HttpVersionPolicy { RequestVersionOrLower, RequestVersionOrHigher, RequestVersionExact }

    /// <summary>Stand-in: the handler of newer .NET, on the framework's HttpClientHandler (HTTP/1.1).
    /// ConnectTimeout is kept only: the framework's own connect time-out applies.</summary>
    public class SocketsHttpHandler : HttpClientHandler
    {
        public TimeSpan ConnectTimeout { get; set; } = Threading.Timeout.InfiniteTimeSpan;
    }
}

namespace System.Net.Security
{
    using System.Collections.Generic;
    using System.Security.Authentication;
    using System.Security.Cryptography.X509Certificates;

    public readonly struct SslApplicationProtocol
    {
        public static readonly SslApplicationProtocol Http11 = new("http/1.1");
        public SslApplicationProtocol(string protocol) => Protocol = protocol;
        public string Protocol { get; }
    }

    public class SslServerAuthenticationOptions
    {
        public X509Certificate ServerCertificate { get; set; }
        public SslProtocols EnabledSslProtocols { get; set; }
        public List<SslApplicationProtocol> ApplicationProtocols { get; set; }
    }

    public class SslClientAuthenticationOptions
    {
        public string TargetHost { get; set; }
        public SslProtocols EnabledSslProtocols { get; set; }
    }
}

namespace System.IO.Compression
{
    /// <summary>Stand-in: Brotli decoding by BrotliSharpLib.</summary>
    public class BrotliStream(Stream stream, CompressionMode mode, bool leaveOpen) : BrotliSharpLib.BrotliStream(stream, mode, leaveOpen);

    /// <summary>Stand-in: zlib (RFC 1950) decoding: skips the two-byte header and inflates the deflate data.</summary>
    public class ZLibStream(Stream stream, CompressionMode mode, bool leaveOpen) : DeflateStream(SkipHeader(stream, mode), mode, leaveOpen)
    {
        static Stream SkipHeader(Stream stream, CompressionMode mode)
        {
            if (mode == CompressionMode.Decompress && (stream.ReadByte() < 0 || stream.ReadByte() < 0)) throw new InvalidDataException("Missing zlib header.");
            return stream;
        }
    }
}

namespace System
{
    using System.IO;
    using System.Net.Http;
    using System.Net.Security;
    using System.Threading;
    using System.Threading.Tasks;

    public static class NetCompatNetworking
    {
        extension(char)
        {
            public static bool IsAsciiLetter(char c) => (uint)((c | 0x20) - 'a') <= 'z' - 'a';
        }

        extension(HttpRequestMessage request)
        {
            /// <summary>HttpClient here speaks HTTP/1.x only, so the requested version is always exact.</summary>
            public HttpVersionPolicy VersionPolicy { get => HttpVersionPolicy.RequestVersionExact; set { } }
        }

        extension(SslStream stream)
        {
            public Task AuthenticateAsServerAsync(SslServerAuthenticationOptions options, CancellationToken token) =>
                stream.AuthenticateAsServerAsync(options.ServerCertificate, false, options.EnabledSslProtocols, false);
            public Task AuthenticateAsClientAsync(SslClientAuthenticationOptions options, CancellationToken token) =>
                stream.AuthenticateAsClientAsync(options.TargetHost, null, options.EnabledSslProtocols, false);
        }

        extension(Stream stream)
        {
            public Task CopyToAsync(Stream destination, CancellationToken token) => stream.CopyToAsync(destination, 81920, token);
            public async Task ReadExactlyAsync(byte[] buffer, CancellationToken token)
            {
                for (int offset = 0, read; offset < buffer.Length; offset += read)
                    if ((read = await stream.ReadAsync(buffer, offset, buffer.Length - offset, token).ConfigureAwait(false)) == 0) throw new EndOfStreamException();
            }
        }
    }
}
