/*
 * Tests how the D-line, Venus and timing-display settings records round-trip through JSON and
 * which values make them invalid. FromJson does not reject bad input: it falls back to defaults
 * field by field. For the D-line, it also turns the output off.
 */
using FenraTor.Scoreboard.Models;
using Newtonsoft.Json.Linq;

namespace FenraTor.Tests.Scoreboard;

public class SettingsTests
{
    [Fact]
    public void DLineSettings_RoundTripAndValidity()
    {
        // The four lane addresses here are 2, 5, 7 and 10, all distinct, with a baud rate and COM
        // port that the check accepts.
        var settings = new DLineSettings(true, "COM3", 9600, 2, 5, true, 7, 10, true);
        Assert.True(settings.IsValid);
        Assert.Equal(settings, DLineSettings.FromJson(JObject.FromObject(settings)));
        Assert.Equal([2, 5, 7, 10], settings.Addresses);

        // Each copy breaks one rule: 7 repeats another lane, 115200 is not an accepted baud rate,
        // and LPT1 is not an accepted port.
        Assert.False((settings with { BlueAddress = 7 }).IsValid);
        Assert.False((settings with { BaudRate = 115200 }).IsValid);
        Assert.False((settings with { PortName = "LPT1" }).IsValid);
        // A duplicate on a lane outside the pair does not count while the quartet is off.
        Assert.True((settings with { QuartetEnabled = false, BlueAddress = 2 }).IsValid);
        // An empty port passes on the defaults, and a JSON array instead of an object reads as
        // Default.
        Assert.True((DLineSettings.Default with { PortName = "" }).IsValid);
        Assert.Equal(DLineSettings.Default, DLineSettings.FromJson(new JArray()));
    }

    [Fact]
    public void DLineSettings_BadInputKeepsValuesButSwitchesOff()
    {
        // A string BaudRate is not read and falls back to 19200, while the usable WhiteAddress is
        // kept.
        var malformed = DLineSettings.FromJson(JObject.Parse("{Enabled:true,PortName:'COM1',BaudRate:'9600',WhiteAddress:4}"));
        Assert.False(malformed.Enabled);
        Assert.Equal(19200, malformed.BaudRate);
        Assert.Equal(4, malformed.WhiteAddress);

        var duplicate = DLineSettings.FromJson(JObject.Parse("{Enabled:true,PortName:'COM1',WhiteAddress:3,RedAddress:3}"));
        Assert.False(duplicate.Enabled);
        Assert.Equal(3, duplicate.RedAddress);
    }

    [Fact]
    public void VenusSettings_RoundTripAndValidity()
    {
        var settings = new VenusSettings(true, "127.0.0.1", 7000, 7001);
        Assert.True(settings.IsValid);
        Assert.Equal(settings, VenusSettings.FromJson(JObject.FromObject(settings)));
        Assert.False((settings with { IpAddress = "scoreboard.local" }).IsValid);
        Assert.False((settings with { TimingPort = 65536 }).IsValid);
        Assert.False((settings with { MainPort = 0 }).IsValid);

        // A string Enabled reads as false, and a string MainPort and a missing TimingPort take the
        // defaults, while IpAddress is kept.
        var read = VenusSettings.FromJson(JObject.Parse("{Enabled:'yes',IpAddress:'127.0.0.1',MainPort:'7000'}"));
        Assert.Equal(new VenusSettings(false, "127.0.0.1", VenusSettings.Default.MainPort, VenusSettings.Default.TimingPort), read);
        Assert.Equal(VenusSettings.Default, VenusSettings.FromJson(null));
    }

    [Fact]
    public void TimingDisplaySettings_RoundTripAndFallbacks()
    {
        var settings = new TimingDisplaySettings(TimingExtraInformation.Comparison, TimingReferenceKind.TrackRecord);
        Assert.Equal(settings, TimingDisplaySettings.FromJson(settings.ToJson()));

        // Neither '99' nor 'worldRecord' is taken, so both fields end at their defaults; the
        // member name 'None' is read.
        var read = TimingDisplaySettings.FromJson(JObject.Parse("{ExtraInformation:'99',ReferenceKind:'worldRecord'}"));
        Assert.Equal(TimingDisplaySettings.Default, read);
        Assert.Equal(TimingExtraInformation.None,
            TimingDisplaySettings.FromJson(JObject.Parse("{ExtraInformation:'None',ReferenceKind:3}")).ExtraInformation);
    }
}
