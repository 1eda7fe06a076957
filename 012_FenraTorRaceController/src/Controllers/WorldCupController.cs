/*
 * Declares an internal controller with only an empty parameterless constructor.
 */
namespace FenraTor.RaceController.Controllers
{
    internal class WorldCupController
    {
        public WorldCupController()
        {
        }
    }
}
