// The shared part of the transponder clocks whose views hold a loops grid and
// a "Calculate track" button (X2Server, Ubidium).
using System.ComponentModel;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Options.ViewModels.Support;
using FenraTor.Options.Views;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols.Transponder;

namespace FenraTor.Options.ViewModels.Clocks;

/// <summary>
/// Edits the device's transponder loops; the track dialog fills the same list in place.
/// </summary>
public abstract class LoopsClockViewModel<T> : BaseClockViewModel<T> where T : ITimingDevice
{
    protected LoopsClockViewModel(IDialogService dialogService) : base(dialogService)
    {
        CalculateTrackCommand = new DelegateCommand(() => DialogService.ShowDialog(nameof(TrackDimensionsView),
            new DialogParameters { { "title", Rm.GetString("TrackDimensionsWindow_Title") }, { "loops", Loops } }, null));
    }

    public BindingList<EditableTransponderLoop> Loops { get; } = new() { AllowNew = true };

    public DelegateCommand CalculateTrackCommand { get; }

    protected abstract List<TransponderLoop> DeviceLoops(T device);

    protected override bool CanExecuteSave() => Loops.All(x => x.IsValid);

    /// <summary>The grid's rows replace the device's loops, in grid order.</summary>
    protected void SaveLoops()
    {
        var loops = DeviceLoops(TimingDevice);
        loops.Clear();
        loops.AddRange(Loops.Select(x => x.Loop));
    }

    protected void LoadLoops(T device)
    {
        Loops.Clear();
        foreach (var loop in DeviceLoops(device))
            Loops.Add(new EditableTransponderLoop(loop));
    }
}
