/*
 * Lets Velopack handle its startup hooks first, then applies any pending update, which may restart
 * the process, before running the WPF App on an STA thread.
 */
using System;
using System.IO;
using System.Windows;
using FenraTor.Infrastructure.Services.Updates;
using Velopack;

namespace FenraTor.Scoreboard
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            VelopackApp.Build().Run();
            ApplicationUpdateStartup.ApplyPendingUpdateAndRestart(new VelopackUpdateClient(UpdateConfiguration.Create()));

            var app = new App();
            app.Run();
        }
    }
}
