/*
 * Sends bytes to a network printer's raw port (9100 by default) over TCP: connect, write, close.
 * Failures throw; the device services catch them and report a HardwareResult.
 */
using System.Net.Sockets;

namespace GalreVik.Hardware.Printing;

/// <summary>Raw TCP output to an ESC/POS network printer.</summary>
public static class NetworkSender
{
    public static async Task SendAsync(string host, int port, byte[] data, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("No printer host set", nameof(host));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        using var client = new TcpClient();
        await client.ConnectAsync(host, port, timeout.Token);
        // A long raster is taken only as fast as the printer prints, so the write gets longer.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        var stream = client.GetStream();
        await stream.WriteAsync(data, timeout.Token);
        await stream.FlushAsync(timeout.Token);
        client.Client.Shutdown(SocketShutdown.Send);
    }
}
