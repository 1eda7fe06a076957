/*
 * Carries one team result row: id, optional CNR, start number, armband and team competitor.
 */
using FenraTor.DAL.Entities;

namespace FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

public struct TeamResultData
{
    public int ResultId;
    public int? CNR;
    public int StartNumber;
    public Armbands Armband;
    public TeamCompetitor Competitor;
}
