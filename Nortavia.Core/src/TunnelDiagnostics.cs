/*
 * Turns tunnel status into connection-trace entries and a plain-text report. Free-text fields go
 * through Label, so only short word-character tokens appear verbatim.
 */
using System.Text.RegularExpressions;

namespace Nortavia.Core;

public static class TunnelDiagnostics
{
    /// <summary>
    /// Null becomes NONE, and any value outside 1–48 letters, digits or underscores becomes
    /// INVALID.
    /// </summary>
    static string Label(string? value) => value == null ? "NONE" : Regex.IsMatch(value, @"^[A-Za-z0-9_]{1,48}\z") ? value : "INVALID";

    public static void Import(TunnelStatus status, ConnectionTrace trace, Action<ConnectionEvent> add)
    {
        // At most 24 events are taken, and null events are skipped.
        if (status.Events != null) foreach (var ev in status.Events.Take(24)) if (ev != null) add(ev);
        if (status.Phase == ConnectionPhase.Failed && status.Stage is "TUN_CONFIGURE" or "TUN_CAPTURE" && status.ExitCode is { } code)
        {
            var operation = status.Operation;
            // Records a synthetic exit-only entry only when the operation is a valid label of up
            // to 32 characters and no valid event for that command was already imported, so the
            // command is not recorded twice.
            if (operation != null && operation.Length is > 0 and <= 32 && Label(operation) == operation && !(status.Events?.Any(x => x?.Stage == "NETSH_" + operation && x.Valid()) ?? false))
                trace.Record("NETSH_" + operation, "EXIT_ONLY", new NetworkCommandException(operation, code), 0, 0, 0);
        }
    }

    /// <summary>
    /// Produces one key=value line per field, with numbers in invariant culture and NONE or 0 for
    /// missing values.
    /// </summary>
    public static string Report(TunnelStatus? status) => $"tunnelStage={Label(status?.Stage)}\nstopSource={Label(status?.StopReason)}\nnativeError={status?.NativeError?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "NONE"}\nnetworkOperation={Label(status?.Operation)}\ncommandExit={status?.ExitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "NONE"}\nsessionRestarts={status?.SessionRestarts ?? 0}\n";
}
