/*
 * Carries one mass-start result row, which holds a cap number where the individual row holds an
 * armband.
 */
using FenraTor.DAL.Entities;

namespace FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

public struct MassStartResultData
{
  public int ResultId;
  public int StartNumber;
  public int? CNR;
  public int CapNumber;
  public IndividualCompetitor Competitor;
  public Skater Skater;
}
