using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using Prism.Services.Dialogs;

namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

/// <summary>
/// Edit view model for <see cref="Official">officials</see>.
/// <seealso cref="PersonEditViewModel{TPerson}"/>
/// </summary>
public class OfficialEditViewModel: PersonEditViewModel<Official>
{
    /// <summary>
    /// This property is used to set the ApiId property on the <see cref="Official"/> entity.
    /// It is meant as an easy way to connect officials in the database to officials from the external API
    /// and is used as part of the <see cref="FenraTor.Port.Services.OfficialExportService"/> service and
    /// the <see cref="FenraTor.Dialog.Modules.LinkModule.ViewModels.OfficialLinkViewModel"/> view model.
    /// </summary>
    public string ApiId
    {
        // A null ApiId gives an empty string here, so an unlinked official shows an empty box.
        get => Entity.ApiId.ToString();
        set
        {
            // Clearing the box unlinks the official; the TryParse below then fails, so the null
            // stays.
            if (string.IsNullOrEmpty(value))
            {
                Entity.ApiId = null;
            }
            // Text that is not a whole number, such as "12a", leaves the stored ApiId as it was.
            if (int.TryParse(value, out var apiId))
            {
                Entity.ApiId = apiId;
            }
            RaisePropertyChanged();
            // Lets the Save command re-check whether it may run now that the entity changed.
            Save.RaiseCanExecuteChanged();
        }
    }


    /// <summary>
    /// Constructs a new instance of <see cref="OfficialEditViewModel"/> using the given <see cref="IDbContext"/>.
    /// </summary>
    /// <param name="dbContext">The database context to use throughout the lifetime of the view model.</param>
    /// <param name="dialogService">A service for modal/nonmodal dialogs.</param>
    public OfficialEditViewModel(IDbContext dbContext, IDialogService dialogService) : base(dbContext, dialogService)
    {
    }

    public override string Error { get; }
}
