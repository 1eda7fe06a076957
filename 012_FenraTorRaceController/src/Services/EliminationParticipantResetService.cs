/*
 * Resets one elimination participant in order: first the clock result, then an optional local
 * callback, then the main result on the master clock only.
 */
using System;
using System.Threading.Tasks;
using FenraTor.RaceController.Models;

namespace FenraTor.RaceController.Services
{
    public sealed class EliminationParticipantResetService : Interfaces.IEliminationParticipantResetService
    {
        private readonly Interfaces.IClockResultsController _clockResultsController;
        private readonly Interfaces.IResultsController _resultsController;
        private readonly RaceSessionAuthority _authority;

        public EliminationParticipantResetService(Interfaces.IClockResultsController clockResultsController, Interfaces.IResultsController resultsController, RaceSessionAuthority authority)
        {
            _clockResultsController = clockResultsController ?? throw new ArgumentNullException(nameof(clockResultsController));
            _resultsController = resultsController ?? throw new ArgumentNullException(nameof(resultsController));
            _authority = authority ?? throw new ArgumentNullException(nameof(authority));
        }

        public async Task ResetAsync(int clockResultId, int resultId, Action onLocalReset = null)
        {
            // If this reset throws, neither the callback nor the master reset runs.
            await _clockResultsController.ResetResultAsync(clockResultId);
            Exception callbackException = null;
            // A failure in the callback is held here so that the master reset still runs.
            try { onLocalReset?.Invoke(); } catch (Exception exception) { callbackException = exception; }
            if (_authority.IsMasterClock)
                try { await _resultsController.ResetResultAsync(resultId); }
                catch (Exception exception) when (callbackException != null) { throw new AggregateException(callbackException, exception); }
            // Once the master reset has finished or been skipped, this rethrows the callback's
            // exception with its original stack trace.
            if (callbackException != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(callbackException).Throw();
        }
    }
}
