// A modal window that runs work on a BackgroundWorker and shows its progress.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace FenraTor.Infrastructure.Controls.ProgressDialog
{
    /// <summary>
    /// RunWorkerThread blocks (modally) until the work ends; the work reports progress with
    /// ReportProgress(percent, text). An exception from the work ends up in Error.
    /// </summary>
    public class ProgressDialog : Window
    {
        private readonly TextBlock _text = new() { Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _status = new() { Margin = new Thickness(0, 0, 0, 8) };
        private readonly ProgressBar _progress = new() { Height = 18, Minimum = 0, Maximum = 100 };
        private bool _completed;

        public ProgressDialog()
        {
            Width = 400;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(_text);
            panel.Children.Add(_status);
            panel.Children.Add(_progress);
            Content = panel;
            // The window cannot be closed while the work runs.
            Closing += (_, e) => e.Cancel = !_completed;
        }

        public string DialogText
        {
            get => _text.Text;
            set { _text.Text = value; Title = value; }
        }

        public Exception Error { get; private set; }

        public object Result { get; private set; }

        public void RunWorkerThread(DoWorkEventHandler doWork) => RunWorkerThread(null, doWork);

        public void RunWorkerThread(object argument, DoWorkEventHandler doWork)
        {
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.DoWork += doWork;
            worker.ProgressChanged += (_, e) =>
            {
                _progress.Value = e.ProgressPercentage;
                if (e.UserState is string status) _status.Text = status;
            };
            worker.RunWorkerCompleted += (_, e) =>
            {
                Error = e.Error;
                if (e.Error == null && !e.Cancelled) Result = e.Result;
                _completed = true;
                Close();
            };
            Loaded += (_, _) => worker.RunWorkerAsync(argument);
            ShowDialog();
        }
    }
}
