using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using System.Linq;
using System.Resources;
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
  /// <summary>
  /// A region of a country, mapped like Country as a complex type. Identifier is stored in the
  /// owning table's "Region" column as COUNTRY_REGION, for example "NED_GR".
  /// </summary>
  [ComplexType]
  public class Region
  {
    private static readonly ResourceManager ResourceManager = new ResourceManager(typeof(Strings));

    public Region()
    {
      Identifier = "";
    }

    public Region(string identifier)
    {
      Identifier = identifier;
    }

    public string Identifier { get; private set; }

    /// <summary>
    /// The region part of the identifier, for example "GR" for "NED_GR".
    /// </summary>
    public string Code => Identifier?.Substring(Identifier.IndexOf('_') + 1);

    public string Name => ResourceManager.GetString("Region_" + Identifier + "_Name");

    public override string ToString()
    {
      return Name;
    }

    public static IEnumerable<Region> All()
    {
      return typeof(Strings).GetProperties()
        .Where(p => p.Name.StartsWith("Region_") && p.Name.EndsWith("_Name"))
        .Select(p => new Region(p.Name.Substring(7, p.Name.Length - 12)));
    }

    public override bool Equals(object obj)
    {
      return obj is Region region && Identifier == region.Identifier;
    }

    public override int GetHashCode()
    {
      return Identifier != null ? Identifier.GetHashCode() : 0;
    }

    internal class Configuration : ComplexTypeConfiguration<Region>
    {
      public Configuration()
      {
        Property(x => x.Identifier).HasMaxLength(16).HasColumnName("Region");
        Ignore(x => x.Code);
        Ignore(x => x.Name);
      }
    }
  }
}
