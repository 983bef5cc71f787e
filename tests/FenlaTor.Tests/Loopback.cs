using System.Net;
using System.Net.Sockets;

namespace FenlaTor.Tests;

/// <summary>The tests' servers listen on 127.0.0.1 only, each on a port the system just had free.</summary>
internal static class Loopback
{
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
