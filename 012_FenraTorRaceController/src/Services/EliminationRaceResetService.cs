using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;

namespace FenraTor.RaceController.Services
{
    /// <summary>
    /// Service responsible for resetting an elimination race to its pre-start state.
    ///
    /// Context:
    /// Elimination races can accumulate clock results, split results, runtime lap history,
    /// published timing state and communication activity while a race is in progress.
    /// Restarting such a race requires one explicit workflow that clears both persisted
    /// data and volatile runtime state without mixing that responsibility into view models.
    ///
    /// Design:
    /// The service delegates persistence to specialized controllers, checks the current
    /// operating responsibility through <see cref="RaceSessionAuthority"/> and executes
    /// the complete operation through <see cref="RaceSessionOperationBoundary"/>.
    /// This keeps reset orchestration small, testable and consistent with other
    /// session-level operations.
    /// </summary>
    public sealed class EliminationRaceResetService
        : IEliminationRaceResetService
    {
        private readonly IClockResultsController _clockResultsController;
        private readonly IResultsController _resultsController;
        private readonly RaceSessionAuthority _authority;
        private readonly RaceSessionOperationBoundary _operationBoundary;

        /// <summary>
        /// Initializes the service with all required collaborators.
        /// All dependencies are mandatory because a partial reset could leave the
        /// application in an inconsistent state.
        /// </summary>
        public EliminationRaceResetService(
            IClockResultsController clockResultsController,
            IResultsController resultsController,
            RaceSessionAuthority authority,
            RaceSessionOperationBoundary operationBoundary)
        {
            _clockResultsController = clockResultsController
                ?? throw new ArgumentNullException(nameof(clockResultsController));

            _resultsController = resultsController
                ?? throw new ArgumentNullException(nameof(resultsController));

            _authority = authority
                ?? throw new ArgumentNullException(nameof(authority));

            _operationBoundary = operationBoundary
                ?? throw new ArgumentNullException(nameof(operationBoundary));
        }

        /// <summary>
        /// Resets an elimination race.
        ///
        /// Processing order is intentional:
        /// 1. Persisted hardware results are reset.
        /// 2. Persisted elimination results are reset when the instance is the Master Clock.
        /// 3. Volatile runtime state is cleared through the callback on every instance.
        /// 4. The complete operation is executed through the session operation boundary.
        /// </summary>
        /// <param name="clockResultIds">Persisted clock result identifiers to reset.</param>
        /// <param name="resetRuntime">Optional runtime-cleanup callback executed after persistence.</param>
        public async Task ResetAsync(
            IReadOnlyCollection<int> clockResultIds,
            Action resetRuntime)
        {
            // The null check runs before entering the boundary, so a missing collection fails
            // without starting a session operation.
            if (clockResultIds == null)
                throw new ArgumentNullException(nameof(clockResultIds));

            // Execute the complete reset as one session-level operation.
            await _operationBoundary.RunAsync(async () =>
            {
                // Clock results are reset one at a time in the given order; an empty collection
                // skips straight to the elimination results, and duplicate ids are reset again.
                foreach (int clockResultId in clockResultIds)
                {
                    await _clockResultsController
                        .ResetResultAsync(clockResultId);
                }

                // Only the Master Clock instance clears the shared elimination results; other
                // instances reset their own clock results and runtime state only.
                if (_authority.IsMasterClock)
                {
                    await _resultsController
                        .ResetEliminationResultsAsync();
                }

                // Runtime state is cleared last, so if any persisted reset throws, the in-memory
                // race state is left as it was.
                resetRuntime?.Invoke();
            });
        }
    }
}
