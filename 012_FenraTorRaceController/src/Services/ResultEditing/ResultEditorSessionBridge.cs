/*
 * Keeps at most one registered editor session and routes result recalculation and refresh notices
 * to it by competition id. A caller registers callbacks for one competition and gets back a
 * disposable that clears the slot only if no newer registration has replaced it. On a canonical
 * change, every championship with a stage in that competition is recalculated and saved, and then
 * the matching session is asked to refresh. The session reference is read and written under one
 * lock, while callbacks run outside it.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.ResultEditing;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FenraTor.RaceController.Services.ResultEditing
{
    /// <summary>
    /// Bridges the editor's active competition session with RaceController recalculation.
    /// </summary>
    public sealed class ResultEditorSessionBridge : IResultEditorSessionBridge
    {
        private readonly IDbContextFactory _factory;
        /// <summary>
        /// The single active session; a new registration replaces it without notifying the previous
        /// one.
        /// </summary>
        private Session _session;
        private readonly object _sync = new object();

        public ResultEditorSessionBridge(IDbContextFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public EditorSessionState GetState(int competitionId)
        {
            Session session;
            // The reference is copied under the lock so the callback runs without holding it.
            lock (_sync) session = _session;
            // With no session or another competition, reports Unknown.
            return session?.CompetitionId == competitionId ? session.ReadState() : EditorSessionState.Unknown;
        }

        public IDisposable RegisterSession(
            int competitionId,
            Func<EditorSessionState> readState,
            Func<CancellationToken, Task> refreshCanonical,
            Action invalidate = null)
        {
            var session = new Session(competitionId, readState, refreshCanonical, invalidate);
            // Last registration wins: registering competition 7 after competition 5 drops the
            // session for 5.
            lock (_sync) _session = session;
            return new Registration(() =>
            {
                lock (_sync)
                    if (ReferenceEquals(_session, session))
                        _session = null;
            });
        }

        public void InvalidateCalculatedLaps(int competitionId)
        {
            Session session;
            lock (_sync) session = _session;
            // Invalidate is optional, so a session registered without it ignores this call.
            if (session?.CompetitionId == competitionId)
                session.Invalidate?.Invoke();
        }

        public async Task CanonicalChangedAsync(
            int competitionId,
            CancellationToken cancellationToken)
        {
            // Recalculation uses its own context and is saved before the editor is told to
            // refresh.
            using (var dbContext = _factory.GetDbContext())
            {
                // Stages are included so each championship has its stage list loaded before
                // Calculate runs.
                var championships = await dbContext.Set<Championship>()
                    .Include(x => x.Stages)
                    .Where(x => x.Stages.Any(stage => stage.CompetitionId == competitionId))
                    .ToListAsync(cancellationToken);
                foreach (var championship in championships)
                    championship.Calculate(dbContext);

                await dbContext.SaveChangesAsync(cancellationToken);
            }

            Session session;
            // The session is read after saving, so one registered during recalculation still
            // receives the refresh.
            lock (_sync) session = _session;
            if (session?.CompetitionId == competitionId)
                await session.Refresh(cancellationToken);
        }

        private sealed class Session
        {
            public Session(
                int competitionId,
                Func<EditorSessionState> readState,
                Func<CancellationToken, Task> refresh,
                Action invalidate)
            {
                CompetitionId = competitionId;
                // ReadState and Refresh are required, while Invalidate may be null.
                ReadState = readState ?? throw new ArgumentNullException(nameof(readState));
                Refresh = refresh ?? throw new ArgumentNullException(nameof(refresh));
                Invalidate = invalidate;
            }

            public int CompetitionId { get; }
            public Func<EditorSessionState> ReadState { get; }
            public Func<CancellationToken, Task> Refresh { get; }
            public Action Invalidate { get; }
        }

        private sealed class Registration : IDisposable
        {
            private Action _dispose;
            public Registration(Action dispose) { _dispose = dispose; }
            /// <summary>
            /// Exchange makes the disposal action run at most once, even on repeated or concurrent
            /// Dispose calls.
            /// </summary>
            public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
        }
    }
}
