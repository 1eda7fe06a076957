using System.Diagnostics;

namespace FenraTor.Infrastructure.Services;

/// <summary>
/// Creates the Windows shell description used to open a URL or a local file explicitly.
/// </summary>
public static class ShellLauncher
{
    public static ProcessStartInfo CreateStartInfo(string target)
    {
        // Shell execution lets Windows open URLs and files by association; .NET 8 defaults it to
        // false.
        return new ProcessStartInfo
        {
            FileName = target,
            UseShellExecute = true
        };
    }

    public static void Open(string target)
    {
        Process.Start(CreateStartInfo(target));
    }
}
