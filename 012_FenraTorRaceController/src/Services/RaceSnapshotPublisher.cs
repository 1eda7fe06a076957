/*
 * Publishes a race snapshot for the loaded competition, but only while this session holds the
 * master clock and its lifetime has not ended. A one-slot semaphore lets only one read-and-send
 * run at a time. Cancellation comes from either the caller's token or the session lifetime's
 * token. The snapshot must match the session's competition, is stamped with this publisher's clock
 * id and is sent through the lifetime's TryExecute; failures are logged, not thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Port.Concrete.Protocols.Scg;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;

namespace FenraTor.RaceController.Services
{
    public sealed class RaceSnapshotPublisher : IRaceSnapshotPublisher
    {
        private readonly IRaceSnapshotReader _reader;
        private readonly RaceSessionAuthority _authority;
        private readonly RaceSessionLifetime _lifetime;
        private readonly int _clockId;
        private readonly Action<RaceSnapshotMessage> _send;
        /// <summary>
        /// Capacity of one: a second PublishAsync waits until the first releases.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        public RaceSnapshotPublisher(IRaceSnapshotReader reader, RaceSessionAuthority authority, RaceSessionLifetime lifetime, int clockId, Action<RaceSnapshotMessage> send)
        {
            _reader = reader ?? throw new ArgumentNullException(nameof(reader));
            _authority = authority ?? throw new ArgumentNullException(nameof(authority));
            _lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
            _clockId = clockId;
            _send = send ?? throw new ArgumentNullException(nameof(send));
        }

        public async Task PublishAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Returns immediately without waiting on the gate; a lifetime that ends later is still
            // caught through the linked token.
            if (!_authority.IsMasterClock || _lifetime.IsEnded) { return; }
            using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token))
            {
                // Release runs only when WaitAsync succeeded, because a cancelled wait never took
                // the slot.
                var entered = false;
                // Only cancellation from the linked source is swallowed silently; any other
                // OperationCanceledException reaches the general catch and is logged.
                try
                {
                    await _gate.WaitAsync(cancellation.Token);
                    entered = true;
                    var snapshot = await _reader.ReadAsync(_authority.CompetitionId, cancellation.Token);
                    // Checks again after the read, because the lifetime or the caller may have
                    // cancelled while it ran.
                    cancellation.Token.ThrowIfCancellationRequested();
                    // Guards against a reader returning another competition's snapshot; this is
                    // logged through the catch below.
                    if (snapshot.CompetitionId != _authority.CompetitionId) { throw new InvalidOperationException("Snapshot competition does not match the loaded session."); }
                    // Mutates the snapshot object returned by the reader before it is sent.
                    snapshot.ClockId = _clockId;
                    _lifetime.TryExecute(() => _send(snapshot));
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
                catch (Exception error) { FenraTorEventSource.Log.Error("Race snapshot publication failed: " + error.Message); }
                finally { if (entered) { _gate.Release(); } }
            }
        }
    }
}
