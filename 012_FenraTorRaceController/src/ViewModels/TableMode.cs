/*
 * Chooses whether a table shows passings or laps.
 */
namespace FenraTor.RaceController.ViewModels
{
    public enum TableMode 
    {
        Passings,
        Laps
    }
}
