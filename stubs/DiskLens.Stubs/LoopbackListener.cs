// What every stand-in here shares: an HttpListener on 127.0.0.1, on a port the system reports free.
using System.Net;
using System.Net.Sockets;

namespace DiskLens.Stubs;

internal static class LoopbackListener
{
    /// <summary>Starts the listener and returns its base address, ending in a slash.</summary>
    public static Uri Start(HttpListener listener)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var address = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(address.AbsoluteUri);
        listener.Start();
        return address;
    }
}
