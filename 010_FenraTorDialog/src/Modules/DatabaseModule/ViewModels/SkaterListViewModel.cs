using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

/// <summary>
/// Searchable list of <see cref="Skater">skaters</see>; SkaterEditViewModel edits them.
/// </summary>
public class SkaterListViewModel : PersonListViewModel<Skater, SkaterEditViewModel>
{
    public SkaterListViewModel(IDbContext dbContext, IDialogService dialogService) : base(dbContext, dialogService)
    {
    }
}
