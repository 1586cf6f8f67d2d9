/*
 * Declares three immutable positional records with value equality, holding address readings,
 * transaction outcomes and named numeric samples, each stamped with time.
 */
using System;
using System.Text.Json.Nodes;

namespace CommunicationSimulator.Sniffing;

/// <summary>
/// Client and server values and their timestamps are nullable, so either side can be absent.
/// </summary>
public sealed record SniffValue(string Key, string Flow, byte Unit, string Area, int Address, int? Client, int? Server, DateTime? ClientUtc, DateTime? ServerUtc, string Quality, byte Function);
public sealed record SniffTransaction(DateTime Utc, string Flow, byte Unit, int Transaction, byte Function, string Result, string Detail);
public sealed record SniffSample(string Name, double Value, DateTime Utc);
