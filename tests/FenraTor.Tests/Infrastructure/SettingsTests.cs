/*
 * Tests settings persistence in two forms. The application context writes its own keys and a
 * subclass key to a JSON file, reads them back, and falls back to defaults on an unreadable file.
 * CSInitializer reads, validates and rewrites the FenraTor connection string in an XML config
 * file. Each test works inside a temporary folder that is deleted in Dispose.
 */
using System.Globalization;
using FenraTor.Infrastructure.Support;

namespace FenraTor.Tests.Infrastructure;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("fenrator-settings").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void AppContext_SavesBaseAndSubclassSettings_AndLoadsThemBack()
    {
        // The sub folder does not exist yet, so saving must create the file's directory.
        var file = Path.Combine(_folder, "sub", "settings.json");
        // The finally block puts this culture back as both the current and the default UI culture,
        // because setting CultureInfo on the context changes them.
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            using (var context = new SettingsContext(file))
            {
                context.LapTimePrecision = 3;
                context.CultureInfo = CultureInfo.GetCultureInfo("nl-NL");
                context.Extra = "value";
                // Flushing writes any pending save before the context is disposed, so the reload
                // sees all three values.
                context.FlushPendingSettings();
            }

            using var reloaded = new SettingsContext(file);
            Assert.Equal(3, reloaded.LapTimePrecision);
            Assert.Equal("nl-NL", reloaded.CultureInfo.Name);
            Assert.Equal("value", reloaded.Extra);
            // No event was selected before saving, and none comes back after reloading.
            Assert.Null(reloaded.SelectedEvent);
        }
        finally
        {
            CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
    }

    [Fact]
    public void AppContext_UnreadableFile_StartsWithDefaults()
    {
        var file = Path.Combine(_folder, "settings.json");
        // Malformed JSON must not throw: LapTimePrecision falls back to 2 and the subclass key to
        // null.
        File.WriteAllText(file, "{ not json");

        using var context = new SettingsContext(file);

        Assert.Equal(2, context.LapTimePrecision);
        Assert.Null(context.Extra);
    }

    [Fact]
    public void CSInitializer_ReadsTheFenraTorEntryOfAConfigFile()
    {
        var file = Path.Combine(_folder, "app.config");
        // A differently named entry comes first, so the lookup must go by the FenraTor name and
        // not take the first entry.
        File.WriteAllText(file, """
            <configuration><connectionStrings>
              <add name="Other" connectionString="Data Source=elsewhere" />
              <add name="FenraTor" connectionString="Data Source=127.0.0.1;Initial Catalog=Skating;Integrated Security=true" />
            </connectionStrings></configuration>
            """);

        Assert.True(CSInitializer.HasValidConnectionString(file));
        Assert.Equal("Data Source=127.0.0.1;Initial Catalog=Skating;Integrated Security=true", CSInitializer.Load(file));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("<configuration />")]
    [InlineData("<configuration><connectionStrings><add name=\"FenraTor\" connectionString=\"Initial Catalog=Skating\" /></connectionStrings></configuration>")]
    [InlineData("<configuration><connectionStrings><add name=\"FenraTor\" connectionString=\"nonsense\" /></connectionStrings></configuration>")]
    [InlineData("<configuration><connectionStrings>")]
    public void CSInitializer_MissingOrUnusableEntry_IsNotValid(string content)
    {
        var file = Path.Combine(_folder, "app.config");
        if (content != null) File.WriteAllText(file, content);

        Assert.False(CSInitializer.HasValidConnectionString(file));
    }

    [Fact]
    public void CSInitializer_SavedConnectionString_IsReadBackAndKeepsOtherContent()
    {
        var file = Path.Combine(_folder, "app.config");
        File.WriteAllText(file, "<configuration><appSettings /></configuration>");

        // Saving twice leaves Load returning the second value, and the appSettings element written
        // beforehand survives both saves.
        CSInitializer.Save(file, "Data Source=127.0.0.1;Initial Catalog=A");
        CSInitializer.Save(file, "Data Source=127.0.0.1;Initial Catalog=B");

        Assert.Equal("Data Source=127.0.0.1;Initial Catalog=B", CSInitializer.Load(file));
        Assert.Contains("<appSettings", File.ReadAllText(file));
    }
}
