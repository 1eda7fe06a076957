/*
 * Declares an async, cancellable read of a race snapshot message for one competition, whose result
 * may be null.
 */
namespace FenraTor.Infrastructure.Interfaces;

using System.Threading;
using FenraTor.Port.Concrete.Protocols.Scg;

public interface IRaceSnapshotReader
{
    Task<RaceSnapshotMessage?> ReadAsync(int competitionId,
        CancellationToken cancellationToken = default);
}
