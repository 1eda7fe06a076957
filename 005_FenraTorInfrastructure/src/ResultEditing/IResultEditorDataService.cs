/*
 * Declares cancellable reads for the result editor: the competitions of an event, a full or
 * overview snapshot of one competition, and clock results taking optional result and clock ids. It
 * also reads the laps of one clock result, which may be null.
 */
namespace FenraTor.Infrastructure.ResultEditing;

public interface IResultEditorDataService
{
    Task<IReadOnlyList<EditorCompetition>> GetCompetitionsAsync(int eventId, CancellationToken cancellationToken);
    Task<ResultEditorSnapshot> LoadAsync(int eventId, int competitionId, CancellationToken cancellationToken);
    Task<ResultEditorSnapshot> LoadOverviewAsync(int eventId, int competitionId,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<EditorClockResult>> LoadClockResultsAsync(
        int eventId, int competitionId, int? resultId, int? clockId, CancellationToken cancellationToken);
    Task<EditorClockResult?> LoadClockLapsAsync(
        int eventId, int competitionId, int clockResultId, CancellationToken cancellationToken);
}
