/*
 * Lists Event entities and adds one guard to deletion: a confirmed delete of the event the
 * application context holds as selected shows a warning instead of reaching the base callback.
 */
using FenraTor.Dialog.Abstract;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using Prism.Services.Dialogs;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Dialog.Resources.I18N;
using System.Resources;
using FenraTor.Infrastructure;

namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels
{
    public class EventListViewModel : EntityListViewModel<Event, EventEditViewModel>
    {
        private readonly IFenraTorContext _appContext;

        public EventListViewModel(IDbContext dbContext,  IFenraTorContext appContext, IDialogService dialogService) :
            base(dbContext, dialogService)
        {
            _appContext = appContext;
        }
        private readonly ResourceManager _resourceManager = new(typeof(Strings));

        protected override void DeleteCallback(IDialogResult dialogResult)
        {
            // Any answer other than Yes passes straight to the base callback unchanged.
            if (dialogResult.Result == ButtonResult.Yes)
            {
                // we cannot delete the active event
                if (_appContext.SelectedEvent?.EventId == SelectedEntity.EventId)
                {
                    DialogService.ShowNotification(
                        string.Format(_resourceManager.GetString("DeleteActiveEventWarningMessage"),
                            SelectedEntity.Name),
                        _resourceManager.GetString("DeleteActiveEventWarningTitle"),
                        MessageBoxImage.Warning);
                    // Returning here skips the base callback, so no deletion runs for the active
                    // event.
                    return;
                }
            }

            base.DeleteCallback(dialogResult);
        }
    }
}
