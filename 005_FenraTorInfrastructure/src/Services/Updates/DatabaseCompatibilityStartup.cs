/*
 * Decides at startup whether the application may run against the configured database. When the
 * database holds migrations this build does not know, it blocks startup and offers an update
 * instead.
 */
using System.Windows;
using Microsoft.Extensions.Logging;
using FenraTor.DAL;
using FenraTor.Infrastructure.Controls.ApplicationUpdate;
using FenraTor.Infrastructure.Support;

namespace FenraTor.Infrastructure.Services.Updates;

public static class DatabaseCompatibilityStartup
{
    public static bool CanStart(string configFile, ApplicationUpdateOptions options, ILogger logger)
    {
        // Without a valid connection string there is nothing to check, so startup proceeds.
        if (!CSInitializer.HasValidConnectionString(configFile))
            return true;

        var unknown = DatabaseCompatibility.GetUnknownMigrations(CSInitializer.Load(configFile));
        if (unknown.Count == 0)
            return true;

        logger.LogWarning("Application startup blocked: database contains {Count} unknown migrations", unknown.Count);
        var window = new DatabaseUpdateRequiredWindow();
        var updater = new DatabaseUpdateRecoveryService(options, new VelopackUpdateClient(options));
        window.DataContext = new DatabaseUpdateRecoveryViewModel(
            progress => updater.UpdateAsync(progress, CancellationToken.None),
            window.Close,
            error => logger.LogError(error, "Database compatibility recovery update failed"));
        window.ShowDialog();
        // Startup is refused whether or not the recovery update succeeded.
        return false;
    }
}
