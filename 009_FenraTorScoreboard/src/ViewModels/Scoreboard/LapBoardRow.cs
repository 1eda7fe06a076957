/*
 * A lap-board row for binding that turns running-time messages into a lap number, race state and
 * laps-to-go values. For mass-start distances, messages drive a small state machine. A new Start
 * resets the row. The first running message begins a startup delay before the state becomes
 * Running. Each higher lap is shown only after a lap-advance delay, and only once startup is done.
 * Other distances copy lap and status straight from each message. One cancellation source,
 * replaced on each reset, ties pending delays to the current race, so Ready, Finish and Dispose
 * drop them.
 */
#pragma warning disable CA1416

using Prism.Mvvm;

using Sentry;

using FenraTor.DAL.Entities;
using FenraTor.Port.Concrete.Protocols.Scg;

namespace FenraTor.Scoreboard.ViewModels.Scoreboard;

public class LapBoardRow : BindableBase, IDisposable
{
	private const int LapAdvanceDelayMilliseconds = 15000;

	private const int StartupDelayMilliseconds = 20000;

	private int _startNumber;
	private int _cnr;
	private Armbands _armband;
	private decimal _lapNumber;
	private ScgRunningTimeStatus _raceState;
	private bool _disposed = false;
	private CancellationTokenSource _updateCancellation = new();
	private readonly Func<int, CancellationToken, Task> _delay;
	private readonly int _configuredLaps;
	private readonly int[] _bellLaps;
	private int _firstLap = 1;
	private int _latestLap = 1;
	private ScgRunningTimeStatus? _latestStatus;
	private Task _startup = Task.CompletedTask;

	public LapBoardRow(RunningTimeMessage message, Distance distance)
		: this(message, distance, null, null, Task.Delay)
	{
	}

	/// <summary>
	/// Lets total laps, bell laps and the delay function be supplied; null totals fall back to the
	/// distance's laps, and null bell laps to the distinct laps of its sprint points.
	/// </summary>
	internal LapBoardRow(
		RunningTimeMessage message,
		Distance distance,
		int? totalLaps,
		int[] eliminationLaps,
		Func<int, CancellationToken, Task> delay)
	{
		Distance = distance;
		_configuredLaps = totalLaps ?? distance.Laps;
		_delay = delay;
		_bellLaps = eliminationLaps ?? distance.SprintPoints().Select(p => p.Lap).Distinct().ToArray();
	}

	private bool IsMassStart => Distance.DistanceType == DistanceType.MassStart;

	/// <summary>
	/// LapNumber holds the current lap minus one, so LapNumber 3 gives an upcoming lap of 5.
	/// </summary>
	private int UpcomingLap => (int)LapNumber + 2;

