/*
 * Looks up a network adapter by name and records its status, IPv4 and IPv6 support, interface
 * indexes and IPv6 MTU in one record, which can then be checked for plausible values and printed
 * as one key=value line.
 */
using System.Net.NetworkInformation;
using System.Runtime.Versioning;

namespace Nortavia.Core;

public sealed record AdapterEvidence(string State, int? If4 = null, int? If6 = null, int? Mtu6 = null, int? QueryError = null, bool? IPv4 = null, bool? IPv6 = null) {
    internal static AdapterEvidence Read(string name) {
        string state = "UNAVAILABLE";
        bool? hasV4 = null, hasV6 = null;
        int? if4 = null, if6 = null, mtu6 = null;
        // On a Win32 failure QueryError holds the native code, and on the other listed exceptions
        // it holds the HResult; fields read before the failure are kept, and State stays
        // UNAVAILABLE if the status was never read.
        try {
            var inter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
            if (inter is null) return new AdapterEvidence("NOT_FOUND");
            state = inter.OperationalStatus.ToString(); hasV4 = inter.Supports(NetworkInterfaceComponent.IPv4); hasV6 = inter.Supports(NetworkInterfaceComponent.IPv6);
            var p = inter.GetIPProperties();
            // Index and MTU are read only for families the adapter reports supporting, so an
            // unsupported family leaves them null.
            if (hasV6 == true) { var p6 = p.GetIPv6Properties(); if6 = p6.Index; mtu6 = p6.Mtu; }
            if (hasV4 == true) if4 = p.GetIPv4Properties().Index;
            return new AdapterEvidence(state, if4, if6, mtu6, null, hasV4, hasV6);
        } catch (System.ComponentModel.Win32Exception error) { return new AdapterEvidence(state, if4, if6, mtu6, error.NativeErrorCode, hasV4, hasV6); } catch (Exception error) when (error is PlatformNotSupportedException or InvalidOperationException or UnauthorizedAccessException) { return new AdapterEvidence(state, if4, if6, mtu6, error.HResult, hasV4, hasV6); }
    }
    /// <summary>
    /// State passes only as one of the two sentinels or an OperationalStatus name such as "Up";
    /// each number must be null or non-negative.
    /// </summary>
    internal bool Valid() => (State is "UNAVAILABLE" or "NOT_FOUND" || Enum.GetNames<OperationalStatus>().Contains(State)) && If4 is null or >=0 && If6 is null or >=0 && Mtu6 is null or >=0;
    internal string Line() => $"adapter={State} ipv4={IPv4?.ToString() ?? "?"} ipv6={IPv6?.ToString() ?? "?"} if4={If4?.ToString() ?? "?"} if6={If6?.ToString() ?? "?"} mtu6={Mtu6?.ToString() ?? "?"} queryError={QueryError?.ToString() ?? "NONE"}";
}
