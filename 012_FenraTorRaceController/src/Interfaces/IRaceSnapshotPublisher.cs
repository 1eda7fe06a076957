/*
 * Publishes a race snapshot asynchronously, with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FenraTor.RaceController.Interfaces
{
    public interface IRaceSnapshotPublisher
    {
        Task PublishAsync(CancellationToken cancellationToken = default);
    }
}
