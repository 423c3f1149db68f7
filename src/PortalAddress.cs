using System;
using System.Net;

namespace Commerce.Desktop;

/// <summary>
/// Address rules for the portal: which requests lie on its origin, and which hosts are a dev
/// portal on this machine.
/// </summary>
internal static class PortalAddress
{
    /// <summary>True for "localhost" and for loopback IP literals such as 127.0.0.1 and [::1].</summary>
    public static bool IsDevLoopbackHost(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || (IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip));

    /// <summary>
    /// True only when url is an absolute URL with the origin's scheme, host (case-insensitive) and
    /// port; a default port counts as given, so http://h/ and http://h:80/ are one origin.
    /// </summary>
    public static bool IsSameOrigin(Uri origin, string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var target)
        && Uri.Compare(origin, target, UriComponents.SchemeAndServer, UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) == 0;
}
