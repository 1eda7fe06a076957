/*
 * Declares a cancellable save of a measurement batch and the status values an editor operation can
 * end with.
 */
namespace FenraTor.Infrastructure.ResultEditing;

public interface IClockMeasurementEditService
{
    Task<MeasurementSaveOutcome> SaveAsync(MeasurementEditBatch batch, CancellationToken cancellationToken);
}

public enum EditorOperationStatus
{
    Success,
    ValidationFailure,
    Conflict,
    Failure,
    CommittedRefreshFailure
}
