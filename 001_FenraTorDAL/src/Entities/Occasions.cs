using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
    /// <summary>
    /// Enum which represents Occasions, for clarification on when it happened under the race
    /// </summary>
    public enum Occasions
    {
        // modify this list with caution!!
        // Enum value is used as JSON identifier inside the JSON string

        [DbEnumValue("start")]
        Start,

        [DbEnumValue("repair")]
        IceRepair,

        [DbEnumValue("cleaning")]
        IceCleaning,

        [DbEnumValue("interval")]
        Interval,

        [DbEnumValue("end")]
        End
    }
}
