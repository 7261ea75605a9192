using System.Net;
using System.Net.Sockets;
using System.Text;
using ScreenLock.Models;

namespace ScreenLock.Services;

/// <summary>
/// Listens for OSC messages over UDP on all interfaces and reports each message's address.
/// </summary>
public class OscServer : IDisposable
{
    private UdpClient? _udp;
    private int _port;

    /// <summary>
    /// Raised on the receiving thread.
    /// </summary>
    public event Action<OscMessage>? MessageReceived;
    public event Action<string>? Error;

    public void Start(int port)
    {
        // App calls Start after every save; a listener already on that port keeps going.
        if (_udp != null && _port == port) return;
        Stop();
        UdpClient udp;
        try
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
        }
        catch (SocketException ex)
        {
            Error?.Invoke($"Could not listen for OSC on UDP port {port}: {ex.Message}");
            return;
        }
        _udp = udp;
        _port = port;
        new Thread(() => Receive(udp)) { IsBackground = true, Name = "OSC receive" }.Start();
    }

    public void Stop()
    {
        _udp?.Close();
        _udp = null;
    }

    public void Dispose() => Stop();

    private void Receive(UdpClient udp)
    {
        var remote = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            byte[] data;
            try
            {
                data = udp.Receive(ref remote);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return; // Stop closed the socket
            }
            if (ReadAddress(data) is { } address)
                MessageReceived?.Invoke(new OscMessage(address));
        }
    }

    /// <summary>
    /// The OSC address that starts the packet: ASCII from '/' to a NUL, padded with NULs to a
    /// multiple of four bytes. Null for anything else, bundles included.
    /// </summary>
    private static string? ReadAddress(byte[] data)
    {
        if (data.Length == 0 || data[0] != '/') return null;
        var end = Array.IndexOf(data, (byte)0);
        if (end < 0) return null;
        var padded = (end / 4 + 1) * 4;
        if (padded > data.Length || data.AsSpan(end, padded - end).ContainsAnyExcept((byte)0)) return null;
        var address = data.AsSpan(0, end);
        return Ascii.IsValid(address) ? Encoding.ASCII.GetString(address) : null;
    }
}
