// The view model of ConfirmationDialogView, shown through the dialog service.
using FenraTor.Infrastructure.Resources.I18N;
using Prism.Commands;
using Prism.Services.Dialogs;

namespace FenraTor.Infrastructure.Controls.MessageBox
{
    /// <summary>
    /// A confirmation closes with Yes or No; a notification shows only its OK button and closes
    /// with OK. Parameters: title, message, image, yesText, noText, notification.
    /// </summary>
    public class ConfirmationDialogViewModel : ViewModel, IDialogAware
    {
        private string _title;
        private string _message;
        private MessageBoxImage _image;
        private string _yesText;
        private string _noText;
        private bool _isNotification;

        public ConfirmationDialogViewModel()
        {
            // Closing with OK for a notification and Yes otherwise lets one command serve both
            // buttons. Nothing happens when no one subscribes to RequestClose.
            YesCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(IsNotification ? ButtonResult.OK : ButtonResult.Yes)));
            // Closes with No in both modes. A notification never sends No this way, since its No
            // button is not shown.
            NoCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.No)));
        }

        public event Action<IDialogResult> RequestClose;

        public DelegateCommand YesCommand { get; }
        public DelegateCommand NoCommand { get; }

        public string Title { get => _title; private set => SetProperty(ref _title, value); }
        public string Message { get => _message; private set => SetProperty(ref _message, value); }
        public MessageBoxImage Image { get => _image; private set => SetProperty(ref _image, value); }
        public string YesText { get => _yesText; private set => SetProperty(ref _yesText, value); }
        public string NoText { get => _noText; private set => SetProperty(ref _noText, value); }
        public bool IsNotification { get => _isNotification; private set => SetProperty(ref _isNotification, value); }

        /// <summary>
        /// Always true, so closing the window itself is never blocked, and that raises neither
        /// command.
        /// </summary>
        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // This is read before YesText because the fallback text below depends on it. Show
            // always passes the flag, so it is set for every box those helpers open.
            IsNotification = parameters.GetValue<bool>("notification");
            Title = parameters.GetValue<string>("title");
            Message = parameters.GetValue<string>("message");
            Image = parameters.GetValue<MessageBoxImage>("image");
            // Show adds "yesText" only when it is non-null. Without it, the localized OK text is
            // used for a notification and Yes for a confirmation.
            YesText = parameters.GetValue<string>("yesText")
                      ?? Strings.ResourceManager.GetString(IsNotification ? "MessageBoxOk" : "MessageBoxYes");
            NoText = parameters.GetValue<string>("noText") ?? Strings.ResourceManager.GetString("MessageBoxNo");
        }
    }
}
