/*
 * Takes a pulse type and returns a long value for the captured pulse.
 */
using FenraTor.DAL.Entities;

namespace FenraTor.RaceController.Interfaces
{
    public interface IClockRacePulseAdmission
    {
        long CapturePulse(PulseTypes type);
    }
}
