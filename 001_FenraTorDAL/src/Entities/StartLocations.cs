using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
    /// <summary>
    /// Specifies 1000m races rink start location.
    /// </summary>
    public enum StartLocations
    {
        [DbEnumValue("start")]
        Start1000M,

        [DbEnumValue("finish")]
        Finish1000M
    }
}
