/*
 * Turns a mass-start competition and its results into a race snapshot message. Each result becomes
 * a participant, the participants are sorted and numbered, and a leader is picked from those with
 * a passage. Lap totals come from the elimination configuration for the elimination distance and
 * from the distance otherwise, and elimination races also get round data applied to the payload.
 */
namespace FenraTor.Infrastructure.Services.RaceSnapshots;

using System;
using System.Collections.Generic;
using System.Linq;

using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Port.Concrete.Protocols.Scg;

public static class RaceSnapshotBuilder
{
    public static RaceSnapshotMessage Build(
        Competition competition,
        IReadOnlyList<MassStartResult> results)
    {
        // Only the distance type is checked, so the elimination distance must also carry the
        // mass-start type to pass.
        if (competition is not { Distance.DistanceType: DistanceType.MassStart })
        {
            throw new InvalidOperationException(
                "Race snapshots require a mass-start or elimination competition.");
        }

        if (results is null)
        {
            throw new ArgumentNullException(nameof(results));
        }

        var isElimination =
            competition.Distance.DistanceId == "MS_ELIM";

        // A missing elimination configuration gives 0 laps, which the next check rejects.
        var totalLaps = isElimination
            ? competition.EliminationConfiguration?.TotalLaps ?? 0
            : competition.Distance.Laps;

        if (totalLaps <= 0)
        {
            throw new InvalidOperationException(
                "The race has no valid lap configuration.");
        }

        // Finished skaters come first, then active ones, then every other status. Active skaters
        // ignore rank, while the others sort by rank with unranked last. Ties go to more laps,
        // then earlier last passage, then cap number, then CNR. For example, two active skaters on
        // 10 laps at 600.0 and 601.2 seconds are ordered in that sequence.
        var participants = results
            .Select(MapParticipant)
            .OrderBy(participant => participant.Status == "FIN" ? 0 : participant.IsActive ? 1 : 2)
            .ThenBy(participant => participant.IsActive
                ? 0
                : participant.Rank ?? int.MaxValue)
            .ThenByDescending(participant => participant.CompletedLaps)
            .ThenBy(participant => participant.LastPassageTime ?? decimal.MaxValue)
            .ThenBy(participant => participant.CapNumber)
            .ThenBy(participant => participant.Cnr)
            .ToArray();

        // Order is the 1-based position in the sorted list.
        for (var index = 0; index < participants.Length; index++)
        {
            participants[index].Order = index + 1;
        }

        // The leader is chosen across all statuses, not only active skaters, and is null when
        // nobody has a recorded lap.
        var leader = participants
            .Where(participant => participant.LastPassageTime.HasValue)
            .OrderByDescending(participant => participant.CompletedLaps)
            .ThenBy(participant => participant.LastPassageTime)
            .ThenBy(participant => participant.Cnr)
            .FirstOrDefault();

        // CurrentLap is the leader's completed laps plus one, capped at the total: with 16 laps, a
        // leader on 16 stays at 16, and no leader gives 1.
        var payload = new RaceSnapshotPayload
        {
            TotalLaps = totalLaps,
            CurrentLap = Math.Min(
                totalLaps,
                (int)(leader?.CompletedLaps ?? 0) + 1),
            Participants = participants,
            LeaderCnr = leader?.Cnr,
            LeaderPassingTime = leader?.LastPassageTime,
            LeaderLapTime = leader?.LastLapTime,
        };

        if (isElimination)
        {
            CanonicalEliminationRounds.Apply(
                competition.EliminationConfiguration,
                results,
                payload);
        }

        return new RaceSnapshotMessage
        {
            CompetitionId = competition.CompetitionId,
            CompetitionNumber = competition.ScheduleNumber,
            Kind = isElimination ? "ELIMINATION" : "MASS_START",
            Payload = payload,
        };
    }

    /// <summary>
    /// Throws unless the result's competitor is an individual with a skater loaded, which
    /// RaceSnapshotReader attaches before calling Build.
    /// </summary>
    private static RaceSnapshotParticipant MapParticipant(
        MassStartResult result)
    {
        if (result.Competitor is not IndividualCompetitor individual ||
            individual.Skater is null)
        {
            throw new InvalidOperationException(
                $"Result {result.ResultId} has no skater identity.");
        }

        // The highest-numbered lap supplies completed laps, last passage and last lap time; a
        // result with no laps gets 0 and nulls.
        var latestLap = result.Laps
            .OrderByDescending(lap => lap.Number)
            .FirstOrDefault();

        // Any set status other than not-started or withdrawn counts as terminal, so only those
        // participants expose a terminal lap and time.
        var isTerminal =
            result.Status is not null
                and not ResultStatus.DidNotStart
                and not ResultStatus.Withdrawn;

        // A status outside the mapped values throws, and a null status marks the skater as still
        // active.
        return new RaceSnapshotParticipant
        {
            Cnr = individual.CNR,
            CapNumber = result.CapNumber,
            FirstName = individual.Skater.FirstName,
            LastName = individual.Skater.LastName,
            ShortCode = individual.Skater.ShortCode,
            Country = individual.Skater.Country?.Code ?? string.Empty,
            Status = result.Status switch
            {
                null => null,
                ResultStatus.Finished => "FIN",
                ResultStatus.Eliminated => "ELM",
                ResultStatus.DidNotFinish => "DNF",
                ResultStatus.Disqualified => "DQ",
                ResultStatus.DidNotStart => "DNS",
                ResultStatus.Withdrawn => "WDR",
                _ => throw new InvalidOperationException("Unknown result status."),
            },
            Rank = result.Rank,
            CompletedLaps = latestLap?.Number ?? 0,
            LastPassageTime = latestLap?.PassageTime,
            LastLapTime = latestLap?.Time,

            TerminalLap = isTerminal ? latestLap?.Number : null,
            TerminalTime = isTerminal ? result.Time : null,

            IsActive = result.Status is null,
            IsEliminated = result.Status == ResultStatus.Eliminated,
            SprintPoints = result.SprintPoints,
            IsLapped = result.IsLapped,
        };
    }
}
