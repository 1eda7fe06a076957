using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
    /// <summary>
    /// Specifies event types used when organizing skating events.
    /// </summary>
    public enum EventTypes
    {
        /// <summary>
        /// The lowercase dashed code is what gets stored, not the enum name.
        /// </summary>
        [DbEnumValue("all-round")]
        AllRound,

        [DbEnumValue("single-distance")]
        SingleDistance,

        [DbEnumValue("sprint")]
        Sprint,

        [DbEnumValue("world-cup")]
        WorldCup,

        [DbEnumValue("junior-world-cup")]
        JuniorWorldCup,
    }
}
