/*
 * Declares the contract for passive capture decoders. They take timestamped TCP chunks or
 * per-channel serial bytes, are advanced by Tick and ended by Stop, raise Sample events, and
 * return queued messages through DrainMessages.
 */
using Common;
using CommunicationSimulator.Fdx;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading.Channels;

namespace CommunicationSimulator.Sniffing;

interface IPassiveCaptureDecoder
{
    event Action<SniffSample> Sample;
    void FeedTcp(PassiveCaptureChunk chunk);
    void FeedSerial(int channel, byte[] bytes, DateTime utc);
    void Tick(DateTime utc);
    void Stop(DateTime utc);
    string[] DrainMessages();
}
