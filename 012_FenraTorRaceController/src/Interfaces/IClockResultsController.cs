/*
 * Observable contract over a collection of clock result rows, with async result calculation taking
 * a retry count that defaults to zero, a reload, a reset for one result, and a SetStatus that
 * returns a nullable status.
 */
using FenraTor.DAL.Abstract;
using FenraTor.RaceController.Controllers.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;

namespace FenraTor.RaceController.Interfaces
{
    public interface IClockResultsController : INotifyPropertyChanged
    {
        ObservableCollection<ClockResultViewModel> Results { get; }

        Task<int> CalculateResultsAsync(int retry = 0);

        void ReloadResults();

        Task ResetResultAsync(int resultId);

        ResultStatus? SetStatus(int resultId, ResultStatus status);
    }
}
