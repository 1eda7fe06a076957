/*
 * Loads one page of a clock's pulse history within a competition, newest first, leaving out
 * heartbeats and paging by a keyset cursor instead of offsets. LoadAsync opens a context, runs
 * CreateQuery over untracked pulses and hands the materialised rows to
 * PulseHistoryPage.FromCandidates. CreateQuery takes its pulse source as a parameter, so the same
 * filtering, ordering and projection apply to any IQueryable of pulses.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.ViewModels;

namespace FenraTor.RaceController.Services
{
    public sealed class PulseHistoryLoader : IPulseHistoryLoader
    {
        private readonly IFenraTorContext _appContext;
        public PulseHistoryLoader(IFenraTorContext appContext)
        {
            _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
        }
        public async Task<PulseHistoryPage> LoadAsync(int competitionId, int clockId, PulseHistoryCursor cursor, CancellationToken cancellationToken)
        {
            // ToListAsync runs the query inside the using block, so every row is read before the
            // context is disposed.
            using (var context = _appContext.GetDbContext())
            {
                // Rows are only projected into view models, so change tracking is not needed.
                var pulses = context.Set<Pulse>().AsNoTracking();
                return PulseHistoryPage.FromCandidates(await CreateQuery(pulses, competitionId, clockId, cursor).ToListAsync(cancellationToken).ConfigureAwait(false));
            }
        }

        internal static IQueryable<PulseRowViewModel> CreateQuery(IQueryable<Pulse> pulses, int competitionId, int clockId, PulseHistoryCursor cursor)
        {
            var filtered = pulses.Where(x => x.CompetitionId == competitionId && x.ClockId == clockId && x.Type != PulseTypes.Heartbeat);
            // A null cursor means the first page, which starts from the newest pulse.
            if (cursor != null)
            {
                var pulseId = cursor.PulseId;
                // The cursor's boundary pulse is looked up by PulseId under the same competition,
                // clock and non-heartbeat filter. If it is absent, the join matches nothing and
                // the page is empty. Kept rows sort strictly before the boundary in (Created,
                // PulseId) order, so equal Created values are split by id. For example, a boundary
                // at (10:00, id 50) keeps (10:00, 49) and (09:59, 80) but drops (10:00, 51).
                filtered = filtered.SelectMany(
                    x => pulses.Where(y => y.CompetitionId == competitionId && y.ClockId == clockId && y.Type != PulseTypes.Heartbeat && y.PulseId == pulseId),
                    (pulse, boundary) => new { pulse, boundary })
                    .Where(x => x.pulse.Created < x.boundary.Created ||
                        (x.pulse.Created == x.boundary.Created && x.pulse.PulseId < x.boundary.PulseId))
                    .Select(x => x.pulse);
            }
            // Fetches one row beyond PageSize so FromCandidates can tell whether another page exists.
            var page = filtered.OrderByDescending(x => x.Created).ThenByDescending(x => x.PulseId).Take(PulseHistoryPage.PageSize + 1);
            // A pulse with no CompetitorId is shown with competitor 0.
            return page.Select(x => new PulseRowViewModel
            {
                PulseId = x.PulseId,
                CompetitionId = x.CompetitionId,
                ClockId = x.ClockId,
                CompetitorId = x.CompetitorId ?? 0,
                RaceNumber = x.RaceNumber,
                Type = x.Type,
                RawTime = x.RawTime,
                RawData = x.RawData,
                Created = x.Created
            });
        }
    }
}
