/*
 * Async reset of one participant, found by clock result and result ids, with an optional callback.
 */
using System;
using System.Threading.Tasks;

namespace FenraTor.RaceController.Interfaces
{
    public interface IEliminationParticipantResetService
    {
        Task ResetAsync(int clockResultId, int resultId, Action? onLocalReset = null);
    }
}
