using System;

namespace Common
{
    /// <summary>
    /// One piece of passively captured traffic (a serial read or a TCP segment) for the protocol decoders.
    /// </summary>
    public sealed class PassiveCaptureChunk
    {
        private readonly byte[] mPayload;

        public PassiveCaptureChunk(DateTime utc, string source, int sourcePort, string destination, int destinationPort,
            uint sequence, bool syn, bool fin, bool reset, byte[] payload)
        {
            Utc = utc; Source = source; SourcePort = sourcePort; Destination = destination; DestinationPort = destinationPort;
            Sequence = sequence; Syn = syn; Fin = fin; Reset = reset;
            mPayload = (byte[])(payload ?? new byte[0]).Clone();
        }

        public DateTime Utc { get; }
        public string Source { get; }
        public int SourcePort { get; }
        public string Destination { get; }
        public int DestinationPort { get; }
        public uint Sequence { get; }
        public bool Syn { get; }
        public bool Fin { get; }
        public bool Reset { get; }

        public byte[] CopyBytes() => (byte[])mPayload.Clone();
    }
}
