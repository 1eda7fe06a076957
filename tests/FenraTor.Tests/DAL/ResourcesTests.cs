/*
 * Checks the data-layer assembly's embedded resources: the localized texts, the compressed model
 * snapshot stored with each migration, and the SQL scripts that migrations name. The newest
 * migration snapshot must match the model the context builds now, so a model change without a new
 * migration fails here.
 */
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using FenraTor.DAL;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Resources.I18N;
using FenraTor.DAL.Support;

namespace FenraTor.Tests.DAL;

public class ResourcesTests
{
    /// <summary>
    /// Every reflection scan in this class reads the assembly that holds SkatingDbContext.
    /// </summary>
    private static readonly System.Reflection.Assembly Dal = typeof(SkatingDbContext).Assembly;

    [Fact]
    public void Strings_give_english_texts_for_every_group()
    {
        var en = CultureInfo.GetCultureInfo("en");
        Assert.Equal("Netherlands", new Country("NED").ToString("en"));
        Assert.Equal("Groningen", Strings.ResourceManager.GetString("Region_NED_GR_Name", en));
        Assert.Equal("500 m", new Distance(Distance.ID_500).ToString("en"));
        Assert.Equal("Unknown rule", Strings.ResourceManager.GetString("Unknown Rule", en));
        Assert.All(DisqualificationRule.GetIsuRuleList(), r => Assert.False(string.IsNullOrEmpty(r.Description)));
        // Reads each static string property of Strings in the current culture and collects the
        // names of empty ones, so a failure lists them.
        Assert.Empty(typeof(Strings).GetProperties()
            .Where(p => p.PropertyType == typeof(string) && string.IsNullOrEmpty((string)p.GetValue(null)))
            .Select(p => p.Name));
    }

    [Fact]
    public void Every_migration_has_a_target_and_the_newest_is_the_current_model()
    {
        // Ordinal order of Id is taken as age order, so the last element is treated as the newest
        // migration.
        var migrations = Dal.GetTypes()
            .Where(t => !t.IsAbstract && typeof(IMigrationMetadata).IsAssignableFrom(t))
            .Select(t => (IMigrationMetadata)Activator.CreateInstance(t))
            .OrderBy(m => m.Id, StringComparer.Ordinal).ToList();
        // Decompressing every Target also fails the test if any snapshot is not valid base64 gzip
        // XML.
        var targets = migrations.Select(m => Decompress(m.Target)).ToList();

        // The provider and its manifest token are given directly, so the model is built for that
        // SQL Server target.
        var info = new DbContextInfo(typeof(SkatingDbContext), new DbProviderInfo("System.Data.SqlClient", "2008"));
        using var context = info.CreateInstance();
        var edmx = new StringWriter();
        // The writer is disposed before edmx is read so that its output is flushed.
        using (var writer = XmlWriter.Create(edmx)) EdmxWriter.WriteEdmx(context, writer);

        // Compares the root elements structurally against the last, newest snapshot.
        Assert.True(XNode.DeepEquals(XDocument.Parse(edmx.ToString()).Root, targets[^1].Root),
            "The newest migration's Target differs from the model: regenerate Migrations/Target.resx.");
    }

    [Fact]
    public void Every_script_the_migrations_name_is_embedded()
    {
        // SqlResource throws while building the operations when the named script is not embedded.
        var missing = new List<string>();
        // Up and Down each run on a fresh instance so that operations from one do not mix with the
        // other. Exceptions other than the two caught ones fail the test.
        foreach (var type in Dal.GetTypes().Where(t => !t.IsAbstract && typeof(DbMigration).IsAssignableFrom(t)))
            foreach (var step in new Action<DbMigration>[] { m => m.Up(), m => m.Down() })
                try { step((DbMigration)Activator.CreateInstance(type)); }
                catch (ArgumentException e) when (e.Message.Contains("embedded resource")) { missing.Add(e.Message); }
                catch (NotSupportedException) { } // a Down that refuses to run
        Assert.Empty(missing);
    }

    private static XDocument Decompress(string target)
    {
        // A Target holds base64 text of gzip-compressed EDMX XML.
        using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(target)), CompressionMode.Decompress);
        return XDocument.Load(gzip);
    }
}
