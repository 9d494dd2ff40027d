/*
 * Declares the messages used to start a tunnel and report on it: a plan carrying the link, routing
 * mode and rules, a status snapshot with traffic counters and failure details, and records for
 * connection queries and per-node request outcomes.
 */
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Nortavia.Core.ProcessUsage;

namespace Nortavia.Core;

/// <summary>
/// TraceId defaults to empty and NodeId to null, so a plan can be built without either.
/// </summary>
public sealed record TunnelPlanMessage(string Link, RoutingMode Mode, TunnelRuleManifest? Rules, string TraceId = "", string? NodeId = null)
{
    /// <summary>A tunnel started for bound traffic is demand-driven rather than a manual connection.</summary>
    public bool OnDemand { get; init; }

    /// <summary>A background check bounded by the timeout passed on this same call.</summary>
    public bool Automatic { get; init; }
}
/// <summary>
/// Only Phase and Code are required; counters and fault fields default to zero or null, so a status
/// with just a phase and code is complete.
/// </summary>
public sealed record TunnelStatus(
    ConnectionPhase Phase, string Code, long Received=0, long Sent=0,
    string? Stage=null, string? StopReason=null, int? NativeError=null, string? Operation=null, int? ExitCode=null,
    int SessionRestarts=0, ConnectionEvent[]? Events=null, ProcessTrafficDelta[]? ProcessTraffic=null,
    string? ActiveNodeId=null, int FaultEpoch=0,
    long RequestSince=0, long IdleSince=0)
{
    /// <summary>The adapter's alias and LUID -- Wintun's current display name and its kernel-stable living identity.</summary>
    public string? AdapterName { get; init; }
    public ulong AdapterLuid { get; init; }
}

/// <summary>One step of a connections query: its sequence, the flow, and whether it ends the query.</summary>
sealed record FlowQuery(long Sequence, DiagnosticFlow Flow, bool Finish);

/// <summary>A snapshot qualified by the persisted node identity that produced it.</summary>
public sealed record AttachedOutcomes(string NodeId, RequestSnapshot Outcomes);
