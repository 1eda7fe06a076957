/*
 * Observable contract over result rows and an optional elimination projection, with an event
 * raised when the projection changes. It offers a reset for one result, an elimination reset,
 * async manual-timing and fall setters that return a bool, sprint point calculation, recalculation
 * and a mass-start flag.
 */
using FenraTor.RaceController.Controllers.Models;
using FenraTor.RaceController.Models;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace FenraTor.RaceController.Interfaces
{
    public interface IResultsController : INotifyPropertyChanged
    {
        ObservableCollection<ResultViewModel> Results { get; }

        EliminationProjection? EliminationProjection { get; }

        event EventHandler? EliminationProjectionChanged;

        Task ResetResultAsync(int resultId);

        Task ResetEliminationResultsAsync(CancellationToken cancellationToken = default);

        Task<bool> SetManualTimingAsync(int resultId);

        Task<bool> SetFallAsync(int resultId);

        Task CalculateSprintPoints();

        Task RecalculateAsync(CancellationToken cancellationToken = default);

        bool IsMassStart { get; }
    }
}
