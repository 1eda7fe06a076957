/*
 * Serializes result operations per competition id: EnterAsync waits on a lazily created
 * single-slot semaphore for that id and returns a lease that releases it when disposed.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace FenraTor.RaceController.Services.Results;

using System;

public sealed class CompetitionResultOperationGate
{
    internal static readonly CompetitionResultOperationGate Shared = new();
    private readonly ConcurrentDictionary<int, SemaphoreSlim> _gates = new();

    public async Task<IDisposable> EnterAsync(int competitionId, CancellationToken token)
    {
        var gate = _gates.GetOrAdd(competitionId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token);
        return new Lease(gate);
    }

    private sealed class Lease(SemaphoreSlim gate) : IDisposable
    {
        /// <summary>
        /// Swapping the gate for null means repeated Dispose calls release only once.
        /// </summary>
        public void Dispose()
            => Interlocked.Exchange(ref gate, null!)?.Release();
    }
}
