/*
 * Runs an HTTP listener on a free localhost port that answers like the portal's update feed. The
 * constructor picks the port, starts the listener and launches a background loop. The loop serves
 * each request from the fixed feed and package bytes, records its Authorization and User-Agent in
 * Requests, and stops once Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Commerce.Desktop.Tests;

/// <summary>
/// Plays the portal on localhost: serves a releases feed and one package under /desktop/, answers
/// 404 to anything else, and records the headers of each request.
/// </summary>
internal sealed class FakePortal : IDisposable
{
    public const string PackageName = "Commerce.Desktop-1.1.0-full.nupkg";
    private readonly HttpListener _listener = new();

    public FakePortal()
    {
        // Port 0 lets the OS pick a free port; the probe is stopped again so HttpListener can bind
        // that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Origin = new Uri($"http://localhost:{port}/");
        _listener.Prefixes.Add(Origin.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri Origin { get; }
    public string UpdateUrl => new Uri(Origin, "desktop/").ToString();
    /// <summary>
    /// 300,000 bytes of i*7 cut to a byte make a repeating pattern rather than zeros, so a shifted
    /// or truncated download fails the byte comparison.
    /// </summary>
    public byte[] Package { get; } = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
    public List<(string? Authorization, string? UserAgent)> Requests { get; } = new();

    /// <summary>
    /// With $$, single braces are literal JSON and only {{ }} interpolates; Size equals
    /// Package.Length.
    /// </summary>
    private string Feed => $$"""
        {"Assets":[{"PackageId":"Commerce.Desktop","Version":"1.1.0","Type":"Full","FileName":"{{PackageName}}","Size":{{Package.Length}}}]}
        """;

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var request = context.Request;
            lock (Requests) Requests.Add((request.Headers["Authorization"], request.UserAgent));
            var body = request.Url!.AbsolutePath switch
            {
                "/desktop/releases.win.json" => Encoding.UTF8.GetBytes(Feed),
                "/desktop/" + PackageName => Package,
                _ => null,
            };
            context.Response.StatusCode = body is null ? 404 : 200;
            if (body is not null)
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
