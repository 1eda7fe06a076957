using System.Runtime.CompilerServices;

namespace FenraTor.Tests.Main;

/// <summary>
/// Points the roaming folder (SpecialFolder.ApplicationData, $XDG_CONFIG_HOME on Linux) at a temp folder before any
/// test runs, so 007's licence file and settings never touch the user's own folder. Tests that write there share
/// this collection, so they run one after another.
/// </summary>
[CollectionDefinition(nameof(TempAppData))]
public static class TempAppData
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("fenrator-appdata").FullName;

    [ModuleInitializer]
    internal static void Redirect()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        };
    }

    /// <summary>Fails (before anything is written) where the redirection does not hold, e.g. on Windows.</summary>
    public static void AssertRedirected() =>
        Assert.StartsWith(Folder, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
}
