/*
 * Drives PortalDownloader against FakePortal, with a gate.json that holds the portal's login. The
 * tests check that the feed and the package arrive intact through Velopack's SimpleWebSource, with
 * the gate's Basic login and a Bestellportal/x.y.z user agent. They also check that URLs off the
 * origin are refused, that a caller's Authorization never reaches the portal, and that an error
 * message leaves out the query.
 */
using System.Net.Http;
using System.Text;
using Velopack.Logging;
using Velopack.Sources;

namespace Commerce.Desktop.Tests;

[Collection("data folder")]
public class PortalDownloaderTests : IDisposable
{
    private readonly FakePortal _portal = new();
    /// <summary>
    /// The header value that Basic auth makes for kunde:geheim.
    /// </summary>
    private static readonly string Basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("kunde:geheim"));

    public PortalDownloaderTests()
    {
        DataFolder.UseTemporary();
        DataFolder.WriteGate(_portal.Origin.GetLeftPart(UriPartial.Authority), "kunde", "geheim");
    }

    public void Dispose() => _portal.Dispose();

    // As Updater joins them: the source on the update feed, the downloader on the server with the
    // gate's login.
    [Fact]
    public async Task FeedAndPackageComeFromThePortalWithItsLogin()
    {
        var server = _portal.Origin;
        var source = new SimpleWebSource(_portal.UpdateUrl, new PortalDownloader(server, () => Gate.Current(server)));

        // For channel "win" the source fetches releases.win.json under UpdateUrl, the one feed
        // path FakePortal serves.
        var feed = await source.GetReleaseFeed(new NullVelopackLogger(), null, "win");
        var asset = Assert.Single(feed.Assets);
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".nupkg");
        var progress = new List<int>();
        await source.DownloadReleaseEntry(new NullVelopackLogger(), asset, file, progress.Add, CancellationToken.None);

        Assert.Equal(FakePortal.PackageName, asset.FileName);
        Assert.Equal(_portal.Package, File.ReadAllBytes(file));
        Assert.Equal(100, progress.Last());
        // Exactly two requests, the feed and the package, so nothing was sent twice.
        Assert.Equal(2, _portal.Requests.Count);
        Assert.All(_portal.Requests, r =>
        {
            Assert.Equal(Basic, r.Authorization);
            Assert.Matches(@"^Bestellportal/\d+\.\d+\.\d+$", r.UserAgent);
        });
    }

    [Fact]
    public async Task UrlsOffThePortalsOriginAreRefused()
    {
        var downloader = new PortalDownloader(_portal.Origin, () => null);
        // Same listener under another host name: sent, it would fail with HttpRequestException.
        var otherHost = $"http://127.0.0.1:{_portal.Origin.Port}/desktop/releases.win.json";

        await Assert.ThrowsAsync<InvalidOperationException>(() => downloader.DownloadString(otherHost));
        await Assert.ThrowsAsync<InvalidOperationException>(() => downloader.DownloadBytes("desktop/releases.win.json"));
    }

    [Fact]
    public async Task CallersAuthorizationIsReplacedByTheGateLogin()
    {
        var feed = _portal.UpdateUrl + "releases.win.json";
        // A lower-case header name is replaced all the same.
        var caller = new Dictionary<string, string> { ["authorization"] = "Bearer caller" };

        await new PortalDownloader(_portal.Origin, () => Gate.Current(_portal.Origin)).DownloadString(feed, caller);
        await new PortalDownloader(_portal.Origin, () => null).DownloadString(feed, caller);

        // With a gate login the caller's Bearer becomes Basic; with none, no Authorization is sent
        // at all.
        Assert.Equal([Basic, null], _portal.Requests.Select(r => r.Authorization));
    }

    [Fact]
    public async Task FailureNamesStatusAndPathOnly()
    {
        var downloader = new PortalDownloader(_portal.Origin, () => null);

        var error = await Assert.ThrowsAsync<HttpRequestException>(() =>
            downloader.DownloadFile(_portal.UpdateUrl + "missing.nupkg?token=secret", Path.GetTempFileName(), null));

        // The message holds only the status code and the path; the query with its token is left
        // out.
        Assert.Equal("404 for /desktop/missing.nupkg", error.Message);
    }
}
