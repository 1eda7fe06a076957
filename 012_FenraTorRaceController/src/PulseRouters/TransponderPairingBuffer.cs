/*
 * Merges repeated detections of one competitor on one loop into crossings and passes each
 * crossing's earliest-timed value to the release callback at most once. Add groups readings whose
 * measured times lie within MeasuredWindow of each other and schedules a deadline timer for each
 * new crossing. A crossing is released when a reading with a different code joins it or when its
 * deadline passes. Reset and Dispose drop crossings that have not been released.
 */
namespace FenraTor.RaceController.PulseRouters;

using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;

internal sealed class TransponderPairingBuffer<T> : IDisposable
{
  internal static readonly TimeSpan Window = TimeSpan.FromMilliseconds(250);
  private const decimal MeasuredWindow = .250m;
  private readonly IScheduler _scheduler;
  private readonly Action<T> _release;
  private readonly Dictionary<(int competitorId, string loopId), List<Crossing>> _crossings = new();
  private bool _disposed;

  internal TransponderPairingBuffer(IScheduler scheduler, Action<T> release)
  {
    _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
    _release = release ?? throw new ArgumentNullException(nameof(release));
  }

  internal void Add(int competitorId, string loopId, string code, decimal time, T value, DateTimeOffset? receivedAt = null)
  {
    if (_disposed) return;

    var received = receivedAt ?? _scheduler.Now;
    var key = (competitorId, loopId);
    // Past-deadline crossings are flushed before matching, so a late reading opens a new crossing
    // even if the timer has not run yet.
    while (_crossings.TryGetValue(key, out var expired) &&
           expired.Find(crossing => received >= crossing.Deadline) is { } expiredCrossing)
    {
      Expire(key, expiredCrossing);
      // The release callback may dispose this buffer.
      if (_disposed) return;
    }

    if (!_crossings.TryGetValue(key, out var crossings)) _crossings.Add(key, crossings = []);
    // The span of the whole crossing must stay within the window: with minimum 10.100 and maximum
    // 10.200, a time of 10.300 joins (span 0.200) but 10.400 opens a new crossing (span 0.300).
    var crossing = crossings.Find(crossing => Math.Max(crossing.Maximum, time) - Math.Min(crossing.Minimum, time) <= MeasuredWindow);
    if (crossing is null)
    {
      crossing = new Crossing
      {
        Best = value,
        FirstCode = code,
        Minimum = time,
        Maximum = time,
        Deadline = received + Window,
      };
      crossings.Add(crossing);
      crossing.Timer.Disposable = Scheduler.Schedule(_scheduler, crossing.Deadline, () => Expire(key, crossing));
      return;
    }

    // A released crossing stays listed until its deadline and absorbs later reads, so they are not
    // released again.
    if (crossing.Released) return;

    if (time < crossing.Minimum)
    {
      crossing.Minimum = time;
      crossing.Best = value;
    }

    crossing.Maximum = Math.Max(crossing.Maximum, time);
    var sameRead = StringComparer.Ordinal.Equals(code, crossing.FirstCode);
    if (!sameRead) Release(crossing);
  }

  private void Expire((int competitorId, string loopId) key, Crossing crossing)
  {
    // The timer, Add and Reset can each remove a crossing first, so a later call does nothing.
    if (!_crossings.TryGetValue(key, out var crossings) || !crossings.Remove(crossing)) return;

    if (crossings.Count == 0) _crossings.Remove(key);

    crossing.Timer.Dispose();
    Release(crossing);
  }

  private void Release(Crossing crossing)
  {
    if (crossing.Released) return;

    crossing.Released = true;
    _release(crossing.Best);
  }

  internal void Reset()
  {
    foreach (var crossings in _crossings.Values)
    foreach (var crossing in crossings) crossing.Timer.Dispose();

    _crossings.Clear();
  }

  public void Dispose()
  {
    _disposed = true;
    Reset();
  }

  private sealed class Crossing
  {
    internal readonly SingleAssignmentDisposable Timer = new();
    internal T Best;
    internal string FirstCode;
    internal decimal Minimum;
    internal decimal Maximum;
    internal bool Released;
    internal DateTimeOffset Deadline;
  }
}
