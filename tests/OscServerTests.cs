/*
 * Runs OscServer against real UDP sockets on loopback: one test sends five datagrams and expects
 * only the well-formed message to come out, and the other starts the server on a port another
 * socket holds and expects the Error event.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ScreenLock.Services;

namespace ScreenLock.Tests;

public class OscServerTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    [Fact]
    public void MessageRaisesItsAddressAndOtherDatagramsAreDropped()
    {
        var port = FreePort();
        // MessageReceived fires on the receive thread, so a blocking collection hands addresses to
        // the test thread; errors go into the same collection and would fail the address check.
        var received = new BlockingCollection<string>();
        using var server = new OscServer();
        server.MessageReceived += msg => received.Add(msg.Address);
        server.Error += msg => received.Add("error: " + msg);
        server.Start(port);

        using var sender = new UdpClient();
        // "/abc\0\0\0" ends at 4 and pads to (4/4+1)*4 = 8 bytes, which is more than its 7, so it
        // drops; the last one ends at 16 and pads to exactly its 20 bytes.
        foreach (var datagram in new[] { "hello\0\0\0", "/screenlock/lock", "/abc\0\0\0", "#bundle\0", "/screenlock/lock\0\0\0\0" })
            sender.Send(Encoding.ASCII.GetBytes(datagram), new IPEndPoint(IPAddress.Loopback, port));

        // Only the last datagram is an OSC message; the unpadded, unterminated and bundle ones drop.
        Assert.True(received.TryTake(out var address, Wait));
        Assert.Equal("/screenlock/lock", address);
        // A short second wait shows that no other datagram produced a message.
        Assert.False(received.TryTake(out _, TimeSpan.FromMilliseconds(200)));
    }

    [Fact]
    public void PortHeldByAnotherSocketRaisesError()
    {
        // Port 0 lets the system choose a port, and the holder keeps it bound so the server's bind
        // fails.
        using var holder = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        var port = ((IPEndPoint)holder.Client.LocalEndPoint!).Port;
        string? error = null;
        using var server = new OscServer();
        server.Error += msg => error = msg;

        // Start catches the bind failure and raises Error before it returns, so no wait is needed.
        server.Start(port);

        Assert.NotNull(error);
        Assert.Contains(port.ToString(), error);
    }

    private static int FreePort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }
}
