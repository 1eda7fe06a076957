/*
 * Entry point: Velopack's startup handling runs first, then a session-local named mutex turns away
 * a second copy with a message, and any pending update is applied before the WPF App is built and
 * run.
 */
using System.Windows;
using FenraTor.Infrastructure.Services.Updates;
using FenraTor.Resources.I18N;
using FenraTor.Startup;
using Velopack;

namespace FenraTor
{
    internal static class Program
    {
        [System.STAThread]
        public static void Main()
        {
            VelopackApp.Build().Run();

            // Held until Main returns, which is after app.Run ends.
            using var instanceGuard = SingleInstanceGuard.TryAcquire("Local\\FenraTor.SingleInstance");
            if (instanceGuard is null)
            {
                MessageBox.Show(
                    Strings.ResourceManager.GetString("AlreadyRunningMessage"),
                    "FenraTor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            ApplicationUpdateStartup.ApplyPendingUpdateAndRestart(new VelopackUpdateClient(UpdateConfiguration.Create()));

            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
