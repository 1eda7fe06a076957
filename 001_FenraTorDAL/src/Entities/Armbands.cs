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
        Green,

        // Appended for the race controller (012): no armband (mass start) and the 100 m warm-up lane.
        None,
        BlueGirl,
        RedBoy
    }
}
