/*
 * Builds 24-character D-Line scoreboard packets that show a time for one display address, and
 * writes them to a serial port. DLinePacketEncoder is pure formatting; DLineSerialSender owns one
 * open port, which each Open call replaces and Close or Dispose releases.
 */
namespace FenraTor.Port.Concrete.Protocols.Scoreboard.DLine;

public static class DLinePacketEncoder
{
    public static string Encode(int address, decimal? seconds, int precision)
    {
        if (address is < 1 or > 10)
            throw new ArgumentOutOfRangeException(nameof(address));
        if (precision is < 0 or > 2)
            throw new ArgumentOutOfRangeException(nameof(precision));
        if (seconds.HasValue && seconds.Value < 0)
            throw new ArgumentOutOfRangeException(nameof(seconds), "D-Line time must be nonnegative.");

        var packet = new string(' ', 24).ToCharArray();
        // Address 1 becomes 'A' and address 10 becomes 'J'. With a null time, only this letter and
        // the trailing carriage return are set.
        packet[0] = (char)('A' + address - 1);
        packet[23] = '\r';

        if (!seconds.HasValue)
            return new string(packet);

        // The value is hundredths within a 100-minute wrap, truncated rather than rounded. For
        // example, 754.567 gives total 75456, minutes 12, seconds 34, tenths 5 and hundredths 6,
        // shown as "12:34.56".
        var total = (int)decimal.Truncate(seconds.Value % 6000 * 100);
        var minutes = total / 6000;
        // The test uses the unwrapped value, so with precision 2, 6000 s shows "0:00.00" including
        // its minutes column, while 59.99 shows just "59.99".
        if (seconds.Value >= 60)
        {
            packet[13] = (char)('0' + minutes % 10);
            if (minutes >= 10)
                packet[12] = (char)('0' + minutes / 10);
            packet[14] = ':';
        }
        var remaining = total / 100 % 60;
        packet[15] = (char)('0' + remaining / 10);
        packet[16] = (char)('0' + remaining % 10);
        if (precision > 0)
        {
            packet[17] = '.';
            packet[18] = (char)('0' + total / 10 % 10);
            if (precision == 2) packet[19] = (char)('0' + total % 10);
        }
        return new string(packet);
    }
}

public sealed class DLineSerialSender : IDLineSender, IDisposable
{
    private System.IO.Ports.SerialPort? port;
    private bool disposed;
    public void Open(string portName, int baudRate)
    {
        ThrowIfDisposed();
        // Any previous port is released first. If opening throws, the new port is disposed and the
        // field stays null.
        Close();
        System.IO.Ports.SerialPort? opened = null;
        try
        {
            opened = new System.IO.Ports.SerialPort(
                portName, baudRate, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One)
            {
                Handshake = System.IO.Ports.Handshake.None,
                Encoding = System.Text.Encoding.ASCII,
                WriteTimeout = 250,
                NewLine = "\r"
            };
            opened.Open();
            port = opened;
        }
        catch
        {
            opened?.Dispose();
            throw;
        }
    }
    public void Send(string packet)
    {
        ThrowIfDisposed();
        if (packet == null) throw new ArgumentNullException(nameof(packet));
        if (port is null || !port.IsOpen) throw new InvalidOperationException("The D-Line serial port is closed.");
        port.Write(packet);
    }
    public void Close()
    {
        // Clearing the field before disposing makes repeated Close calls no-ops, and Close still
        // works after Dispose.
        var existing = port;
        port = null;
        if (existing is null) return;
        existing.Dispose();
    }
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Close();
    }

    private void ThrowIfDisposed()
    {
        if (disposed) throw new ObjectDisposedException(nameof(DLineSerialSender));
    }
}
