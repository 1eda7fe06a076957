/*
 * Declares the result-editing contracts for one competition. A session bridge reports session
 * state, invalidates calculated laps and forwards canonical changes. A calculation service takes a
 * request with cancellation, and enums give calculation origin and mode.
 */
namespace FenraTor.Infrastructure.ResultEditing;
using System.Threading;

public interface IResultEditorSessionBridge
{
    EditorSessionState GetState(int competitionId);
    void InvalidateCalculatedLaps(int competitionId);
    Task CanonicalChangedAsync(int competitionId, CancellationToken cancellationToken);
}

public enum EditorSessionState
{
    Unknown,
    KnownLive,
    LocallyStoppedRemoteUnknown,
}

public interface IResultCalculationService
{
    Task<ResultCalculationOutcome> CalculateAsync(
        ResultCalculationRequest request, CancellationToken cancellationToken);
}

public enum ResultCalculationOrigin
{
    LiveMaster,
    ExplicitEditor,
}

public enum ResultCalculationMode
{
    LiveUpdate,
    FullRebuild,
    SelectedResultRebuild,
}
