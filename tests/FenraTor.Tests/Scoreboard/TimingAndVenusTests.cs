using FenraTor.DAL.Entities;
using FenraTor.Port.Concrete.Protocols.Scoreboard.Venus7000;
using FenraTor.Scoreboard.Models;
using FenraTor.Scoreboard.Services.Timing;
using FenraTor.Scoreboard.Services.Venus;

namespace FenraTor.Tests.Scoreboard;

public class TimingAndVenusTests
{
    [Fact]
    public void TimingReferenceSelection_NextLapTargetAndLabel()
    {
        Assert.Equal(3m, TimingReferenceSelection.NextLap([3m, 1m, 2m, 2m], 2m));
        Assert.Equal(3m, TimingReferenceSelection.NextLap([1m, 3m], 5m));
        Assert.Null(TimingReferenceSelection.NextLap([], 0m));

        var d1500 = new Distance(Distance.ID_1500);
        Assert.Equal(1m, TimingReferenceSelection.Target(d1500, 0m));
        Assert.Equal(4m, TimingReferenceSelection.Target(d1500, 4m));
        Assert.Null(TimingReferenceSelection.Target(null, 0m));
        Assert.Equal(2m, TimingReferenceSelection.CompletedLap(d1500, 2.75m));
        Assert.Equal(0m, TimingReferenceSelection.CompletedLap(d1500, -1m));

        Assert.Equal("300m", TimingReferenceSelection.Label(d1500, 1m));
        Assert.Equal("1500m", TimingReferenceSelection.Label(d1500, 4m));
        Assert.Equal("LAP 3", TimingReferenceSelection.Label(new Distance(Distance.MS_16LAPS), 3m));
        Assert.Equal("", TimingReferenceSelection.Label(d1500, null));
    }

    [Fact]
    public void VenusClearFrame_EncodesForBothChannels()
    {
        // Render (not testable here: it needs WPF's collection views) and the output's final clear both send this frame.
        Assert.Equal(368, Venus7000PacketEncoder.EncodeMain(VenusFrame.Clear.MainText).Length);
        // The blank timing channel is as long as the timing text the renderer writes for a race.
        Assert.Equal(new string(' ', 49) + "\n\r", System.Text.Encoding.ASCII.GetString(Venus7000PacketEncoder.EncodeTiming(VenusFrame.Clear.TimingText)));
    }

    [Fact]
    public void StatusTexts_ExistForEveryStateAndReferenceKind()
    {
        // The outputs and the reference snapshot build their resource keys from the enum member names.
        var strings = FenraTor.Scoreboard.Resources.I18N.Strings.ResourceManager;
        Assert.All(Enum.GetNames<VenusOutputState>(), state => Assert.NotNull(strings.GetString("VenusStatus" + state)));
        Assert.All(Enum.GetNames<FenraTor.Scoreboard.Services.DLine.DLineOutputState>(), state => Assert.NotNull(strings.GetString("DLineStatus" + state)));
        Assert.All(Enum.GetValues<TimingReferenceKind>(), kind =>
            Assert.NotNull(new TimingReferenceSnapshot(kind, "A", null, null, null, null, null, null, null).KindDisplayValue));
    }
}
