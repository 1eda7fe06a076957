/*
 * Tests the two scoreboard encoders: DLine packets made of a letter, a right-aligned time and a
 * carriage return, and Venus 7000 frames of ASCII bytes.
 */
using System.Text;
using FenraTor.Port.Concrete.Protocols.Scoreboard.DLine;
using FenraTor.Port.Concrete.Protocols.Scoreboard.Venus7000;

namespace FenraTor.Tests.Port;

public class EncoderTests
{
    [Theory]
    [InlineData(1, 754.567, 2, "A           12:34.56   \r")]
    [InlineData(3, 9.99, 1, "C              09.9    \r")]
    [InlineData(10, 65, 0, "J            1:05      \r")]
    [InlineData(2, 6012.5, 2, "B            0:12.50   \r")]
    public void DLine_PlacesLetterAndTruncatedTime(int address, double seconds, int precision, string expected)
    {
        var packet = DLinePacketEncoder.Encode(address, (decimal)seconds, precision);

        Assert.Equal(24, packet.Length);
        Assert.Equal(expected, packet);
    }

    [Fact]
    public void DLine_NoTimeClearsTheBoard()
    {
        // Letter E for address 5, then 22 spaces and the carriage return, keep the 24-character
        // length.
        Assert.Equal("E" + new string(' ', 22) + "\r", DLinePacketEncoder.Encode(5, null, 2));
    }

    [Theory]
    [InlineData(0, 1, 2)]
    [InlineData(11, 1, 2)]
    [InlineData(1, -1, 2)]
    [InlineData(1, 1, 3)]
    public void DLine_RejectsOutOfRange(int address, double seconds, int precision)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => DLinePacketEncoder.Encode(address, (decimal)seconds, precision));
    }

    [Fact]
    public void Venus_MainFrameIsHeaderPlus360FoldedCharacters()
    {
        var text = "Àà Øresund Åsa Müller é".PadRight(360);

        var packet = Venus7000PacketEncoder.EncodeMain(text);

        // An 8-byte header (CR, LF and six spaces) plus the 360 text characters gives 368 bytes.
        Assert.Equal(368, packet.Length);
        var ascii = Encoding.ASCII.GetString(packet);
        Assert.StartsWith("\r\n      Aa Oresund Asa Muller e ", ascii);
        // No '?' means every accented letter was folded to a plain one before ASCII encoding
        // rather than replaced.
        Assert.DoesNotContain('?', ascii);
    }

    [Theory]
    [InlineData(359)]
    [InlineData(361)]
    public void Venus_MainFrameNeedsExactly360Characters(int length)
    {
        Assert.Throws<ArgumentException>(() => Venus7000PacketEncoder.EncodeMain(new string('x', length)));
    }

    [Fact]
    public void Venus_TimingFrameEndsWithLfCr()
    {
        // The terminator is LF then CR, in that order.
        Assert.Equal("12.34\n\r"u8.ToArray(), Venus7000PacketEncoder.EncodeTiming("12.34"));
        Assert.Throws<ArgumentNullException>(() => Venus7000PacketEncoder.EncodeTiming(null));
    }
}
