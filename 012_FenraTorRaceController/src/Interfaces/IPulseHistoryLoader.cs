/*
 * Loads one page of pulse history for a competition and clock, starting from a cursor, with
 * cancellation.
 */
using FenraTor.RaceController.Models;
using System.Threading;
using System.Threading.Tasks;

namespace FenraTor.RaceController.Interfaces
{
    public interface IPulseHistoryLoader
    {
        Task<PulseHistoryPage> LoadAsync(int competitionId, int clockId, PulseHistoryCursor cursor, CancellationToken cancellationToken);
    }
}
