// The countdown scene,
// counting down each second to the scheduled start of the selected competition.
using System.Windows.Threading;
using FenraTor.Infrastructure;
using FenraTor.Scoreboard.Interfaces;

namespace FenraTor.Scoreboard.ViewModels.Scoreboard;

public class CountdownViewModel : ViewModel, IDisposable
{
    private readonly DispatcherTimer _timer;
    private TimeSpan _remaining;

    public CountdownViewModel(IScoreboardAppContext appContext)
    {
        CompetitionTitle = appContext.SelectedCompetition?.Name?.ToUpper();
        StartTime = appContext.SelectedCompetition?.ScheduleTime;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTick;
        OnTick(null, EventArgs.Empty);
        if (Remaining > TimeSpan.Zero) _timer.Start();
    }

    public string CompetitionTitle { get; }

    public DateTime? StartTime { get; }

    public TimeSpan Remaining
    {
        get => _remaining;
        private set { if (SetProperty(ref _remaining, value)) RaisePropertyChanged(nameof(RemainingDisplayValue)); }
    }

    /// <summary>Whole seconds still to go, as m:ss (h:mm:ss from an hour up); 0:00 once the start time has passed.</summary>
    public string RemainingDisplayValue => Remaining.TotalHours >= 1 ? Remaining.ToString(@"h\:mm\:ss") : Remaining.ToString(@"m\:ss");

    private void OnTick(object sender, EventArgs e)
    {
        var left = StartTime.HasValue ? StartTime.Value - DateTime.Now : TimeSpan.Zero;
        // Rounded up, so the board shows 0:01 until the last second has run out.
        Remaining = left > TimeSpan.Zero ? TimeSpan.FromSeconds(Math.Ceiling(left.TotalSeconds)) : TimeSpan.Zero;
        if (Remaining == TimeSpan.Zero) _timer.Stop();
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Tick -= OnTick;
    }
}
