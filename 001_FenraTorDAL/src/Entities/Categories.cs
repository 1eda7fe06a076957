/*
 * Lists competition categories, each tagged through DbEnumValue with its one-letter storage code.
 */
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
    /// <summary>
    /// Specifies competition categories.
    /// </summary>
    public enum Categories
    {
        [DbEnumValue("M")]
        Men,

        [DbEnumValue("F")]
        Women,

        [DbEnumValue("X")]
        Mixed
    }
}
