/*
 * Checks for, downloads and applies an application update so that a blocked startup can recover.
 * Returning true tells the caller to quit.
 */
using Velopack;
using Microsoft.Extensions.Logging;
using FenraTor.Infrastructure.Resources.I18N;

namespace FenraTor.Infrastructure.Services.Updates;

public sealed class DatabaseUpdateRecoveryService(ApplicationUpdateOptions options, IApplicationUpdateClient client)
{
    public async Task<bool> UpdateAsync(IProgress<string> progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!client.IsInstalled)
            throw new InvalidOperationException(string.Format(Strings.ResourceManager.GetString("ApplicationUpdateNotInstalled"), options.ApplicationName));

        var release = await client.CheckForUpdatesAsync(cancellationToken);
        // No newer release means there is nothing to apply, so this returns false.
        if (release is null)
            return false;

        var message = string.Format(Strings.ResourceManager.GetString("ApplicationUpdateDownloadingMessage"), options.ApplicationName, release.Version);
        progress?.Report(message);
        // Each download percentage is appended to the same message, for example the message
        // followed by 40%.
        await client.DownloadAsync(release, value => progress?.Report($"{message} {value}%"), cancellationToken);
        // This is the last point where cancellation is honoured, since applying restarts and takes
        // no token.
        cancellationToken.ThrowIfCancellationRequested();
        client.ApplyAndRestart(release);
        return true;
    }
}
