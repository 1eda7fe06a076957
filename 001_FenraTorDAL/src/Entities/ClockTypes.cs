/*
 * Lists race clock kinds, each tagged through DbEnumValue with a one-letter storage code.
 */
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
    /// <summary>
    /// Enum of race clock types
    /// </summary>
    public enum ClockTypes
    {
        [DbEnumValue("O")]
        Optical,

        [DbEnumValue("T")]
        Transponder,

        [DbEnumValue("P")]
        Photofinish,

        [DbEnumValue("C")]
        Competition,

        [DbEnumValue("M")]
        Manual,

        /// <summary>
        /// Unkown carries an empty code rather than a letter.
        /// </summary>
        [DbEnumValue("")]
        Unkown
    }
}
