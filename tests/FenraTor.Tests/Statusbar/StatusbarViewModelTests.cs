/*
 * Checks that replacing the timing device on the context makes the status bar raise
 * PropertyChanged for ClockId and format the new device's id.
 */
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Port.Abstract;
using FenraTor.Statusbar.ViewModels;

namespace FenraTor.Tests.Statusbar;

public class StatusbarViewModelTests
{
    [Fact]
    public void DeviceChange_RaisesClockId()
    {
        var context = Fake.Of<IFenraTorContext>();
        var model = new StatusbarViewModel(context);
        var raised = new List<string>();
        model.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // The device is swapped after the model is built, so the event comes from the model
        // following the context.
        context.TimingDevice = Fake.Of<ITimingDevice>(("ClockId", 7));

        Assert.Contains(nameof(StatusbarViewModel.ClockId), raised);
        Assert.Equal("Clock ID: 7", model.ClockId);
    }
}
