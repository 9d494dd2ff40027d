/*
 * Describes one connection event with optional command, transfer and load samples, checks every
 * field, and renders the event as a single log line.
 */
using System.Text.Json.Serialization;

namespace Nortavia.Core;

public sealed record ConnectionEvent(long At, string Session, string Endpoint, string Stage, string Outcome, int Ms = 0, string Error = "", long Rx = 0, long Tx = 0)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NetshEvidence? Command { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProxyTransferSample? Transfer { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TunLoadSample? TunLoad { get; init; }
    /// <summary>
    /// Accepts only non-null text of 1 to max ASCII letters, digits or underscores, so labels
    /// cannot carry spaces or separators into the line.
    /// </summary>
    static bool Label(string s, int max) => s is not null && s.Length > 0 &&
        s.Length <= max && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
    public bool Valid()
    {
        // Nested samples must also pass. Error is either empty or one to four '/'-separated items
        // such as "Socket:hr-10060,sock10060".
        return (TunLoad is null || TunLoad.Valid()) &&
            (Transfer is null || Transfer.Valid()) &&
            (Command is null || Command.Valid()) &&
            At > 0 && At <= 253402300799999L && Label(Session, 16) && Label(Endpoint, 16) &&
            Label(Stage, 40) && Label(Outcome, 24) && Ms >= 0 && Rx >= 0 && Tx >= 0 &&
            Error is not null && Error.Length <= 440 && (Error.Length == 0 ||
                System.Text.RegularExpressions.Regex.IsMatch(Error, "^(?:(?:Socket|Win32|Cancelled|Timeout|EOF|InvalidData|Authentication|Crypto|Disposed|HTTP|IO|Exception):hr-?[0-9]+(?:,(?:sock|native|exit|http)-?[0-9]+|,[A-Z0-9_]+)*(?:/|\\z)){1,4}\\z"));
    }
    /// <summary>
    /// Ms is shown when it is positive or for NETSH_ and UNDO_ stages, so a zero-duration command
    /// still shows "0ms". Session a1, Endpoint e2, Stage CONNECT, Outcome OK and Ms 120 give "...
    /// a1/e2 CONNECT:OK 120ms".
    /// </summary>
    public string Line() => $"{DateTimeOffset.FromUnixTimeMilliseconds(At):MM-ddTHH:mm:ss.fffZ} {Session}/{Endpoint} {Stage}:{Outcome}" + (Ms > 0 || Stage.StartsWith("NETSH_", StringComparison.Ordinal) || Stage.StartsWith("UNDO_", StringComparison.Ordinal) ? $" {Ms}ms" : "") +
        (Error.Length > 0 ? " " + Error : "") + (Rx > 0 || Tx > 0 ? $" rx{Rx}/tx{Tx}" : "") + (Command is null ? "" : " " + Command.Line()) + (Transfer is null ? "" : " " + Transfer.Line()) + (TunLoad is null ? "" : " " + TunLoad.Line());
}
