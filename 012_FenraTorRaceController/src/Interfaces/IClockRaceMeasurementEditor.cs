/*
 * Takes an asynchronous operation as a delegate and returns a task for running it.
 */
using System;
using System.Threading.Tasks;

namespace FenraTor.RaceController.Interfaces
{
    public interface IClockRaceMeasurementEditor
    {
        Task EditMeasurementAsync(Func<Task> operation);
    }
}
