/*
 * Observable contract exposing a restart status, a preparing flag and a suggested restart lap,
 * with async stop and a prepare-restart operation that takes a lap number.
 */
using FenraTor.DAL.Entities;
using System.ComponentModel;
using System.Threading.Tasks;

namespace FenraTor.RaceController.Interfaces
{
    public interface IClockRaceRestartController : INotifyPropertyChanged
    {
        ClockRaceStatus RestartStatus { get; }

        bool IsPreparing { get; }

        int SuggestedRestartLap { get; }

        Task StopAsync();

        Task PrepareRestartAsync(int restartLap);
    }
}
