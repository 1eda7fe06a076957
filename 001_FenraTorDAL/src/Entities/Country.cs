/*
 * Holds a country as a code embedded in other entities and stored in a column named Country.
 * Display names come from the Strings resources under keys of the form Country_<code>_Name, in
 * either the current UI culture or a named culture. Two fixed code lists feed the static
 * enumerations, and equality and hashing depend on the code alone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using System.Globalization;
using System.Linq;
using System.Resources;
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
  [ComplexType]
  public class Country
  {
    private static readonly ResourceManager ResourceManager = new ResourceManager(typeof(Strings));

    /// <summary>
    /// The entries after the alphabetical block also appear in IsuCountries.
    /// </summary>
    private static readonly string[] Countries =
      [
        "AFG", "ALB", "ALG", "AND", "ANG", "ANT", "ARG", "ARM", "ARU", "ASA", "AUS", "AUT", "AZE", "BAH", "BAN",
        "BAR", "BDI", "BEL", "BEN", "BER", "BHU", "BIH", "BIZ", "BLR", "BOL", "BOT", "BRA", "BRN", "BRU", "BUL",
        "BUR", "CAF", "CAM", "CAN", "CAY", "CGO", "CHA", "CHI", "CHN", "CIV", "CMR", "COD", "COK", "COL", "COM",
        "CPV", "CRC", "CRO", "CUB", "CYP", "CZE", "DEN", "DJI", "DMA", "DOM", "ECU", "EGY", "ERI", "ESA", "ESP",
        "EST", "ETH", "FIJ", "FIN", "FRA", "FSM", "GAB", "GAM", "GBR", "GBS", "GEO", "GEQ", "GER", "GHA", "GRE",
        "GRN", "GUA", "GUI", "GUM", "GUY", "HAI", "HKG", "HON", "HUN", "INA", "IND", "IRI", "IRL", "IRQ", "ISL",
        "ISR", "ISV", "ITA", "IVB", "JAM", "JOR", "JPN", "KAZ", "KEN", "KGZ", "KIR", "KOR", "KSA", "KUW", "LAO",
        "LAT", "LBA", "LBR", "LCA", "LES", "LIB", "LIE", "LTU", "LUX", "MAD", "MAR", "MAS", "MAW", "MDA", "MDV",
        "MEX", "MGL", "MHL", "MKD", "MLI", "MLT", "MNE", "MON", "MOZ", "MRI", "MTN", "MYA", "NAM", "NCA", "NED",
        "NEP", "NGR", "NIG", "NOR", "NRU", "NZL", "OMA", "PAK", "PAN", "PAR", "PER", "PHI", "PLE", "PLW", "PNG",
        "POL", "POR", "PRK", "PUR", "QAT", "ROU", "RSA", "RUS", "RWA", "SAM", "SEN", "SEY", "SGP", "SKN", "SLE",
        "SLO", "SMR", "SOL", "SOM", "SRB", "SRI", "STP", "SUD", "SUI", "SUR", "SVK", "SWE", "SWZ", "SYR", "TAN",
        "TGA", "THA", "TJK", "TKM", "TLS", "TOG", "TPE", "TTO", "TUN", "TUR", "TUV", "UAE", "UGA", "UKR", "URU",
        "USA", "UZB", "VAN", "VEN", "VIE", "VIN", "YEM", "ZAM", "ZIM",

        "RSU",
        "AIN", "AIN1", "AIN2"
      ];

    /// <summary>
    /// All puts these first, and AllIsuCountries returns them alone, in this order.
    /// </summary>
    private static readonly string[] IsuCountries =
      [
        "ARG", "AUS", "AUT", "BEL", "BIH", "BLR", "BUL", "CAN", "CHN", "CRO", "CZE", "DEN", "ESP", "EST", "FIN",
        "FRA", "GBR", "GER", "GRE", "HKG", "HUN", "INA", "IND", "ISR", "ITA", "JPN", "KAZ", "KOR", "LAT", "LTU",
        "LUX", "MAS", "MGL", "NED", "NOR", "NZL", "PHI", "POL", "PRK", "QAT", "ROU", "RSA", "RUS", "SLO", "SRB",
        "SUI", "SVK", "SWE", "THA", "TPE", "TUR", "UKR", "USA", "UZB",
        "RSU",
        "AIN", "AIN1", "AIN2"
      ];

    public Country()
    {
      // Keeps Code non-null for instances created without a code.
      Code = "";
    }

    public Country(string code)
    {
      Code = code;
    }

    public string Code { get; private set; }

    /// <summary>
    /// Code NOR looks up Country_NOR_Name. A code with no resource entry gives null.
    /// </summary>
    public string Name => ResourceManager.GetString("Country_" + Code + "_Name");

    public string ExtendedName => Code + " | " + Name;

    public override string ToString()
    {
      return Name;
    }

    public string ToString(string language)
    {
      // An unknown culture name makes the CultureInfo constructor throw.
      return ResourceManager.GetString("Country_" + Code + "_Name", new CultureInfo(language));
    }

    /// <summary>
    /// ISU codes come first in their own order. Except then adds the remaining codes and drops
    /// those already present, so RSU appears only once. Each enumeration creates new Country
    /// instances.
    /// </summary>
    public static IEnumerable<Country> All()
    {
      var countryList = IsuCountries.ToList();
      countryList.AddRange(Countries.Except(IsuCountries));

      return countryList.Select(code => new Country(code));
    }

    public static IEnumerable<Country> AllIsuCountries()
    {
      return IsuCountries.Select(code => new Country(code));
    }

    public override bool Equals(object obj)
    {
      var country = obj as Country;
      if (country == null)
      {
        return false;
      }

      // string.Equals compares ordinally, so "nor" and "NOR" are different countries.
      return Code.Equals(country.Code);
    }

    protected bool Equals(Country other)
    {
      return Code.Equals(other.Code);
    }

    public override int GetHashCode()
    {
      // Hashes only Code, so countries that are equal share a hash.
      return (Code != null ? Code.GetHashCode() : 0);
    }

    internal class Configuration : ComplexTypeConfiguration<Country>
    {
      public Configuration()
      {
        // Four characters fit the longest codes, such as AIN1. Variable length avoids padding the
        // three-letter codes.
        Property(x => x.Code).IsRequired().HasMaxLength(4).IsVariableLength();
        Property(x => x.Code).HasColumnName("Country");
        // Both names are resolved from resources at run time, so neither has a column.
        Ignore(x => x.ExtendedName);
        Ignore(x => x.Name);
      }
    }
  }
}
