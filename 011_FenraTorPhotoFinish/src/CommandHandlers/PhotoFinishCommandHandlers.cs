// The handlers of 011's six commands. Each works in a context
// of its own and saves once; the async ones return the id of what they stored (ClearClockLaps: laps removed).
using System.Data.Entity;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Extensions;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.PhotoFinish.Commands;

namespace FenraTor.PhotoFinish.CommandHandlers;

internal static class PhotoFinishStore
{
    /// <summary>The result must belong to the competition (and to the competitor, when one is given).</summary>
    public static async Task<Result> FindResultAsync(IDbContext db, int? resultId, int competitionId, int? competitorId)
        => await db.Set<Result>().FirstOrDefaultAsync(r => (resultId == null || r.ResultId == resultId)
                                                          && r.CompetitionId == competitionId
                                                          && (competitorId == null || r.CompetitorId == competitorId))
           ?? throw new InvalidOperationException($"No result {resultId} of competitor {competitorId} in competition {competitionId}.");

    public static async Task<ClockResult> GetOrCreateClockResultAsync(IDbContext db, int clockId, int resultId)
    {
        var clockResult = await db.Set<ClockResult>().Include(x => x.Photo).Include(x => x.ClockLaps)
            .FirstOrDefaultAsync(x => x.ClockId == clockId && x.ResultId == resultId);
        if (clockResult != null) return clockResult;
        return db.Set<ClockResult>().Add(new ClockResult { ClockId = clockId, ResultId = resultId });
    }

    public static void SetPhoto(ClockResult clockResult, byte[]? photo)
    {
        // No photo leaves a stored one in place.
        if (photo != null) (clockResult.Photo ??= new FinishPhoto()).Photo = photo;
    }

    /// <summary>Pulse.Loop holds at most 3 characters; a longer name (LoopLocation.Uknown: no loop) is stored as none.</summary>
    public static string? Loop(string? loop) => loop is { Length: > 3 } ? null : loop;

    /// <summary>
    /// Stores the passage as lap <paramref name="number"/> of the clock result (replacing a lap of that number
    /// unless it has the same passage time); its time runs from the previous lap's passage, or from 0.
    /// </summary>
    public static void SaveLap(IDbContext db, ClockResult clockResult, Pulse pulse, int number, decimal passageTime, int precision)
    {
        var lap = clockResult.ClockLaps.FirstOrDefault(x => x.Number == number);
        if (lap != null && lap.PassageTime == passageTime) return;
        var previous = clockResult.ClockLaps.Where(x => x.IsLap && x.Number < number)
            .Select(x => x.PassageTime).DefaultIfEmpty(0m).Max();
        if (lap == null)
        {
            lap = db.Set<ClockLap>().Add(new ClockLap { Number = number, ClockResult = clockResult });
            clockResult.ClockLaps.Add(lap);
        }
        lap.Pulse = pulse;
        lap.Loop = pulse.Loop;
        lap.PassageTime = passageTime;
        lap.Time = passageTime.TruncateDecimal(precision) - previous.TruncateDecimal(precision);
        lap.IsLap = true;
    }
}

public class SavePulseCommandHandler(IDbContextFactory dbContextFactory) : IAppAsyncCommandHandler<SavePulseCommand>
{
    public async Task<int> HandleAsync(SavePulseCommand command)
    {
        using var db = dbContextFactory.GetDbContext();
        var pulse = db.Set<Pulse>().Add(new Pulse
        {
            RaceNumber = command.RaceNumber, CompetitionId = command.CompetitionId, CompetitorId = command.CompetitorId,
            ClockId = command.ClockId, Type = command.Type, RawTime = command.RawTime, RawData = command.RawData,
            Loop = PhotoFinishStore.Loop(command.Loop)
        });
        await db.SaveChangesAsync();
        return pulse.PulseId;
    }
}

/// <summary>A lap typed in by hand: stored with a manual-passing pulse of its own.</summary>
public class SaveClockLapCommandHandler(IDbContextFactory dbContextFactory) : IAppAsyncCommandHandler<SaveClockLapCommand>
{
    public async Task<int> HandleAsync(SaveClockLapCommand command)
    {
        using var db = dbContextFactory.GetDbContext();
        var result = await PhotoFinishStore.FindResultAsync(db, null, command.CompetitionId, command.CompetitorId);
        var clockResult = await PhotoFinishStore.GetOrCreateClockResultAsync(db, command.ClockId, result.ResultId);
        var pulse = new Pulse
        {
            RaceNumber = command.RaceNumber, CompetitionId = command.CompetitionId, CompetitorId = command.CompetitorId,
            ClockId = command.ClockId, Type = PulseTypes.ManualPassing, RawTime = command.PassageTime,
            Loop = PhotoFinishStore.Loop(command.Loop)
        };
        PhotoFinishStore.SaveLap(db, clockResult, pulse, command.LastLap, command.PassageTime, command.LapTimePrecision);
        await db.SaveChangesAsync();
        return clockResult.ClockLaps.First(x => x.Number == command.LastLap).ClockLapId;
    }
}

