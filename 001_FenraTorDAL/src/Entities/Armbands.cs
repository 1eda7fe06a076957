using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
    /// <summary>
    /// Represents an athlete's armband (used as a tie-breaker or identifier).
    /// </summary>
    public enum Armbands
    {
        White,
        Red,
        Yellow,
        Blue,
        Purple,
        Green
    }
}
