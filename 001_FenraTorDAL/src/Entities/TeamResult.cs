/*
 * TeamResult stores a team's armband as an integer column and derives the start side from that
 * value's parity. The side is exposed both as a StartLocations value and as a one-letter code, and
 * its display text comes from localized resources. It shares the Result table under the
 * Discriminator value team.
 */
namespace FenraTor.DAL.Entities
{
    using System.Resources;
    using System.Data.Entity.ModelConfiguration;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Represents the result of a team competitor in a competition
    /// </summary>
    public class TeamResult : Result
    {
        #region Properties

        public static StartLocations GetStartLocation(Armbands armband)
        {
            // Adds one to the armband and takes the remainder mod 2: an armband whose integer
            // value is 2 gives 1, and a value of 3 gives 0.
            var result = (StartLocations)((int)(armband + 1) % 2);
            return result;
        }

        public static string GetStartLocationDisplay(StartLocations startLocation)
        {
            // Only Finish1000M gets the finish text; every other location falls back to the start
            // text.
            if (startLocation == StartLocations.Finish1000M)
            {
                return _rm.GetString("FinishDisplayValue");
            }
            return _rm.GetString("StartDisplayValue");
        }

        public int ArmbandDbValue { get; private set; }
        public StartLocations StartLocation
        {
            get
            {
                return TeamResult.GetStartLocation(Armband);
            }
        }

        public Armbands Armband
        {
            get
            {
                return (Armbands) ArmbandDbValue;
            }
            set => ArmbandDbValue = (int) value;
        }

        public string StartLocationShort
        {
            get
            {
                // Same parity as GetStartLocation: value 2 gives 1 and returns F, while value 3
                // gives 0 and returns S.
                int armbandStartLocation = (ArmbandDbValue + 1) % 2;
                if (armbandStartLocation != 0)
                {
                    return "F";
                }

                return "S";
            }
        }

        public string StartLocationDisplay
        {
            get
            {
                return GetStartLocationDisplay(StartLocation);
            }
        }
        #endregion Properties

        /// <summary>
        /// ResourceManager.GetString looks up names for the current UI culture.
        /// </summary>
        private static readonly ResourceManager _rm = new ResourceManager(typeof(Resources.I18N.Strings));

        public TeamResult()
        {

        }
        internal class Configuration : EntityTypeConfiguration<TeamResult>
        {
            public Configuration()
            {
                Property(m => m.ArmbandDbValue).HasColumnName("Armband");
                // Only ArmbandDbValue is persisted, as the Armband column; both derived properties
                // are ignored.
                Ignore(t => t.StartLocation);
                Ignore(t => t.Armband);
                Map(m => m.Requires("Discriminator").HasValue("team"));
            }
        }
    }
}