public class ClearClockLapsCommandHandler(IDbContextFactory dbContextFactory) : IAppAsyncCommandHandler<ClearClockLapsCommand>
{
    public async Task<int> HandleAsync(ClearClockLapsCommand command)
    {
        using var db = dbContextFactory.GetDbContext();
        var laps = await db.Set<ClockLap>().Where(x => x.ClockResult.ClockId == command.ClockId
                                                       && x.ClockResult.Result.CompetitionId == command.CompetitionId
                                                       && x.ClockResult.Result.CompetitorId == command.CompetitorId).ToListAsync();
        db.Set<ClockLap>().RemoveRange(laps);
        await db.SaveChangesAsync();
        return laps.Count;
    }
}

public class SaveClockResultCommandHandler(IDbContextFactory dbContextFactory) : IAppAsyncCommandHandler<SaveClockResultCommand>
{
    public async Task<int> HandleAsync(SaveClockResultCommand command)
    {
        using var db = dbContextFactory.GetDbContext();
        await PhotoFinishStore.FindResultAsync(db, command.ResultId, command.CompetitionId, null);
        var clockResult = await PhotoFinishStore.GetOrCreateClockResultAsync(db, command.ClockId, command.ResultId);
        clockResult.Status = command.Status;
        clockResult.Time = command.Time;
        PhotoFinishStore.SetPhoto(clockResult, command.Photo);
        await db.SaveChangesAsync();
        return clockResult.ClockResultId;
    }
}

/// <summary>A status (and time) set by hand, e.g. DNF or DQ; laps and photo stay as they are.</summary>
internal class SaveTerminalEvidenceCommandHandler(IDbContextFactory dbContextFactory) : IAppAsyncCommandHandler<SaveTerminalEvidenceCommand>
{
    public async Task<int> HandleAsync(SaveTerminalEvidenceCommand command)
    {
        using var db = dbContextFactory.GetDbContext();
        await PhotoFinishStore.FindResultAsync(db, command.ResultId, command.CompetitionId, command.CompetitorId);
        var clockResult = await PhotoFinishStore.GetOrCreateClockResultAsync(db, command.ClockId, command.ResultId);
        clockResult.Status = command.Status;
        clockResult.Time = command.Time;
        await db.SaveChangesAsync();
        return clockResult.ClockResultId;
    }
}

/// <summary>
/// The finish of a competitor: its passing (the source pulse, found again when already stored, else a manual
/// one) becomes the final lap, and time, status and photo the clock result. A command built for an earlier
/// activation (another competition, or the same one opened again) is dropped and 0 returned.
/// </summary>
internal class SaveFinalEvidenceCommandHandler(IDbContextFactory dbContextFactory) : IAppAsyncCommandHandler<SaveFinalEvidenceCommand>
{
    public async Task<int> HandleAsync(SaveFinalEvidenceCommand command)
    {
        if (!command.Activation.IsCurrent(command.Generation, command.CompetitionId)) return 0;
        using var db = dbContextFactory.GetDbContext();
        await PhotoFinishStore.FindResultAsync(db, command.ResultId, command.CompetitionId, command.CompetitorId);
        var clockResult = await PhotoFinishStore.GetOrCreateClockResultAsync(db, command.ClockId, command.ResultId);
        var time = command.Time?.TruncateDecimal(command.LapTimePrecision);
        if (time.HasValue)
            PhotoFinishStore.SaveLap(db, clockResult, await FindOrCreatePulseAsync(db, command), command.FinalLap,
                time.Value, command.LapTimePrecision);
        clockResult.Status = command.Status;
        clockResult.Time = time;
        PhotoFinishStore.SetPhoto(clockResult, command.Photo);
        await db.SaveChangesAsync();
        return clockResult.ClockResultId;
    }

    private static async Task<Pulse> FindOrCreatePulseAsync(IDbContext db, SaveFinalEvidenceCommand command)
    {
        var source = command.SourcePulse;
        var pulse = source == null
            ? null
            : await db.Set<Pulse>().FirstOrDefaultAsync(p => p.ClockId == source.ClockId && p.CompetitionId == source.CompetitionId
                                                             && p.RawTime == source.RawTime && p.RawData == source.RawData);
        pulse ??= db.Set<Pulse>().Add(new Pulse
        {
            RaceNumber = command.RaceNumber, CompetitionId = command.CompetitionId, ClockId = command.ClockId,
            Type = source?.Type ?? PulseTypes.ManualPassing, RawTime = source?.RawTime ?? command.Time!.Value,
            RawData = source?.RawData, Loop = PhotoFinishStore.Loop(source?.Loop)
        });
        pulse.CompetitorId = command.CompetitorId;
        return pulse;
    }
}
