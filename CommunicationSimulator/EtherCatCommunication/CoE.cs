using System;
using System.Collections.Concurrent;
using System.Text.Json;

namespace EtherCatCommunication;

/// <summary>
/// A decoded CoE mailbox message with its addressing, payload and capture time.
/// </summary>
public sealed record CoeMessage(long Frame, int Session, ushort StationAddress,
    string Direction, int MailboxCounter, int Service, string Operation,
    ushort? Index, byte? SubIndex, bool CompleteAccess, string DataHex,
    int DataBytes, uint? AbortCode, string Evidence,
    DateTime CaptureUtc = default, ulong? HardwareNanoseconds = null);
