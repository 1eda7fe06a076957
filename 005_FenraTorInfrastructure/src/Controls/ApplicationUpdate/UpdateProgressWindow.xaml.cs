/*
 * Shows download progress for an application update and turns the window's lifetime into an
 * awaitable result. RunAsync creates the operation, shows the window, and starts the download from
 * the Loaded handler, so the progress bar exists before progress arrives. When the download ends,
 * the window closes and the task completes with the operation's result or exception. The cancel
 * button and the window's close request both go to the operation, and closing is refused until the
 * download has ended.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FenraTor.Infrastructure.Resources.I18N;

namespace FenraTor.Infrastructure.Controls.ApplicationUpdate
{
   public partial class UpdateProgressWindow : Window
   {
      private UpdateProgressOperation? _operation;

      public UpdateProgressWindow(string applicationName, string version)
      {
         InitializeComponent();
         Title = Strings.ResourceManager.GetString("ApplicationUpdateDownloadingTitle")!;
         DownloadText.Text = string.Format(Strings.ResourceManager.GetString("ApplicationUpdateDownloadingMessage")!, applicationName, version);
         CancelButton.Content = Strings.ResourceManager.GetString("ApplicationUpdateCancel")!;
      }

      /// <summary>
      /// Returns true when the download finished without cancellation, false when it was cancelled,
      /// and rethrows other failures. Shows the window; the download starts once it has loaded, and
      /// the window closes when the download ends.
      /// </summary>
      public async Task<bool> RunAsync(Func<IProgress<int>, CancellationToken, Task> download)
      {
         var completion = new TaskCompletionSource<bool>();
         using var operation = _operation = new UpdateProgressOperation();

         Loaded += async (_, _) =>
         {
            // Progress<T> posts reports to the UI thread it was created on, so the bar is set
            // directly; a report of 130 shows as 100 and -5 as 0.
            var progress = new Progress<int>(value => DownloadProgress.Value = Math.Clamp(value, 0, 100));

            try
            {
               var completed = await operation.RunAsync(token => download(progress, token));
               // The operation is already marked completed here, so the closing handler lets this
               // Close through before the task completes.
               Close();
               completion.TrySetResult(completed);
            }
            catch (Exception exception)
            {
               Close();
               completion.TrySetException(exception);
            }
         };

         Show();
         return await completion.Task;
      }

      private void CancelButton_OnClick(object sender, RoutedEventArgs e)
      {
         CancelButton.IsEnabled = false;
         _operation?.Cancel();
      }

      private void UpdateProgressWindow_OnClosing(object? sender, CancelEventArgs e)
      {
         if (_operation is not null && !_operation.RequestClose())
         {
            CancelButton.IsEnabled = false;
            e.Cancel = true;
         }
      }
   }
}
