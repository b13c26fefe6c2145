using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Helpers;

/// <summary>
/// Decides whether a URL and the address it resolves to are safe to download from.
///
/// Why: without a guard, a source URL could point at
/// http://169.254.169.254/latest/meta-data/ (cloud instance credentials) or an internal
/// admin host. The guard is therefore applied twice — here on the textual URL and on the
/// DNS-resolved address in the HttpClient handler — because a hostname can resolve to
/// loopback while passing the textual check (DNS rebinding).
/// </summary>
public static class UrlSafety
{
    /// <summary>
    /// Accepts only absolute HTTPS URLs without user information whose host is not local or
    /// a non-public address literal. When an allow list is given, the host must also be, or
    /// be a subdomain of, one of the allowed suffixes.
    /// </summary>
    public static string CheckUrl(string url, IReadOnlyCollection<string> allowedHostSuffixes, out System.Uri uri)
    {
        uri = null;

        if (string.IsNullOrWhiteSpace(url) || !System.Uri.TryCreate(url.Trim(), System.UriKind.Absolute, out var parsed))
            return "The source url is not a valid absolute URL.";

        if (!string.Equals(parsed.Scheme, System.Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return "The source url must use https.";

        if (!string.IsNullOrEmpty(parsed.UserInfo))
            return "The source url must not contain user information.";

        var host = parsed.IdnHost;

        if (string.IsNullOrEmpty(host) || host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return "The source url points at a local address.";

        if (System.Net.IPAddress.TryParse(host.Trim('[', ']'), out var address) && !IsPublicAddress(address))
            return "The source url points at a non-public address.";

        if (allowedHostSuffixes != null && allowedHostSuffixes.Count > 0 &&
            !allowedHostSuffixes.Any(suffix =>
                !string.IsNullOrWhiteSpace(suffix) &&
                (host.Equals(suffix.TrimStart('.'), StringComparison.OrdinalIgnoreCase) ||
                 host.EndsWith("." + suffix.TrimStart('.'), StringComparison.OrdinalIgnoreCase))))
        {
            return "The source url host is not on the import allow list.";
        }

        uri = parsed;
        return null;
    }

    /// <summary>
    /// True when an address is a plain public unicast address.
    ///
    /// The embedded IPv4 forms (mapped, 6to4, NAT64 well-known prefix, IPv4-compatible)
    /// are unwrapped first and re-judged as IPv4, because otherwise a link-local IPv4 such
    /// as 169.254.169.254 hides inside an otherwise-public IPv6 wrapper and slips through.
    /// Teredo addresses and other addresses under the NAT64 prefix are rejected; all other
    /// IPv6 addresses are judged on their IPv6 form alone.
    /// </summary>
    public static bool IsPublicAddress(System.Net.IPAddress address)
    {
        if (address == null)
            return false;

        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        if (System.Net.IPAddress.IsLoopback(address) || address.Equals(System.Net.IPAddress.Any) ||
            address.Equals(System.Net.IPAddress.IPv6Any) || address.Equals(System.Net.IPAddress.None) ||
            address.Equals(System.Net.IPAddress.IPv6None))
        {
            return false;
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var v4 = address.GetAddressBytes();

            if (v4[0] == 10 || v4[0] == 0 || v4[0] == 127)
                return false;

            if (v4[0] == 100 && v4[1] >= 64 && v4[1] <= 127)        // CGNAT 100.64.0.0/10
                return false;

            if (v4[0] == 169 && v4[1] == 254)                        // link-local, incl. 169.254.169.254
                return false;

            if (v4[0] == 172 && v4[1] >= 16 && v4[1] <= 31)
                return false;

            if (v4[0] == 192 && v4[1] == 168)
                return false;

            if (v4[0] == 192 && v4[1] == 0 && v4[2] == 0)            // IETF protocol assignments 192.0.0.0/24
                return false;

            if (v4[0] == 198 && (v4[1] == 18 || v4[1] == 19))        // benchmarking 198.18.0.0/15
                return false;

            // Multicast (224.0.0.0/4) and reserved (240.0.0.0/4), broadcast included, are not public.
            return v4[0] < 224;
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var bytes = address.GetAddressBytes();

            if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast)
                return false;

            // ULA fc00::/7 — IsIPv6SiteLocal predates RFC 4193 and does not cover it.
            if ((bytes[0] & 0xFE) == 0xFC)
                return false;

            // Every wrapped form is unwrapped and re-judged, so an embedded 169.254.169.254 fails.
            return TryGetEmbeddedIpv4(bytes, out var embedded) && (embedded == null || IsPublicAddress(embedded));
        }

        return false;
    }

    /// <summary>
    /// Unwraps the well-known embedded-IPv4 forms so the caller re-judges the real IPv4.
    /// The return value separates "judge the embedded v4" (true, embedded non-null) from
    /// "judge the IPv6 form itself" (true, embedded null) from "reject" (false).
    /// </summary>
    private static bool TryGetEmbeddedIpv4(byte[] bytes, out System.Net.IPAddress embedded)
    {
        embedded = null;

        if (bytes[0] == 0x00 && bytes[1] == 0x64 && bytes[2] == 0xFF && bytes[3] == 0x9B)
        {
            // RFC 6052 NAT64 well-known prefix 64:ff9b::/96 wraps an IPv4 in its last four
            // bytes, so 64:ff9b::169.254.169.254 must be judged as 169.254.169.254 rather
            // than trusted as a public IPv6. Any other address under the prefix, such as
            // NAT64 local use, is rejected.
            if (!AllZero(bytes, 4, 12))
                return false;

            embedded = new System.Net.IPAddress(bytes[12..16]);
            return true;
        }

        if (bytes[0] == 0x20 && bytes[1] == 0x02)
        {
            embedded = new System.Net.IPAddress(bytes[2..6]); // 6to4
            return true;
        }

        if (bytes[0] == 0x20 && bytes[1] == 0x01 && bytes[2] == 0x00 && bytes[3] == 0x00)
            return false; // Teredo

        if (AllZero(bytes, 0, 12))
        {
            embedded = new System.Net.IPAddress(bytes[12..16]); // IPv4-compatible, deprecated RFC 4291
            return true;
        }

        return true;
    }

    internal static bool AllZero(byte[] data, int from, int to)
    {
        for (var i = from; i < to; i++)
        {
            if (data[i] != 0)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Resolves the host and confirms every returned address is public.
    ///
    /// Why: a textual check alone is defeated by DNS, so the answers are validated as well.
    /// Every address must pass, not just the first, because falling back across a mixed
    /// public/private answer reopens the hole. Resolution failure returns false instead of
    /// throwing from a validation helper.
    /// </summary>
    public static async Task<bool> ResolvesToPublicAddressesAsync(string host, CancellationToken cancellationToken)
    {
        if (System.Net.IPAddress.TryParse(host.Trim('[', ']'), out var literal))
            return IsPublicAddress(literal);

        try
        {
            var addresses = await System.Net.Dns.GetHostAddressesAsync(host, cancellationToken);
            return addresses.Length > 0 && addresses.All(IsPublicAddress);
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// Connects only to publicly routable addresses and rejects everything else.
    ///
    /// Why: HttpClient opens every connection, redirect targets included, through this
    /// callback, so this single gate also covers hosts that the textual allow list check
    /// never sees.
    ///
    /// The addresses that were validated are the addresses that are connected to. Trusting
    /// a second lookup inside Socket.ConnectAsync would reopen a window in which the
    /// rebinding answer can differ from the answer that was checked.
    /// </summary>
    public static async ValueTask<System.IO.Stream> ConnectToPublicAddressAsync(
        SocketsHttpConnectionContext context,
        CancellationToken cancellationToken)
    {
        var endPoint = context.DnsEndPoint;
        System.Net.IPAddress[] addresses;

        try
        {
            addresses = System.Net.IPAddress.TryParse(endPoint.Host.Trim('[', ']'), out var literal)
                ? new[] { literal }
                : await System.Net.Dns.GetHostAddressesAsync(endPoint.Host, cancellationToken);
        }
        catch (SocketException ex)
        {
            throw new HttpRequestException("The source host could not be resolved.", ex);
        }

        if (addresses.Length == 0 || !addresses.All(IsPublicAddress))
            throw new HttpRequestException("The source host does not resolve to a public address.");

        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };

        try
        {
            await socket.ConnectAsync(addresses, endPoint.Port, cancellationToken);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
