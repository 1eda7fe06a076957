using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Infrastructure;
using System;

namespace FenraTor.Dialog.Modules.CompetitionModule.ViewModels
{
    /// <summary>
    /// Dieser ViewModel enthält Logik für den Dialog ResultEditorDecision. Jede Komponente des Dialog, außer der Schließen-Button wird von diesem Viewmodel gesteuert
    /// </summary>
    public class ResultEditorDecisionViewModel : ViewModel, IDialogAware
    {

        #region constructor
        /// <summary>
        /// Constructor des Viewmodels
        /// </summary>
        public ResultEditorDecisionViewModel()
        {
            // The caller reads Yes as "save", No as "discard" and Cancel as "stay in the editor",
            // so this mapping must match the caller's handling of the result.
            SaveCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Yes)));
            DiscardCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.No)));
            // If nothing has subscribed to RequestClose, the null-conditional call makes these
            // commands do nothing and the dialog stays open.
            CancelCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
        }
        #endregion

        #region IDialogForm Implementation
        /// <summary>
        /// Request close Event um den form zu schließen
        /// </summary>
        public event Action<IDialogResult>? RequestClose;

        /// <summary>
        /// Ermöglicht die Überprüfung der Eingaben beim Schließen des Formulars
        /// </summary>
        /// <returns>Gibt <c>true</c> zurück, wenn das Formular geschlossen werden darf, andernfalls <c>false</c>.</returns>
        /// <seealso cref="IDialogAware.CanCloseDialog"/>
        public bool CanCloseDialog()
        {
            // Closing is never blocked, because there is no input to validate.
            return true;
        }

        /// <summary>
        /// Wird beim Schließen des Dialog Fensters ausgeführt
        /// </summary>
        /// <seealso cref="IDialogAware.OnDialogClosed"/>
        public void OnDialogClosed()
        {
            
        }

        /// <summary>
        /// Wird beim Öffnen des Dialog Fensters ausgeführt. Hier werden die Parameter an die UI
        /// weitergeleitet
        /// </summary>
        /// <param name="parameters">Title und Message für den Text im Dialog Fenster</param>
        /// <seealso cref="IDialogAware.OnDialogOpened(IDialogParameters)"/>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            // If a key is missing, GetValue yields null, and the dialog shows no title or message.
            Title = parameters.GetValue<string>("title");
            Message = parameters.GetValue<string>("message");
            // The setters raise no change notification themselves, so these calls are what update
            // the bound text after the view has already read the empty values.
            RaisePropertyChanged(nameof(Title));
            RaisePropertyChanged(nameof(Message));
        }
        #endregion
        #region properties
        /// <summary>
        /// Gibt den Titel der Messagebox an
        /// </summary>
        public string? Title { get; private set; }

        /// <summary>
        /// Gibt den Text der Messagebox an
        /// </summary>
        public string Message { get; private set; }
        /// <summary>
        /// Die Speicher-Command für den SaveButton
        /// </summary>
        public DelegateCommand SaveCommand { get; }

        /// <summary>
        /// Die Verwerf-Command für den Verwerfen Button
        /// </summary>
        public DelegateCommand DiscardCommand { get; }

        /// <summary>
        /// Die Stornieren-Command für den Stornieren-Button
        /// </summary>
        public DelegateCommand CancelCommand { get; }

        #endregion
    }
}
