/*
 * Single-method contract for setting up the race view.
 */
namespace FenraTor.RaceController.Services
{
    public interface IRaceViewManager
    {
        void SetupRaceView();
    }
}
