using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
    /// <summary>
    /// Record types
    /// </summary>
    public enum RecordTypes
    {
        [DbEnumValue("PB")] // P.B., personal record
        Personal,

        [DbEnumValue("TR")] // Track Record
        Track,

        /// <summary>
        /// The two-letter codes are the stored values; changing one breaks existing rows.
        /// </summary>
        [DbEnumValue("NR")]
        National,

        [DbEnumValue("ER")] // European Record
        European,

        [DbEnumValue("WR")] // World Record
        World,

        [DbEnumValue("OR")] // Olympic Record
        Olympic,

        [DbEnumValue("SB")] // Season Best
        Season
    }
}
