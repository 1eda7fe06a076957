/*
 * Runs async operations one at a time through a one-slot semaphore; each caller waits for the
 * previous operation, and the slot is released even when an operation throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FenraTor.RaceController.Models
{
    public sealed class RaceSessionOperationBoundary
    {
        private readonly SemaphoreSlim _gate = new(1, 1);
        public async Task RunAsync(Func<Task> operation)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            await _gate.WaitAsync();
            try { await operation(); }
            finally { _gate.Release(); }
        }
    }
}
