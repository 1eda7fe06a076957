// The view model X2OpticalView is built with (MYLAPS X2 optical inputs).
using System.ComponentModel;
using Prism.Services.Dialogs;
using FenraTor.Infrastructure;
using FenraTor.Port.Concrete.Protocols.Optical.Mylaps;
using MessageBoxImage = FenraTor.Infrastructure.Controls.MessageBox.MessageBoxImage;

namespace FenraTor.Options.ViewModels.Clocks;

/// <summary>
/// Edits the host, credentials and the channel inputs on copies, so Cancel leaves the device as it was.
/// X2 channels are one-based and each may be configured once.
/// </summary>
public class X2OpticalViewModel : BaseClockViewModel<X2OpticalTransponder>
{
    private string _hostName;
    private string _userName;
    private string _password;

    public X2OpticalViewModel(IDialogService dialogService) : base(dialogService)
    {
    }

    public string HostName { get => _hostName; set => SetProperty(ref _hostName, value); }
    public string UserName { get => _userName; set => SetProperty(ref _userName, value); }
    public string Password { get => _password; set => SetProperty(ref _password, value); }
    public BindingList<X2Input> Inputs { get; } = new() { AllowNew = true };

    protected override bool CanExecuteSave() => true;

    /// <summary>The grid's cells are checked here: every input needs its own channel from 1 up.</summary>
    protected override void Save()
    {
        if (Inputs.Any(x => x.Channel < 1) || Inputs.Select(x => x.Channel).Distinct().Count() != Inputs.Count)
        {
            DialogService.ShowNotification(Rm.GetString("X2ChannelRequired"), Rm.GetString("Failure"), MessageBoxImage.Warning);
            return;
        }
        TimingDevice.HostName = HostName;
        TimingDevice.UserName = UserName;
        TimingDevice.Password = Password;
        TimingDevice.Inputs.Clear();
        TimingDevice.Inputs.AddRange(Inputs);
        base.Save();
    }

    protected override void LoadClockOptions(X2OpticalTransponder timingDevice)
    {
        HostName = timingDevice.HostName;
        UserName = timingDevice.UserName;
        Password = timingDevice.Password;
        foreach (var input in timingDevice.Inputs)
            Inputs.Add(new X2Input { Channel = input.Channel, TriggerType = input.TriggerType, Offset = input.Offset });
    }
}
