/*
 * Declares starting an automatic check and running a check in Automatic or Manual mode.
 */
namespace FenraTor.Infrastructure.Services.Updates;

public interface IApplicationUpdateService
{
    void StartAutomaticCheck();
    Task CheckForUpdatesAsync(UpdateCheckMode mode, CancellationToken cancellationToken = default);
}

public enum UpdateCheckMode { Automatic, Manual }
