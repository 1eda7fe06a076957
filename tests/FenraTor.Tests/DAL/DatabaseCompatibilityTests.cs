/*
 * Checks that unknown migration ids come back once each in ordinal order, that empty input gives
 * an empty list and that null input throws.
 */
using FenraTor.DAL;

namespace FenraTor.Tests.DAL;

public class DatabaseCompatibilityTests
{
    [Fact]
    public void UnknownMigrationsAreListedOnceInOrdinalOrder()
    {
        var unknown = DatabaseCompatibility.FindUnknownMigrations(new[]
        {
            "202609191423396_AddEliminatedResultStatus", "201511081528274_Initialize",
            "zz_FromNewerBuild", "201511081528274_initialize", "zz_FromNewerBuild", "AA_Other",
        });

        // The lowercase _initialize variant is reported while the other casing is not, so matching
        // is case-sensitive; in ordinal order digits sort before AA, and AA before zz.
        Assert.Equal(new[] { "201511081528274_initialize", "AA_Other", "zz_FromNewerBuild" }, unknown);
        Assert.Empty(DatabaseCompatibility.FindUnknownMigrations(Array.Empty<string>()));
        Assert.Throws<ArgumentNullException>(() => DatabaseCompatibility.FindUnknownMigrations(null));
    }
}
