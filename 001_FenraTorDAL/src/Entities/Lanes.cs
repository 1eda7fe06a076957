using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
    /// <summary>
    /// Specifies rink side.
    /// </summary>
    public enum Lanes
    {
        [DbEnumValue("I")]
        Inner,

        [DbEnumValue("O")]
        Outer
    }
}