	public bool ShowBell
	{
		get
		{
			// With 16 laps and LapNumber 14 while Running, UpcomingLap is 16 and Laps2Go is 1, so
			// the bell shows.
			return !_disposed
				&& IsMassStart
				&& RaceState == ScgRunningTimeStatus.Running
				&& Laps2Go > 0
				&& (_bellLaps.Contains(UpcomingLap) || UpcomingLap == TotalLaps);
		}
	}

	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		// A second call returns early; ShowBell is raised so bindings see it turn false.
		_disposed = true;
		_updateCancellation.Cancel();
		_updateCancellation.Dispose();
		RaisePropertyChanged(nameof(ShowBell));
	}

	public Task UpdateLapBoardRow(RunningTimeMessage message, Distance distance)
	{
		if (_disposed)
		{
			return Task.CompletedTask;
		}

		// Integer division, so armband 7 gives start number 3.
		StartNumber = message.Armband / 2;
		Cnr = message.Cnr;
		Armband = (Armbands)message.Armband;

		// A null distance also takes this direct path.
		if (distance?.DistanceType != DistanceType.MassStart)
		{
			LapNumber = message.CurrentLap;
			RaceState = message.Status;
			return Task.CompletedTask;
		}

		ScgRunningTimeStatus? previousStatus = _latestStatus;
		_latestStatus = message.Status;
		// A CurrentLap of 0 becomes 1, and 20 on a 16-lap race becomes 16.
		int firstLap = (int)Math.Clamp(message.CurrentLap, 1M, _configuredLaps);

		switch (message.Status)
		{
			case ScgRunningTimeStatus.Start:
				// A repeated Start message with the same lap does nothing, so the board is not
				// reset again.
				if (previousStatus != message.Status || firstLap != _firstLap)
				{
					Ready(firstLap);
				}

				return Task.CompletedTask;
			case ScgRunningTimeStatus.Finish:
				// Only the first Finish cancels pending work; repeated Finish messages just keep
				// the state.
				if (previousStatus != message.Status)
				{
					CancelUpdates();
				}

				RaceState = ScgRunningTimeStatus.Finish;
				return Task.CompletedTask;
		}

		// A running message after Finish resets the row first, so a restarted race gets its
		// start delay again.
		if (previousStatus == ScgRunningTimeStatus.Finish)
		{
			Ready(firstLap);
		}

		return UpdateRunningLap(firstLap);
	}

	private void Ready(int firstLap)
	{
		CancelUpdates();
		_firstLap = firstLap;
		_latestLap = firstLap;
		RaceState = ScgRunningTimeStatus.Start;
		LapNumber = firstLap - 1M;
	}

	private Task UpdateRunningLap(int lap)
	{
		CancellationToken token = _updateCancellation.Token;
		// Starts the delayed start only once, while still at Start and no start delay is pending.
		// Repeated running messages reuse the same _startup task.
		bool shouldStart = RaceState == ScgRunningTimeStatus.Start && _startup.IsCompleted;
		if (shouldStart)
		{
			_startup = CompleteStartupAsync(token);
		}

		// Laps not above the latest seen are ignored, but a newly begun startup is still returned.
		if (lap <= _latestLap)
		{
			return shouldStart ? _startup : Task.CompletedTask;
		}

		_latestLap = lap;
		// The advance awaits startup, so no lap is shown before the state is Running.
		Task advancement = AdvanceLapAsync(lap, _startup, token);
		return shouldStart ? Task.WhenAll(_startup, advancement) : advancement;
	}

	private async Task CompleteStartupAsync(CancellationToken token)
	{
		try
		{
			await _delay(StartupDelayMilliseconds, token);
			if (!token.IsCancellationRequested)
			{
				RaceState = ScgRunningTimeStatus.Running;
			}
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested)
		{
		}
	}

	private async Task AdvanceLapAsync(int lap, Task startup, CancellationToken token)
	{
		try
		{
			await _delay(LapAdvanceDelayMilliseconds, token);
			await startup;
			// A newer lap supersedes this one: lap 5 then lap 6 within the delay leaves only lap 6
			// setting LapNumber to 5.
			if (!token.IsCancellationRequested && _latestLap == lap)
			{
				LapNumber = lap - 1M;
			}
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested)
		{
		}
	}

	private void CancelUpdates()
	{
		_updateCancellation.Cancel();
		_updateCancellation.Dispose();
		_updateCancellation = new CancellationTokenSource();
		// Clearing _startup lets the next running message begin a fresh startup delay.
		_startup = Task.CompletedTask;
	}

	public ScgRunningTimeStatus RaceState
	{
		get => _raceState;
		set
		{
			SetProperty(ref _raceState, value, NotifyLapCountChanged);
		}
	}

	public Distance Distance { get; private set; }

	public int TotalLaps
	{
		get
		{
			if (IsMassStart)
			{
				return _configuredLaps;
			}

			bool raceHasStarted = RaceState != ScgRunningTimeStatus.Start;
			var checkedLapDistance = Distance.LapDistance(0);

			// For other distances: with 10 laps and a first lap distance of 200, this gives 9;
			// with 400 it gives 10 before the start and 9 after.
			bool includesFinishLine = checkedLapDistance == 0 || checkedLapDistance == 400;
			return _configuredLaps - (!includesFinishLine || raceHasStarted ? 1 : 0);
		}
	}

	public int Laps2Go
	{
		get
		{
			if (!IsMassStart)
			{
				return (int)Math.Floor(TotalLaps - LapNumber);
			}

			if (RaceState == ScgRunningTimeStatus.Finish)
			{
				return 0;
			}

			// With 16 laps and LapNumber 3, Running gives 12 and Start gives 13.
			decimal currentLap = LapNumber + (RaceState == ScgRunningTimeStatus.Running ? 1 : 0);
			return (int)Math.Clamp(_configuredLaps - currentLap, 0, _configuredLaps);
		}
	}


	public string Laps2GoDisplay
	{
		get
		{
			if (!IsMassStart || RaceState != ScgRunningTimeStatus.Finish)
			{
				if (Laps2Go >= 0)
				{
					return Convert.ToString(Laps2Go);
				}
			}

			// Shown for a finished mass start, or when Laps2Go is negative on other distances.
			return "FIN";
		}
	}

	private void NotifyLapCountChanged()
	{
		RaisePropertyChanged(nameof(TotalLaps));
		RaisePropertyChanged(nameof(Laps2Go));
		RaisePropertyChanged(nameof(Laps2GoDisplay));
		RaisePropertyChanged(nameof(ShowBell));
	}

	public decimal LapNumber
	{
		get => _lapNumber;
		set
		{
			SetProperty(ref _lapNumber, value, () =>
			{
				RaisePropertyChanged(nameof(Laps2Go));
				RaisePropertyChanged(nameof(Laps2GoDisplay));
				RaisePropertyChanged(nameof(ShowBell));
			});
		}
	}

	public int StartNumber
	{
		get => _startNumber;
		set=> SetProperty(ref _startNumber, value);
	}

	public int Cnr
	{
		get => _cnr;
		set => SetProperty(ref _cnr, value);
	}

	public Armbands Armband
	{
		get => _armband;
		set => SetProperty(ref _armband, value);
	}
}
