/*
 * Lists tracks through the generic EntityListViewModel, passing the database context and dialog
 * service to its base unchanged.
 */
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.Dialog.Abstract;

namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels
{
    public class TrackListViewModel : EntityListViewModel<DAL.Entities.Track, TrackEditViewModel>
    {
        public TrackListViewModel(IDbContext dbContext, IDialogService dialogService) : base(dbContext, dialogService)
        {
        }
    }
}
