/*
 * Lists genders, each tagged through DbEnumValue with a one-letter storage code.
 */
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
    /// <summary>
    /// Specifies genders.
    /// </summary>
    public enum Genders
    {
        [DbEnumValue("M")]
        Male,

        [DbEnumValue("F")]
        Female
    }
}
