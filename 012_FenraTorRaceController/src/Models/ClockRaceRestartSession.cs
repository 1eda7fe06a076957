/*
 * Tracks a race clock's status together with a generation counter, all read and written under one
 * lock. Every Stop, Prepare or Start bumps the generation, so callers capture a value first and
 * later check it with IsCurrent or Accepts to reject anything captured before a status change.
 */
using FenraTor.DAL.Entities;

namespace FenraTor.RaceController.Models;

public sealed class ClockRaceRestartSession
{
    private readonly object _sync = new();
    /// <summary>
    /// Incremented even when the status is set to its current value.
    /// </summary>
    private long _generation;
    private ClockRaceStatus _status;

    public ClockRaceRestartSession(ClockRaceStatus status)
    {
        _status = status;
    }

    public ClockRaceStatus Status
    {
        get { lock (_sync) return _status; }
    }

    /// <summary>
    /// Unlike Capture, returns the generation whatever the status, for pairing with IsCurrent.
    /// </summary>
    public long CaptureEdit()
    {
        lock (_sync) return _generation;
    }

    public bool IsCurrent(long generation)
    {
        lock (_sync) return generation == _generation;
    }

    /// <summary>
    /// Returns -1 while stopped, and while prepared for any pulse other than Start, so only a start
    /// pulse can open a race; Accepts always turns -1 away.
    /// </summary>
    public long Capture(PulseTypes type)
    {
        lock (_sync)
            return _status == ClockRaceStatus.Stopped || (_status == ClockRaceStatus.AwaitingStart && type != PulseTypes.Start)
                ? -1
                : _generation;
    }

    public bool Accepts(long generation)
    {
        // For example, Prepare sets generation 1, Capture(Start) returns 1, then Start makes it 2,
        // so Accepts(1) is false.
        lock (_sync)
            return generation >= 0 && generation == _generation && _status != ClockRaceStatus.Stopped;
    }

    public void Stop() => Set(ClockRaceStatus.Stopped);
    public void Prepare() => Set(ClockRaceStatus.AwaitingStart);
    public void Start() => Set(ClockRaceStatus.Running);

    private void Set(ClockRaceStatus status)
    {
        lock (_sync)
        {
            _status = status;
            _generation++;
        }
    }
}
