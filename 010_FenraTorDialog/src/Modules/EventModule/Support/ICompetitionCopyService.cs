/*
 * Copies a competition under a new name and returns an integer, optionally copying results and
 * taking a last lap.
 */
using FenraTor.DAL.Entities;

namespace FenraTor.Dialog.Modules.EventModule.Support;

public interface ICompetitionCopyService
{
    int Copy(int competitionId, string name, bool copyResults, int? lastLap);
}
