/*
 * Two async operations that each produce an EliminationProjection with optional cancellation: one
 * calculates it and the other recalculates it.
 */
using FenraTor.RaceController.Models;
using System.Threading;
using System.Threading.Tasks;

namespace FenraTor.RaceController.Interfaces
{
    public interface IEliminationProjectionService
    {
        Task<EliminationProjection> CalculateAsync(CancellationToken cancellationToken = default);

        Task<EliminationProjection> RecalculateAsync(CancellationToken cancellationToken = default);
    }
}
