using Prism.Events;
using FenraTor.Dialog.Abstract;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using Prism.Services.Dialogs;

namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

/// <summary>
/// List view model for <see cref="Official">officials</see>.
/// <seealso cref="PersonListViewModel{TPerson,TEditViewModel}"/>
/// </summary>
public class OfficialListViewModel : PersonListViewModel<Official, OfficialEditViewModel>
{
    /// <summary>
    /// Constructs a new instance of <see cref="OfficialListViewModel"/> using the given <see cref="IDbContext"/>.
    /// </summary>
    /// <param name="dbContext">The database context to use throughout the lifetime of the view model.</param>
    /// <param name="dialogService">A service for opening modal/non-modal dialogs.</param>
    public OfficialListViewModel(IDbContext dbContext, IDialogService dialogService) : base(dbContext, dialogService)
    {
    }
}
