/*
 * Keeps exception messages that leave the transports to plain codes, so no host, address or
 * server text reaches a diagnostic report through a message.
 */
using System.Text.RegularExpressions;

namespace Nortavia.Core;

public static class RedactedTransportDiagnostics
{
    /// <summary>An upper-case code of up to 48 letters, digits or underscores passes; anything else becomes TRANSPORT_FAILED.</summary>
    public static string Safe(string code) => Regex.IsMatch(code, "^[A-Z][A-Z0-9_]{0,47}$") ? code : "TRANSPORT_FAILED";
}
