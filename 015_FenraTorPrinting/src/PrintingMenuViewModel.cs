/*
 * Exposes a command that opens the printing dialog for the event selected in the shared
 * application context. The command is enabled only while a selected event exists. The view model
 * listens to the context's property changes so enablement is re-checked whenever the selection
 * changes. When run, the command confirms the event still exists in the database and that the
 * output folder's access control can be read, showing an error notification otherwise. Only then
 * does it ask the dialog service for the print dialog in its own window.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Resources;
using System.Security.AccessControl;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Annotations;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Printing.Resources.I18N;

namespace FenraTor.Printing
{
    /// <summary>
    /// The view model for <see cref="PrintingMenuView"/>. Has a command to open a print window.
    /// </summary>
    public class PrintingMenuViewModel
    {
        private readonly IFenraTorContext _appContext;
        private readonly IDialogService     _dialogService;
        private readonly ResourceManager    _resourceManager = new ResourceManager(typeof(Strings));

        public PrintingMenuViewModel([NotNull] IFenraTorContext appContext, [NotNull] IDialogService dialogService)
        {
            _appContext    = appContext ?? throw new ArgumentNullException(nameof(appContext));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            // The enablement check is evaluated by the command itself; the button state only
            // refreshes when RaiseCanExecuteChanged is called from the handler below.
            OpenPrintWindowCommand = new DelegateCommand(OpenPrintWindow, () => _appContext.SelectedEvent != null);
            // ReSharper disable once PossibleNullReferenceException
            _appContext.PropertyChanged += AppContextOnPropertyChanged;
        }

        public DelegateCommand OpenPrintWindowCommand { get; }

        private void AppContextOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property changes are ignored, since only SelectedEvent affects whether the
            // command can run.
            if (e.PropertyName != nameof(IAppContext.SelectedEvent))
                return;
            OpenPrintWindowCommand.RaiseCanExecuteChanged();
        }

        private void OpenPrintWindow()
        {
            // Guards against the selection being cleared between the enablement check and
            // execution.
            if (_appContext.SelectedEvent == null)
                return;
            // The database context is disposed when the using block ends, including on every early
            // return below.
            using (IDbContext db = _appContext.GetDbContext())
            {
                //Raid a condition with empty database
                if (db.Set<Event>().SingleOrDefault(x => x.EventId == _appContext.SelectedEvent.EventId) == null)
                    return;
                try
                {
                    // Reading the folder's access control acts as a probe: a missing folder or
                    // denied access throws, and any exception stops the dialog from opening.
                    new System.IO.DirectoryInfo(_appContext.OutputFolder).GetAccessControl();
                }
                catch (Exception)
                {
                    // The message resource gets the folder path as its {0} argument; a missing
                    // resource becomes an empty format string.
                    _dialogService.ShowNotification(string.Format(_resourceManager.GetString("PrintFolderAccessException_Message") ?? "", _appContext.OutputFolder),
                                                    _resourceManager.GetString("PrintFolderAccessException_Title"),
                                                    MessageBoxImage.Error);
                    return;
                }
                // These names must match the registrations in PrintingModule: the dialog under
                // MainPrintView and the window under PrintingDialogWindow.
                _dialogService.ShowDialog(nameof(MainPrintView), new DialogParameters(), null, "PrintingDialogWindow");
            }
        }
    }
}
