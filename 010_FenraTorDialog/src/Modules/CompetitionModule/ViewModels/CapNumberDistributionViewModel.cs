using System;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Infrastructure;

namespace FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

/// <summary>
/// Asks for the first cap number of a mass start; OK hands it back as "startAtCap".
/// </summary>
public class CapNumberDistributionViewModel : ViewModel, IDialogAware
{
    private int _startAtCap = 1;

    public CapNumberDistributionViewModel()
    {
        OkCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.OK,
            new DialogParameters { { "startAtCap", StartAtCap } })), () => StartAtCap > 0).ObservesProperty(() => StartAtCap);
        CancelCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
    }

    public int StartAtCap
    {
        get => _startAtCap;
        set => SetProperty(ref _startAtCap, value);
    }

    public DelegateCommand OkCommand { get; }
    public DelegateCommand CancelCommand { get; }

    public string Title { get; private set; }

    public bool CanCloseDialog() => true;

    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        Title = new System.Resources.ResourceManager(typeof(Resources.I18N.Strings)).GetString("CapNumberDistributionView_Title");
        // Rows start at cap 0 when none was given; the first usable cap is 1.
        StartAtCap = Math.Max(1, parameters.GetValue<int>("startAtCap"));
    }

    public event Action<IDialogResult> RequestClose;
}
