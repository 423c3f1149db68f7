/*
 * Pins the two address rules: which URLs share the portal's origin, and which hosts count as a
 * local dev portal. It also checks that the shipped tenant feed passes the origin rule.
 */
namespace Commerce.Desktop.Tests;

public class PortalAddressTests
{
    [Fact]
    public void SameOriginNeedsSchemeHostAndPort()
    {
        var origin = new Uri("http://portal.example.com/");

        // Case, the default port 80 written out, the path and the query are all ignored.
        Assert.True(PortalAddress.IsSameOrigin(origin, "http://PORTAL.example.com:80/desktop/releases.win.json?id=1"));
        Assert.False(PortalAddress.IsSameOrigin(origin, "https://portal.example.com/"));
        Assert.False(PortalAddress.IsSameOrigin(origin, "http://portal.example.com:8080/"));
        Assert.False(PortalAddress.IsSameOrigin(origin, "http://other.example.com/"));
        // A relative URL is not absolute, so it fails.
        Assert.False(PortalAddress.IsSameOrigin(origin, "desktop/releases.win.json"));
    }

    [Fact]
    public void OnlyLocalhostAndLoopbackLiteralsAreDevHosts()
    {
        Assert.True(PortalAddress.IsDevLoopbackHost("localhost"));
        Assert.True(PortalAddress.IsDevLoopbackHost(new Uri("http://127.0.0.1/").Host));
        // Uri.Host keeps the brackets of an IPv6 literal, and IsDevLoopbackHost trims them.
        Assert.True(PortalAddress.IsDevLoopbackHost(new Uri("http://[::1]/").Host));
        Assert.False(PortalAddress.IsDevLoopbackHost("portal.example.com"));
        Assert.False(PortalAddress.IsDevLoopbackHost("localhost.example.com"));
    }

    // The start loads the shipped tenant.json; its feed must lie on its portal, or every
    // download is refused.
    [Fact]
    public void ShippedTenantFeedLiesOnItsPortal()
    {
        var profile = TenantProfile.Load();

        Assert.True(PortalAddress.IsSameOrigin(profile.Server, profile.UpdateUrl));
    }
}
