namespace FenraTor.RaceController.Interfaces
{
    /// <summary>
    /// A mass-start controller for elimination races, whose clock can be stopped and restarted.
    /// </summary>
    public interface IEliminationRaceController : IMassStartRaceController, IClockRaceRestartController
    {
    }
}
