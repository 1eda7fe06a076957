namespace FenraTor.Infrastructure.Services.Updates;

/// <summary>
/// Small startup boundary consumed by platform-specific bootstrappers and tests.
/// </summary>
public static class ApplicationUpdateStartup
{
    /// <summary>
    /// Applies a previously downloaded package, if any, and restarts the installed client.
    /// </summary>
    public static void ApplyPendingUpdateAndRestart(IApplicationUpdateClient client)
    {
        // Whether a downloaded package is pending, and what happens when none is, is decided by
        // the client.
        client.ApplyPendingUpdateAndRestart();
    }
}
