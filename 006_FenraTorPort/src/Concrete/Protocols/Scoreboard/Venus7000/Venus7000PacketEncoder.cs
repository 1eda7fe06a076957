/*
 * Builds ASCII packets for a Venus 7000 scoreboard and sends them over UDP. The encoder makes a
 * fixed-size main packet and a free-length timing packet. The sender keeps one UdpClient across
 * calls and sends either or both packets to two ports on one address.
 */
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Runtime.ExceptionServices;

namespace FenraTor.Port.Concrete.Protocols.Scoreboard.Venus7000;

public static class Venus7000PacketEncoder
{
    public static byte[] EncodeMain(string text)
    {
        if (text == null || text.Length != 360)
            throw new ArgumentException("Venus main text must contain exactly 360 characters.", nameof(text));

        // 360 characters plus the CR LF and six-space prefix give a 368-byte packet. Non-ASCII
        // characters that Normalize doesn't map become '?'.
        return Encoding.ASCII.GetBytes("\r\n      " + Normalize(text));
    }

    public static byte[] EncodeTiming(string text)
    {
        // Unlike EncodeMain, there is no length check and no letter mapping, and the terminator is
        // LF followed by CR.
        return Encoding.ASCII.GetBytes((text ?? throw new ArgumentNullException(nameof(text))) + "\n\r");
    }

    private static string Normalize(string text)
    {
        const string source = "ÀÁàáäëüéöøåÄÜÉÖÅØíÍÓ";
        const string replacement = "AAaaaeueooaAUEOAOiIO";
        var chars = text.ToCharArray();
        for (var index = 0; index < chars.Length; index++)
        {
            var found = source.IndexOf(chars[index]);
            if (found >= 0) chars[index] = replacement[found];
        }
        return new string(chars);
    }
}

public sealed class Venus7000UdpSender : IVenus7000Sender
{
    private UdpClient? _client;
    private bool _disposed;

    public async Task SendAsync(
        string address,
        int mainPort, int timingPort,
        byte[]? mainPacket, byte[]? timingPacket,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var ip = IPAddress.Parse(address);
        // A client is created on first use and replaced only when the target's address family
        // changes, for example from IPv4 to IPv6.
        if (_client?.Client.AddressFamily != ip.AddressFamily)
        {
            _client?.Dispose();
            _client = new UdpClient(ip.AddressFamily);
        }
        Exception? firstError = null;
        if (mainPacket != null)
        {
            try { await _client.SendAsync(mainPacket, new IPEndPoint(ip, mainPort), cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { firstError = ex; }
        }
        if (timingPacket != null)
        {
            try { await _client.SendAsync(timingPacket, new IPEndPoint(ip, timingPort), cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { firstError ??= ex; }
        }
        // A failed main send doesn't stop the timing send. The first error is rethrown with its
        // original stack trace, while cancellation propagates at once.
        if (firstError != null) ExceptionDispatchInfo.Capture(firstError).Throw();
    }

    public void Dispose()
    {
        _disposed = true;
        _client?.Dispose();
    }
}
