/*
 * Describes a leased gateway that carries TCP only and tunnels connections through it.
 * TemporaryGateway holds the lease fields and checks them. TemporaryGatewayTransport opens a
 * stream to the gateway through the front transport, sends an authenticated CONNECT for the
 * target, and returns the stream once a 200 status line arrives. VerifyExit runs an HTTPS lookup
 * through Open and compares the reported address with ExitIp. Open does not call Validate itself.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace Nortavia.Core;

public sealed record TemporaryGateway(string LeaseId, string Host, string? ConnectionHost, int Port, string Username, string Password, string ExitIp)
{
    public void Validate()
    {
        // Username may not contain ':' because Basic credentials split user from password at the
        // first colon.
        if (Host != "global.rotip.trustsource.live" || (ConnectionHost is not null && !IPAddress.TryParse(ConnectionHost, out _)) ||
            !IPAddress.TryParse(ExitIp, out _) || Port is < 1 or > 65535 || string.IsNullOrWhiteSpace(LeaseId) || LeaseId.Length > 128 ||
            string.IsNullOrEmpty(Username) || Username.Length > 512 || Username.Contains(':') || string.IsNullOrEmpty(Password) || Password.Length > 2048)
        {
            throw new InvalidDataException("TEMPORARY_DELIVERY");
        }
    }

    /// <summary>
    /// Replacing the generated record ToString keeps Username and Password out of logs and
    /// exception text.
    /// </summary>
    public override string ToString() => "临时代理";
}

public sealed class TemporaryGatewayTransport(TemporaryGateway gateway, IProxyTransport front) : IProxyTransport
{
    public bool UdpEnabled => false;

    public async Task<Stream> Open(string host, int port, bool udp, CancellationToken ct)
    {
        if (udp || port is < 1 or > 65535) throw new IOException("TEMPORARY_TCP_ONLY");
        string authority;
        // IPv6 literals need brackets in the authority, so ::1 with port 443 becomes [::1]:443.
        if (IPAddress.TryParse(host, out var ip)) authority = ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{ip}]" : ip.ToString();
        else
        {
            // Internationalized names become ASCII first. Anything that is still not a DNS name is
            // refused before any bytes are sent.
            authority = new IdnMapping().GetAscii(host);
            if (Uri.CheckHostName(authority) != UriHostNameType.Dns) throw new InvalidDataException("TEMPORARY_TARGET");
        }
        authority = $"{authority}:{port}";
        var stream = await front.Open(gateway.ConnectionHost ?? gateway.Host, gateway.Port, false, ct);
        try
        {
            var credential = Convert.ToBase64String(Encoding.UTF8.GetBytes(gateway.Username + ":" + gateway.Password));
            var request = $"CONNECT {authority} HTTP/1.1\r\nHost: {authority}\r\nProxy-Authorization: Basic {credential}\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(request), ct);
            await stream.FlushAsync(ct);
            var header = new byte[8192];
            // Reads one byte at a time so no tunneled data after the blank line is consumed. A
            // header over 8192 bytes ends the loop with an error.
            for (var i = 0; i < header.Length; i++)
            {
                await stream.ReadExactlyAsync(header.AsMemory(i, 1), ct);
                if (i < 3 || !header.AsSpan(i - 3, 4).SequenceEqual("\r\n\r\n"u8)) continue;
                // The status line is the text before the first CR, split into at most three parts.
                var status = Encoding.ASCII.GetString(header, 0, Array.IndexOf(header, (byte)13)).Split(' ', 3);
                if (status.Length < 2 || status[0] is not ("HTTP/1.0" or "HTTP/1.1") || status[1] != "200") throw new IOException("TEMPORARY_GATEWAY_REJECTED");
                return stream;
            }
            throw new IOException("TEMPORARY_GATEWAY_RESPONSE");
        }
        catch
        {
            // Disposing on any failure closes the gateway connection before the exception is
            // rethrown.
            await stream.DisposeAsync();
            throw;
        }
    }

    public async Task VerifyExit(CancellationToken ct)
    {
        // The lookup's connection goes through Open, so the service sees the gateway's exit
        // address.
        using var handler = new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, UseCookies = false, ConnectCallback = async (context, token) => await Open(context.DnsEndPoint.Host, context.DnsEndPoint.Port, false, token) };
        // A 128-byte response cap is enough for an address string.
        using var client = new HttpClient(handler) { MaxResponseContentBufferSize = 128 };
        string text;
        try { text = await client.GetStringAsync("https://api.ipify.org/", ct); }
        catch (HttpRequestException) { throw new IOException("TEMPORARY_EXIT_UNREACHABLE"); }
        if (!IPAddress.TryParse(text.Trim(), out var actual) || !actual.Equals(IPAddress.Parse(gateway.ExitIp))) throw new IOException("TEMPORARY_EXIT_CHANGED");
    }

    public ValueTask DisposeAsync() => front.DisposeAsync();
}
