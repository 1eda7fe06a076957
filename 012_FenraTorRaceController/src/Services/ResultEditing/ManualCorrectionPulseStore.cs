/*
 * Sets a manual passing time on a clock lap. The lap's pulse is reused only if it is a manual
 * passing for the same clock, competition, competitor and start number, and no other lap uses it;
 * otherwise a new manual pulse is added and attached. Nothing is saved here, so the caller must
 * persist the context.
 */
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.RaceController.Services.ResultEditing
{
    internal sealed class ManualCorrectionPulseStore
    {
        public async Task SetPassingAsync(IDbContext db, ClockLap lap, ClockResult source, Competition competition, decimal passage, CancellationToken token)
        {
            var pulse = lap.Pulse;
            // The check for other laps keeps a shared pulse from being rewritten, which would move
            // those laps' passings too.
            if (pulse == null || pulse.Type != PulseTypes.ManualPassing || pulse.ClockId != source.ClockId || pulse.CompetitionId != competition.CompetitionId
                || pulse.CompetitorId != source.Result.CompetitorId || pulse.RaceNumber != source.Result.StartNumber || await db.Set<ClockLap>().AnyAsync(x => x.PulseId == pulse.PulseId && x.ClockLapId != lap.ClockLapId, token))
            {
                pulse = new Pulse { ClockId = source.ClockId, CompetitionId = competition.CompetitionId, CompetitorId = source.Result.CompetitorId, RaceNumber = source.Result.StartNumber, Type = PulseTypes.ManualPassing, Loop = lap.Loop };
                db.Set<Pulse>().Add(pulse);
                lap.Pulse = pulse;
            }
            // Raw time and lap passage are set to the same value, so both stay in step.
            pulse.RawTime = passage; pulse.RawData = "Result editor manual passing correction";
            lap.PassageTime = passage;
        }
    }
}
