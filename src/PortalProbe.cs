using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Commerce.Desktop;

/// <summary>
/// Connects to a dev portal on this machine without DNS or a proxy.
/// </summary>
internal static class PortalProbe
{
    /// <summary>
    /// ConnectCallback for a loopback origin: a TCP socket straight to the request's IP literal
    /// (127.0.0.1 for "localhost") at its port. The returned stream owns the socket.
    /// </summary>
    public static async ValueTask<Stream> ConnectLoopbackAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        var endPoint = context.DnsEndPoint;
        var address = IPAddress.TryParse(endPoint.Host.Trim('[', ']'), out var ip) ? ip : IPAddress.Loopback;
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            await socket.ConnectAsync(new IPEndPoint(address, endPoint.Port), cancellationToken).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
