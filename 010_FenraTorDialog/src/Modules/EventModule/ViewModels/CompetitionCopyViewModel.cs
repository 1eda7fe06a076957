/*
 * Drives a Prism dialog that copies a competition under a new name, either as a start list only or
 * with results, and for mass starts optionally only up to a chosen lap. OnDialogOpened reads the
 * competition id, mass-start flag, lap count and source name from the dialog parameters and seeds
 * the editable fields. The setters keep CopyResults, StartListOnly and LimitLaps consistent and
 * re-evaluate CopyCommand. CopyAsync runs the service call on a worker thread while IsBusy blocks
 * copying, cancelling and closing, then either shows an error or closes with the new competition
 * id.
 */
using System;
using System.Resources;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Dialog.Modules.EventModule.Support;
using FenraTor.Dialog.Resources.I18N;
using FenraTor.Infrastructure;

namespace FenraTor.Dialog.Modules.EventModule.ViewModels;

public sealed class CompetitionCopyViewModel : ViewModel, IDialogAware
{
    private static readonly ResourceManager Text = new(typeof(Strings));
    private readonly ICompetitionCopyService _service;
    private int _competitionId;
    private string _name;
    private bool _copyResults;
    private bool _limitLaps;
    private int? _lastLap;
    private bool _isBusy;
    private string _error;

    public CompetitionCopyViewModel(ICompetitionCopyService service)
    {
        _service = service;
        // CopyAsync re-checks CanCopy itself, so calling it while the command is disabled does
        // nothing.
        CopyCommand = new DelegateCommand(async () => await CopyAsync(), CanCopy);
        CancelCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)), () => !IsBusy);
    }

    public string Title => Text.GetString("CompetitionCopyTitle");

    public string Name
    {
        get => _name;
        set
        {
            SetProperty(ref _name, value);
            CopyCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CopyResults
    {
        get => _copyResults;
        set
        {
            if (!SetProperty(ref _copyResults, value))
            {
                return;
            }
            // Switching results off also clears LimitLaps, because a lap limit only applies when
            // results are copied.
            if (!value)
            {
                LimitLaps = false;
            }
            RaisePropertyChanged(nameof(StartListOnly));
            RaisePropertyChanged(nameof(CanLimitLaps));
            CopyCommand.RaiseCanExecuteChanged();
        }
    }

    public bool StartListOnly
    {
        get => !CopyResults;
        // Setting false does nothing, so when bound as a radio pair the unchecked side never
        // undoes the checked one.
        set
        {
            if (value)
            {
                CopyResults = false;
            }
        }
    }

    public bool IsMassStart { get; private set; }

    public int TotalLaps { get; private set; }

    public bool CanLimitLaps => CopyResults && IsMassStart;

    public bool LimitLaps
    {
        get => _limitLaps;
        set
        {
            // The stored value is forced to false whenever CanLimitLaps is false; for example,
            // setting true on a non-mass-start competition leaves it false.
            SetProperty(ref _limitLaps, value && CanLimitLaps);
            CopyCommand.RaiseCanExecuteChanged();
        }
    }

    public int? LastLap
    {
        get => _lastLap;
        set
        {
            SetProperty(ref _lastLap, value);
            CopyCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            SetProperty(ref _isBusy, value);
            RaisePropertyChanged(nameof(CanEdit));
            CopyCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CanEdit => !IsBusy;

    public string Error
    {
        get => _error;
        private set => SetProperty(ref _error, value);
    }

    public DelegateCommand CopyCommand { get; }

    public DelegateCommand CancelCommand { get; }

    public event Action<IDialogResult> RequestClose;

    public bool CanCloseDialog() => !IsBusy;

    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        _competitionId = parameters.GetValue<int>("competitionId");
        IsMassStart = parameters.GetValue<bool>("isMassStart");
        TotalLaps = parameters.GetValue<int>("totalLaps");
        // The source name is inserted into a localized template to suggest a new name.
        Name = string.Format(Text.GetString("CompetitionCopyNameFormat"), parameters.GetValue<string>("name"));
        // Defaulting to the full lap count lets the limit be switched on without editing the lap,
        // as long as TotalLaps is at least 1.
        LastLap = TotalLaps;
        RaisePropertyChanged(nameof(IsMassStart));
        RaisePropertyChanged(nameof(TotalLaps));
        RaisePropertyChanged(nameof(CanLimitLaps));
    }

    private bool CanCopy()
    {
        if (IsBusy || string.IsNullOrWhiteSpace(Name))
        {
            return false;
        }
        // With LimitLaps on, LastLap must be non-null and within 1..TotalLaps; with 10 laps, 0 or
        // 11 disables copying and 10 enables it.
        return !LimitLaps || (CanLimitLaps && LastLap is >= 1 and var lastLap && lastLap <= TotalLaps);
    }

    internal async Task CopyAsync()
    {
        if (!CanCopy())
        {
            return;
        }
        // Values are snapshotted on the UI thread before the background call; a null lastLap means
        // no lap limit.
        var name = Name.Trim();
        var includeResults = CopyResults;
        var lastLap = LimitLaps ? LastLap : null;
        Error = null;
        IsBusy = true;
        int id;
        try
        {
            // Task.Run keeps the service call off the UI thread.
            id = await Task.Run(() => _service.Copy(_competitionId, name, includeResults, lastLap));
        }
        catch (Exception ex)
        {
            // On failure the exception is logged, a localized message is shown and the dialog
            // stays open for another try; finally still clears IsBusy.
            FenraTorEventSource.Log.Warning(ex.ToString());
            Error = Text.GetString("CompetitionCopyFailed");
            return;
        }
        finally
        {
            IsBusy = false;
        }
        // Only reached on success; the caller receives the new id under "competitionId".
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters { { "competitionId", id } }));
    }
}
