/*
 * Two plain structs: a World Cup stage's number, name and final flag, and a Competition paired
 * with an Event.
 */
using FenraTor.DAL.Entities;

namespace FenraTor.Dialog.Modules.WorldCupModule.Support;

public struct WorldCupStageData
{
    public int Number;
    public string Name;
    public bool IsFinal;
}

public struct WorldCupStageCompetitionData
{
    public Competition Competition;
    public Event Event;
}
