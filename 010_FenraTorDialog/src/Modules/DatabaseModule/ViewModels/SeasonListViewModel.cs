/*
 * Season list dialog; adding, opening and listing come from the generic list base, and each entry
 * is edited with SeasonEditViewModel.
 */
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Abstract;

namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

/// <summary>
/// Lists the seasons; SeasonEditViewModel edits them.
/// </summary>
public class SeasonListViewModel : EntityListViewModel<Season, SeasonEditViewModel>
{
    public SeasonListViewModel(IDbContext dbContext, IDialogService dialogService) : base(dbContext, dialogService)
    {
    }
}
