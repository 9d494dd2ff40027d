/*
 * Reduces an exception and its inner exceptions to a short slash-separated string of type tags and
 * numeric codes, so diagnostic output never carries free-form exception text. Describe walks the
 * chain through a local recursive function that appends one item per exception to a shared list.
 * Message text passes through only when it exactly equals a code in the static set or is a
 * QUIC_PLATFORM_ code of eight uppercase hex digits.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Nortavia.Core;

/// <summary>Stable, non-secret exception classification for diagnostics.</summary>
public static class DiagnosticErrors
{
    /// <summary>
    /// Messages are matched exactly and case-sensitively against this set, so a message that
    /// differs in any character or carries extra text is left out of the output.
    /// </summary>
    private static readonly HashSet<string> codes = new(StringComparer.Ordinal)
    {
        "PHYSICAL_CONNECT","PHYSICAL_ROUTE_UNAVAILABLE","PHYSICAL_ADAPTER_UNAVAILABLE","PHYSICAL_ADDRESS_UNAVAILABLE",
        "PHYSICAL_ADDRESS","PHYSICAL_NETWORK_UNAVAILABLE","PROXY_PATH_UNVERIFIED","HEALTH_TARGET_UNAVAILABLE",
        "HEALTH_DNS_SIZE","HEALTH_DNS_MALFORMED","REALITY_SERVER_AUTH","REALITY_OPTIONS","VLESS_VERSION","VLESS_UUID",
        "VLESS_PORT","TLS_RECORD_HEADER","TLS_EXPECTED_HELLO","TLS_HELLO_BOUNDARY","TLS_HELLO_MISSING","TLS_VERSION",
        "TLS_RETRY_UNSUPPORTED","TLS_SERVER_SELECTION","TLS_SERVER_EXTENSIONS","TLS_KEY_GROUP","TLS_CCS",
        "TLS_HANDSHAKE_TYPE","TLS_HANDSHAKE_ORDER",
        "TLS_TRANSCRIPT_LIMIT","TLS_SIGNATURE_SCHEME","TLS_CERTIFICATE_VERIFY","TLS_FINISHED","TLS_FINISHED_MISSING",
        "TLS_CERT_CONTEXT","TLS_CERT_LIST","TLS_CERT_KEY","TLS_CERT_AUTH","TLS_CERTIFICATE","TLS_ALERT","TLS_RECORD_TYPE",
        "TLS_KEY_UPDATE","TLS_CLOSED","VISION_TRUNCATED","VISION_IDENTITY","VISION_COMMAND","VISION_BUFFER",
        "UDP_DISABLED","HY2_CONNECTION_CLOSED","HY2_CLOSED","HY2_AUTH_STATUS","HY2_AUTH_REJECTED","HY2_AUTH_HEADERS",
        "HY2_AUTH_ORDER","HY2_CHANNEL_LIMIT",
        "HY2_TCP_REJECTED","HY2_TCP_RESPONSE","PROXY_SESSION_ACTIVE","PROXY_LEASE_BUSY","PROXY_LEASE_LOAD",
        "PROXY_LEASE_SAVE","PROXY_WATCHER_START","PROXY_QUERY","PROXY_SET","PROXY_REFRESH","PROXY_NOTIFY","PROXY_READBACK",
        "EXECUTABLE_PATH","GEO_BUNDLE_HASH","GEO_CN","GEO_DIRECTORY","GEO_DOMAIN","GEO_DOMAIN_TYPE","GEO_FIXED","GEO_LIMIT",
        "GEO_MISSING_CN","GEO_OVERFLOW","GEO_PREFIX","GEO_PREPARE_TIMEOUT","GEO_REGEX","GEO_SIZE","GEO_TAG","GEO_VARINT","GEO_WIRE","H3_CONTROL_FRAME","H3_PEER_LIMIT",
        "HKDF_SIZE",
        "HY2_CHANNEL_CLOSED","HY2_OPTIONS","HY2_SESSION_COLLISION","HY2_UDP_BUFFER","HY2_UDP_CLOSED","IP4_FRAME","IP6_FRAME",
        "IP_SHORT","IP_TRANSPORT","IP_VERSION","PHYSICAL_ROUTE","PIPE_ACCESS","PIPE_NAME","PIPE_SERVER_GENERATION",
        "PIPE_SERVER_IDENTITY","PIPE_SERVER_SESSION","PIPE_SERVER_USER","PIPE_USER",
        "PIPE_WORKER_IDENTITY","PROCESS","PROCESS_START","QUIC_CLOSED","QUIC_DATAGRAM_CLOSED","QUIC_OPEN",
        "QUIC_STREAM_ABORTED","QUIC_STREAM_OPEN","REALITY_CERT_ALGORITHM","REALITY_CERT_DER",
        "REALITY_CERT_KEY","REALITY_CERT_SIGNATURE","REALITY_CLOSED","TCP_BUFFER","TCP_HEADER","TCP_MSS","TCP_OPTION",
        "TCP_SYN","TLS_ALPN","TLS_ALPS_SETTINGS","TLS_CERT_CHAIN",
        "TLS_CERT_COMPRESSION_ALGORITHM","TLS_CERT_COMPRESSION_DATA","TLS_CERT_COMPRESSION_SIZE","TLS_CERT_SIZE",
        "TLS_CIPHER_SUITE","TLS_CLIENT_HELLO_OPTIONS","TLS_DUPLICATE_EXTENSION","TLS_ECH_RETRY",
        "TLS_FINGERPRINT_CONFLICT","TLS_FINGERPRINT_UNSUPPORTED","TLS_HANDSHAKE_SIZE","TLS_INNER","TLS_LABEL",
        "TLS_POST_BOUNDARY","TLS_POST_HANDSHAKE","TLS_PROFILE_CIPHER_OVERRIDE","TLS_RECORD","TLS_RECORD_SIZE","TLS_SECRET",
        "TLS_SEQUENCE","TLS_UNOFFERED_CERT_COMPRESSION","TLS_UNOFFERED_EXTENSION","TRANSPORT_CHECKSUM",
        "TUN_DRIVER_UNAVAILABLE","TUN_PACKET_SIZE","TUN_RULE_HASH","TUN_RULE_INTEGRITY","TUN_RULE_MANIFEST",
        "TUN_RULE_SIZE","TUN_RULE_UNEXPECTED","TUN_SESSION_CLOSED",
        "TUN_SESSION_STARTED",
        "UDP_LENGTH","UDP_SIZE","VISION_READ_BOUNDARY","VLESS_HOST","WIRE_SIZE","WIRE_TRAILING","WIRE_TRUNCATED",
        "WORKER_ELEVATION","WORKER_START","API_PATH","ASSET_FORMAT","ASSET_PATH",
        "ASSET_TIMEOUT","BOOTSTRAP_FORMAT","ENTRANCE_UNAVAILABLE","HTTP_SIZE","LOGIN_SESSION","PROFILE_ORIGIN","REQUEST_FAILED","SESSION_COOKIE","SESSION_EXPIRED",
        "H3_CLOSED_CRITICAL_STREAM","H3_SETTINGS_ORDER","H3_DUPLICATE_STREAM","QPACK_DYNAMIC_DISABLED","TUN_WRITE_STALLED",
        "TUN_READ_ENDED","WORKER_EXITED","PIPE_MESSAGE","PIPE_SIZE","NETWORK_CONFIGURATION_FAILED"
    };

    /// <summary>
    /// Returns an empty string for a null exception; items run outer first, e.g. an
    /// HttpRequestException wrapping a SocketException gives HTTP:hr…/Socket:hr…,sock….
    /// </summary>
    public static string Describe(Exception error)
    {
        var parts = new List<string>();
        // Exception does not override equality, so this set tracks instances and stops the same
        // exception being described twice, as when it appears twice in an AggregateException.
        var seen = new HashSet<Exception>();
        if (error != null) Collect(error, 0);
        return string.Join('/', parts);

        void Collect(Exception e, int depth)
        {
            // The item count is shared across all branches, so a wide AggregateException still
            // yields at most four items in total.
            if (depth >= 4 || parts.Count >= 4 || !seen.Add(e)) return;
            // More derived types are tested first where it matters: SocketException is a
            // Win32Exception and EndOfStreamException is an IOException, so an earlier Win32 or IO
            // test would relabel them.
            string item = (e is SocketException ? "Socket" : e is Win32Exception ? "Win32" :
                e is OperationCanceledException ? "Cancelled" : e is TimeoutException ? "Timeout" :
                e is HttpRequestException ? "HTTP" : e is EndOfStreamException ? "EOF" :
                e is InvalidDataException ? "InvalidData" : e is AuthenticationException ? "Authentication" :
                e is CryptographicException ? "Crypto" : e is ObjectDisposedException ? "Disposed" :
                e is IOException ? "IO" : "Exception") +
                ":hr" + e.HResult.ToString(CultureInfo.InvariantCulture);
            // Details are appended after the HResult and can stack: a SocketException also passes
            // the Win32Exception test, so it gets both sock and native.
            if (e is SocketException socket) item += ",sock" + ((int)socket.SocketErrorCode);
            if (e is Win32Exception native) item += ",native" + native.NativeErrorCode;
            if (e is NetworkCommandException command) item += ",exit" + command.ExitCode;
            if (e is HttpRequestException http)
            {
                if (http.StatusCode is { } status) item += ",http" + (int)status;
                // Only a defined request-error value other than Unknown is added, as HTTP_
                // followed by its upper-cased enum name.
                if (http.HttpRequestError != HttpRequestError.Unknown &&
                    Enum.IsDefined(http.HttpRequestError))
                    item += ",HTTP_" + http.HttpRequestError.ToString().ToUpperInvariant();
            }
            // Message text is the only free-form input, so anything that is not an exact code,
            // such as a localized system message, is omitted.
            if (codes.Contains(e.Message) || Regex.IsMatch(e.Message, @"^QUIC_PLATFORM_[A-F0-9]{8}$"))
                item += "," + e.Message;
            parts.Add(item);
            // AggregateException recurses into every inner exception instead of just
            // InnerException, and each child goes one level deeper.
            if (e is AggregateException aggregate)
                foreach (var inner in aggregate.InnerExceptions) Collect(inner, depth + 1);
            else if (e.InnerException is not null) Collect(e.InnerException, depth + 1);
        }
    }
}
