/*
 * Checks that FenraTorContext, built on an in-memory database, saves its own settings and reads
 * them back, and that keys missing from the file load the field defaults. The settings land in the
 * redirected roaming folder. These tests share the TempAppData collection, so they do not run at
 * the same time as other tests writing there.
 */
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Services;
using FenraTor.Tests.DAL;

namespace FenraTor.Tests.Main;

[Collection(nameof(TempAppData))]
public class FenraTorContextTests
{
    private static FenraTorContext NewContext()
    {
        // Stops before any settings file is written if the redirection did not take effect.
        TempAppData.AssertRedirected();
        return new FenraTorContext(new MemoryDbContext(), null);
    }

    [Fact]
    public void Settings_AreSavedAndReadBack()
    {
        using (var context = NewContext())
        {
            context.Theme = ApplicationTheme.Dark;
            context.PassingSoundEffect = false;
            context.FinalLapSoundEffect = false;
            context.TransponderIndicatorTimeOut = 30;
            context.ApiServerHost = "localhost";
            context.LastStartNumber = 7;
            context.IsMasterClock = true;
            // Flushing writes pending changes before dispose, so the next context reads them.
            context.FlushPendingSettings();
        }

        using var reloaded = NewContext();
        Assert.Equal(ApplicationTheme.Dark, reloaded.Theme);
        Assert.False(reloaded.PassingSoundEffect);
        // StartSoundEffect was never changed, so it keeps its default of true.
        Assert.True(reloaded.StartSoundEffect);
        Assert.False(reloaded.FinalLapSoundEffect);
        Assert.Equal(30, reloaded.TransponderIndicatorTimeOut);
        Assert.Equal("localhost", reloaded.ApiServerHost);
        Assert.Equal(7, reloaded.LastStartNumber);
        Assert.True(reloaded.IsMasterClock);
        // ApplicationClock was never set, so it comes back null.
        Assert.Null(reloaded.ApplicationClock);
    }

    [Fact]
    public void MissingKeys_LoadTheFieldDefaults()
    {
        string file;
        // The first context only supplies the settings path, which is then overwritten with a file
        // holding just Theme.
        using (var context = NewContext()) file = context.SettingsFilePath;
        File.WriteAllText(file, """{ "Theme": "Dark" }""");

        using var loaded = NewContext();

        Assert.Equal(ApplicationTheme.Dark, loaded.Theme);
        Assert.True(loaded.PassingSoundEffect && loaded.StartSoundEffect && loaded.FinalLapSoundEffect);
        // 60 is the timeout loaded when the key is absent.
        Assert.Equal(60, loaded.TransponderIndicatorTimeOut);
    }
}
