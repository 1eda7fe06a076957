/*
 * Returns the EliminationRaceSession for a competition id.
 */
using FenraTor.RaceController.Models;

namespace FenraTor.RaceController.Interfaces
{
    public interface IEliminationRaceSessionProvider
    {
        EliminationRaceSession Get(int competitionId);
    }
}
