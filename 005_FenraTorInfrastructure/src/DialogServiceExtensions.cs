// Message boxes through the dialog service, and the Windows file and folder dialogs.
using System.IO;
using System.Windows;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Resources.I18N;
using Prism.Ioc;
using Prism.Services.Dialogs;
using MessageBoxImage = FenraTor.Infrastructure.Controls.MessageBox.MessageBoxImage;

namespace FenraTor.Infrastructure
{
    public static class DialogServiceExtensions
    {
        /// <summary>The dialog name the confirmation and notification boxes are registered under.</summary>
        public const string ConfirmationDialogName = nameof(ConfirmationDialogView);

        /// <summary>Registers what these extensions show; the application calls it from RegisterTypes.</summary>
        public static IContainerRegistry RegisterInfrastructureDialogs(this IContainerRegistry containerRegistry)
            => containerRegistry.RegisterDialog<ConfirmationDialogView, ConfirmationDialogViewModel>(ConfirmationDialogName);

        /// <summary>A modal box with one OK button; the callback runs before this returns.</summary>
        public static void ShowNotification(this IDialogService dialogService, string message, string title,
            MessageBoxImage image = MessageBoxImage.Information, Action<IDialogResult> callback = null)
            => Show(dialogService, message, title, image, callback, null, null, true);

        public static Task<ButtonResult> ShowNotificationAsync(this IDialogService dialogService, string message, string title,
            MessageBoxImage image = MessageBoxImage.Information)
            => ShowAsync(dialogService, message, title, image, null, null, true);

        /// <summary>A modal Yes/No box; the callback gets Yes, No, or None when the window was closed.</summary>
        public static void ShowConfirmation(this IDialogService dialogService, string message, string title,
            MessageBoxImage image, Action<IDialogResult> callback, string yesText = null, string noText = null)
            => Show(dialogService, message, title, image, callback, yesText, noText, false);

        public static Task<ButtonResult> ShowConfirmationAsync(this IDialogService dialogService, string message, string title,
            MessageBoxImage image = MessageBoxImage.Question, string yesText = null, string noText = null)
            => ShowAsync(dialogService, message, title, image, yesText, noText, false);

        private static void Show(IDialogService dialogService, string message, string title, MessageBoxImage image,
            Action<IDialogResult> callback, string yesText, string noText, bool notification)
        {
            var parameters = new DialogParameters
            {
                { "message", message }, { "title", title }, { "image", image }, { "notification", notification }
            };
            if (yesText != null) parameters.Add("yesText", yesText);
            if (noText != null) parameters.Add("noText", noText);
            dialogService.ShowDialog(ConfirmationDialogName, parameters, callback);
        }

        private static Task<ButtonResult> ShowAsync(IDialogService dialogService, string message, string title,
            MessageBoxImage image, string yesText, string noText, bool notification)
        {
            var completion = new TaskCompletionSource<ButtonResult>();
            try
            {
                Show(dialogService, message, title, image, result => completion.TrySetResult(result?.Result ?? ButtonResult.None),
                    yesText, noText, notification);
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
            return completion.Task;
        }

        /// <summary>
        /// Lets the user pick a folder, starting at path; null when cancelled. With createPath a
        /// missing start folder is made first, so the dialog can open in it.
        /// </summary>
        public static string OpenDirectoryDialog(this IDialogService dialogService, string title, string path, bool createPath)
        {
            if (createPath && !string.IsNullOrWhiteSpace(path))
                Directory.CreateDirectory(path);
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = title,
                InitialDirectory = Directory.Exists(path) ? path : string.Empty
            };
            return ShowOwned(dialog) == true ? dialog.FolderName : null;
        }

        /// <summary>
        /// Asks where to save; a confirmed result carries the opened (created or truncated) file
        /// stream, which the caller closes.
        /// </summary>
        public static IFileDialogResult SaveFileDialog(this IDialogService dialogService, string title, string fileName,
            string directory, string filter)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = title,
                FileName = fileName ?? string.Empty,
                InitialDirectory = Directory.Exists(directory) ? directory : string.Empty,
                Filter = filter ?? string.Empty,
                OverwritePrompt = true
            };
            var confirmed = ShowOwned(dialog);
            return new FileDialogResult(confirmed == true ? dialog.OpenFile() : null, confirmed);
        }

        /// <summary>The path of the Excel file the user picks; null when cancelled.</summary>
        public static string ShowExcelFileDialog(this IDialogService dialogService)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Strings.ResourceManager.GetString("ExcelFileDialogTitle"),
                Filter = Strings.ResourceManager.GetString("ExcelFileDialogFilter"),
                CheckFileExists = true
            };
            return ShowOwned(dialog) == true ? dialog.FileName : null;
        }

        private static bool? ShowOwned(Microsoft.Win32.CommonDialog dialog)
            => Application.Current?.MainWindow is { } owner ? dialog.ShowDialog(owner) : dialog.ShowDialog();

        private sealed record FileDialogResult(Stream FileStream, bool? Confirmed) : IFileDialogResult;
    }
}
