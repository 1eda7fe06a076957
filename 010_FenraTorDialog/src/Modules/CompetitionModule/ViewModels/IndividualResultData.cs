/*
 * Carries one individual result row: id, start number, optional CNR, armband, competitor and
 * skater.
 */
using FenraTor.DAL.Entities;

namespace FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

public struct IndividualResultData
{
    public int ResultId;
    public int StartNumber;
    public int? CNR;
    public Armbands Armband;
    public IndividualCompetitor Competitor;
    public Skater Skater;
}
