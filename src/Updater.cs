/*
 * Keeps an installed copy of the app up to date through a Velopack UpdateManager, with a
 * DispatcherTimer running the checks. Before each check the Updater stores the current portal
 * login in _gate, and PortalDownloader reads that field through a closure on every request, so the
 * feed and packages are fetched with whatever login was current at check time. Each download
 * builds a fresh HttpClient, refuses URLs outside the portal's origin and replaces any
 * Authorization header. A downloaded update is kept in Pending and announced through Ready, and
 * ApplyAndRestart later installs exactly that release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Commerce.Desktop;

/// <summary>
/// In-place updates from the portal's desktop feed: a first check shortly after launch
/// and then every four hours while the app is open.
/// </summary>
internal sealed class Updater
{
    private readonly TenantProfile _profile;
    private readonly UpdateManager? _manager;
    private readonly DispatcherTimer _timer = new();
    private bool _running;
    /// <summary>
    /// Marked volatile because it is written in CheckAsync and read by the downloader's closure,
    /// whose awaits use ConfigureAwait(false) and so may resume on another thread.
    /// </summary>
    private volatile NetworkCredential? _gate;
    private static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(20), Interval = TimeSpan.FromHours(4);

    /// <summary>Fires when an update has been downloaded and waits for a restart.</summary>
    public event Action<string>? Ready;
    public VelopackAsset? Pending { get; private set; }

    public Updater(TenantProfile profile)
    {
        _profile = profile;
        try
        {
            // The downloader reads the portal login that each check sets.
            var source = new SimpleWebSource(profile.UpdateUrl, new PortalDownloader(profile.Server, () => _gate));
            var manager = new UpdateManager(source);
            // When the app is not an installed copy, the manager is dropped, so IsActive is false
            // and Start, CheckAsync and ApplyAndRestart all return without doing anything.
            _manager = manager.IsInstalled ? manager : null;
            // Picks up a release downloaded in an earlier session but not yet applied, so Start
            // can announce it again.
            Pending = _manager?.UpdatePendingRestart;
        }
        catch (Exception ex) { ErrorLog.Write($"Updates unavailable: {ex.Message}"); }
        // The first tick comes after FirstCheck (20 seconds); that tick switches the interval to
        // four hours for all later ticks. CheckAsync catches its own exceptions, so this async
        // handler does not throw.
        _timer.Tick += async (_, _) => { _timer.Interval = Interval; await CheckAsync(); };
    }

    public bool IsActive => _manager != null;
    public string? CurrentVersion => _manager?.CurrentVersion?.ToString();

    public void Start()
    {
        // A second call to Start while the timer runs returns here.
        if (_manager is null || _timer.IsEnabled) return;
        _timer.Interval = FirstCheck;
        _timer.Start();
        if (Pending != null) Ready?.Invoke(Pending.Version!.ToString());
    }

    public async Task CheckAsync()
    {
        // Stops a timer tick and a manual call from overlapping; the flag is cleared in finally
        // even when the check fails.
        if (_manager is null || _running) return;
        _running = true;
        try
        {
            // A null result leaves requests without an Authorization header.
            _gate = Gate.Current(_profile.Server);
            var update = await _manager.CheckForUpdatesAsync();
            if (update is null) return;
            var version = update.TargetFullRelease.Version!.ToString();
            // Skips a release that is already downloaded: if Pending is 1.2.0 and the feed offers
            // 1.2.0, nothing is downloaded again and Ready does not fire a second time.
            if (Pending?.Version!.ToString() == version) return;
            await _manager.DownloadUpdatesAsync(update);
            Pending = update.TargetFullRelease;
            Ready?.Invoke(version);
        }
        catch (Exception ex) { ErrorLog.Write($"Update check ({_profile.UpdateUrl}): {ex.GetType().Name} - {ex.Message}"); }
        finally { _running = false; }
    }

    public void ApplyAndRestart()
    {
        if (_manager is null || Pending is null) return;
        try { _manager.ApplyUpdatesAndRestart(Pending); }
        catch (Exception ex) { ErrorLog.Write(ex); }
    }
}

/// <summary>
/// Downloads the update feed and packages with its own HttpClient: no redirects or
/// cookies, a direct connect to a dev loopback origin, and the portal's Basic login
/// set per request.
/// </summary>
internal sealed class PortalDownloader : IFileDownloader
{
    private Uri _origin;
    private Func<NetworkCredential?> _gate;

    public PortalDownloader(Uri origin, Func<NetworkCredential?> gate)
    {
        _origin = origin;
        _gate = gate;
    }

    // A dev loopback origin is dialled directly, without any proxy.
    private HttpClient CreateClient(double timeoutMinutes)
    {
        // Whether to bypass the proxy is decided from the origin's host alone, not from each
        // request URL.
        var loopback = PortalAddress.IsDevLoopbackHost(_origin.Host);
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(20),
            UseProxy = !loopback,
            DefaultProxyCredentials = CredentialCache.DefaultCredentials,
        };
        if (loopback) handler.ConnectCallback = PortalProbe.ConnectLoopbackAsync;
        // Timeouts outside 0–240 minutes fall back to 30.
        var minutes = timeoutMinutes is > 0 and < 240 ? timeoutMinutes : 30;
        return new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromMinutes(minutes),
        };
    }

    // Only the portal's own address is requested; a caller-supplied Authorization
    // header is dropped and the portal login set instead.
    private HttpRequestMessage Request(string url, IDictionary<string, string>? headers)
    {
        // A relative or malformed URL fails TryCreate and is refused the same way as one on
        // another origin.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var target) || !PortalAddress.IsSameOrigin(_origin, target.AbsoluteUri))
            throw new InvalidOperationException("Update request outside the portal's address refused");
        var request = new HttpRequestMessage(HttpMethod.Get, target);
        // Null headers are treated as an empty set.
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            if (!name.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
                request.Headers.TryAddWithoutValidation(name, value);
        request.Headers.UserAgent.ParseAdd("Bestellportal/" + AppInfo.VersionText);
        // Each request re-reads the login, so a login set by a later check applies to later
        // downloads.
        if (_gate() is { } login)
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(login.UserName + ":" + login.Password)));
        return request;
    }

    /// <summary>Throws on a non-success answer. The message carries only the status and
    /// the path, so the full URL does not reach the error log.</summary>
    private static void Check(HttpResponseMessage response, string url)
    {
        if (response.IsSuccessStatusCode) return;
        // For a 404 on /feed/releases.json?id=1, the message is "404 for /feed/releases.json",
        // because AbsolutePath leaves out the host and the query.
        throw new HttpRequestException(
            $"{(int)response.StatusCode} for {new Uri(url).AbsolutePath}", null, response.StatusCode);
    }

    /// <summary>
    /// Streams the body to disk as soon as the headers arrive, so a large package is never held in
    /// memory as a whole.
    /// </summary>
    public async Task DownloadFile(string url, string targetFile, Action<int>? progress, IDictionary<string, string>? headers = null, double timeout = 30, CancellationToken cancelToken = default)
    {
        using var http = CreateClient(timeout);
        using var request = Request(url, headers);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancelToken).ConfigureAwait(false);
        Check(response, url);
        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(cancelToken).ConfigureAwait(false);
        await using var target = new FileStream(targetFile, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
        var buffer = new byte[81920];
        long done = 0;
        int read, last = -1;
        while ((read = await source.ReadAsync(buffer, cancelToken).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancelToken).ConfigureAwait(false);
            done += read;
            if (total is > 0)
            {
                // With a Content-Length of 200000 and 81920 bytes done, pct is 40; progress is
                // reported only when the whole percent changes.
                var pct = (int)Math.Min(100, done * 100 / total.Value);
                if (pct != last) { last = pct; progress?.Invoke(pct); }
            }
        }
        // Sent even when Content-Length was missing or zero, in which case it is the only progress
        // report.
        progress?.Invoke(100);
    }

    /// <summary>
    /// Reads the whole body into memory, and no cancellation token is passed.
    /// </summary>
    public async Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers = null, double timeout = 30)
    {
        using var http = CreateClient(timeout);
        using var request = Request(url, headers);
        using var response = await http.SendAsync(request).ConfigureAwait(false);
        Check(response, url);
        return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Same flow as DownloadBytes, but the body is decoded as text by ReadAsStringAsync.
    /// </summary>
    public async Task<string> DownloadString(string url, IDictionary<string, string>? headers = null, double timeout = 30)
    {
        using var http = CreateClient(timeout);
        using var request = Request(url, headers);
        using var response = await http.SendAsync(request).ConfigureAwait(false);
        Check(response, url);
        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }
}
