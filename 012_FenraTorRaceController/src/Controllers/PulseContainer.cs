/*
 * Holds a race lap together with a race, as returned by the passing and intermediate pulse
 * handlers; the base controller persists that lap.
 */
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;
using FenraTor.RaceController.Support;

namespace FenraTor.RaceController.Controllers
{
  public class PulseContainer
  {
    public PulseContainer(RaceLap raceLap, IRace race)
    {
      RaceLap = raceLap;
      Race = race;
    }

    public RaceLap RaceLap { get; }

    public IRace Race { get; }
  }
}
