/*
 * Tracks the end of one race session and runs work under a single lock, so no action or commit
 * starts once End has been requested. End raises a flag, marks the session ended once, then
 * cancels Token. TryExecute and ExecuteCommit check the flag inside the lock and run their
 * delegate there, so End waits for a running delegate to finish before it cancels.
 */
using System;
using System.Threading;

namespace FenraTor.RaceController.Models
{
    /// <summary>End-aware execution boundary for one race session.</summary>
    public sealed class RaceSessionLifetime
    {
        private readonly object _gate = new();
        private readonly CancellationTokenSource _cancellation = new();
        private int _endRequested;
        private bool _ended;

        public CancellationToken Token => _cancellation.Token;
        internal bool IsEndRequested => Volatile.Read(ref _endRequested) != 0;
        public bool IsEnded { get { lock (_gate) return _ended; } }

        public void End()
        {
            // The flag is raised before taking the lock, so a delegate already waiting for the
            // gate sees it and refuses to run.
            Interlocked.Exchange(ref _endRequested, 1);
            // Only the first call gets past here; repeated End calls return without cancelling
            // again.
            lock (_gate) { if (_ended) return; _ended = true; }
            // Cancel runs outside the lock, so token callbacks do not execute while the gate is
            // held.
            _cancellation.Cancel();
        }

        public bool TryExecute(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            lock (_gate) { if (IsEndRequested) return false; action(); return true; }
        }

        public void ExecuteCommit(CancellationToken cancellationToken, Action commit)
        {
            if (commit == null) throw new ArgumentNullException(nameof(commit));
            lock (_gate)
            {
                // The session's end is checked before the caller's token and is reported with the
                // session Token.
                if (IsEndRequested) throw new OperationCanceledException("The race session ended before commit.", Token);
                cancellationToken.ThrowIfCancellationRequested();
                commit();
            }
        }
    }
}
