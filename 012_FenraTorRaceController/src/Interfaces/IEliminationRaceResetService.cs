/*
 * Async reset over a set of clock result ids, given a callback to run for the runtime reset.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenraTor.RaceController.Interfaces
{
    public interface IEliminationRaceResetService
    {
        Task ResetAsync(IReadOnlyCollection<int> clockResultIds, Action resetRuntime);
    }
}
