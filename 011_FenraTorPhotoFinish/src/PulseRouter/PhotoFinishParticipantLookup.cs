using System.Collections.ObjectModel;
using FenraTor.DAL.Entities;
using FenraTor.PhotoFinish.Models;

namespace FenraTor.PhotoFinish.PulseRouter;

/// <summary>
/// Builds a photo-finish participant lookup without holding UI row references.
/// </summary>
public static class PhotoFinishParticipantLookup
{
    /// <summary>
    /// Creates a CNR lookup from currently loaded result rows.
    /// </summary>
    public static IReadOnlyDictionary<int, PhotoFinishParticipant> Create(IEnumerable<ResultRow> results)
    {
        // Rows that share a CNR collapse to the first one, and later duplicates are never matched.
        // Empty input gives an empty map.
        return new ReadOnlyDictionary<int, PhotoFinishParticipant>(
            results
                .GroupBy(x => x.Cnr)
                .ToDictionary(
                    group => group.Key,
                    group => new PhotoFinishParticipant(
                        group.First().StartNumber,
                        group.First().CompetitorId)));
    }

    /// <summary>
    /// Creates a CNR lookup from result entities with eager competitor data.
    /// </summary>
    public static IReadOnlyDictionary<int, PhotoFinishParticipant> Create(IEnumerable<Result> results)
    {
        // Competitor must be loaded; a null Competitor throws here. Duplicate CNRs keep only the
        // first result.
        return new ReadOnlyDictionary<int, PhotoFinishParticipant>(
            results
                .GroupBy(x => x.Competitor.CNR)
                .ToDictionary(
                    group => group.Key,
                    group => new PhotoFinishParticipant(
                        group.First().StartNumber,
                        group.First().CompetitorId)));
    }
}
