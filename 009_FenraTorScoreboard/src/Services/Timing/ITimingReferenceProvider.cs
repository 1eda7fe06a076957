/*
 * Asynchronous source of timing references: an implementation loads one TimingReferenceSnapshot
 * for each TimingReferenceRequest, and the load can be cancelled through the token.
 */
using System.Threading;
using System.Threading.Tasks;

using FenraTor.Scoreboard.Models;

namespace FenraTor.Scoreboard.Services.Timing
{
    internal interface ITimingReferenceProvider
    {
        Task<TimingReferenceSnapshot> LoadAsync(TimingReferenceRequest request,
                                                CancellationToken cancellationToken);
    }
}
