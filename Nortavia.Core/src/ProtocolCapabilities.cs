/*
 * Builds a plain-text key=value report of the secure-connection features for a node, including the
 * requested fingerprint and whether the browser ClientHello profile applies.
 */
using System.IO;

namespace Nortavia.Core
{
    public static class ProtocolCapabilities
    {
        public const string RealityProfile = "nortavia-tls13-x25519-aead-v2";
        public const string RealityWireVersion = "1.1.0";

        public static string FingerprintRequest(Node? node)
        {
            // Reads fp with the fingerprint parameter as its default; a value
            // ClientHelloProfile.Supports rejects is reported as a fixed placeholder instead of
            // being echoed.
            var requested = node == null ? "" : node.Param("fp", node.Param("fingerprint", ""));
            return ClientHelloProfile.Supports(requested) ? requested : "[redacted]";
        }

        public static string Report(Node? node)
        {
            var fingerprint = "native";
            // With no node the fingerprint stays native; an InvalidDataException from
            // ClientHelloProfile.Request turns it into unsupported.
            try { if (node != null) fingerprint = ClientHelloProfile.Request(node); }
            catch (InvalidDataException) { fingerprint = "unsupported"; }
            // The browser ClientHello is reported only for reality security with the
            // chrome120-classic fingerprint; every other combination reports false and none.
            bool profileImplemented = node?.Param("security", "") == "reality" && fingerprint == "chrome120-classic";
            return "core=nortavia-original\nrealityProfile=" + RealityProfile + "\nrealityWireVersion=" + RealityWireVersion + "\nrequestedFingerprint=" + FingerprintRequest(node)
                + "\nbrowserClientHelloImplemented=" + (profileImplemented ? "true" : "false") + "\nwholeBrowserEmulation=false\nbrowserClientHelloProfile=" + (profileImplemented ? "chrome120-classic" : "none")
                + "\nECH=GREASE-only; postQuantum=false\nTLS=1.3; X25519; AES128-GCM/SHA256; AES256-GCM/SHA384; ChaCha20-Poly1305/SHA256; Ed25519 server authentication";
        }
    }
}
