/*
 * Shares the results controller's Results collection with the results list and sorts its default
 * view with ResultWrapperComparer. Live sorting re-sorts rows whenever a result's Status or Time
 * changes. The Show flags show cap number and sprint points for mass start and armband otherwise.
 */
using System.Collections.ObjectModel;
using System.Windows.Data;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.RaceController.Controllers.Models;
using FenraTor.RaceController.Interfaces;

namespace FenraTor.RaceController.ViewModels
{
    public class ResultListViewModel : ViewModel
    {
        private readonly IResultsController _resultsController;

        public delegate void RefreshResults();

        public ObservableCollection<ResultViewModel> Results { get; }

        public bool ShowCapNumber => _resultsController.IsMassStart;

        public bool ShowArmband => !_resultsController.IsMassStart;

        public bool ShowSprintPoints => _resultsController.IsMassStart;

        public ResultListViewModel(IResultsController resultsController)
        {
            _resultsController = resultsController;
            Results = resultsController.Results;

            // Settings on the default view apply to every binding that uses Results without its
            // own view.
            var defaultView = (ListCollectionView)CollectionViewSource.GetDefaultView(Results);
            defaultView.CustomSort = new ResultWrapperComparer(); 
            defaultView.LiveSortingProperties.Add(nameof(ResultViewModel.Status));
            defaultView.LiveSortingProperties.Add(nameof(ResultViewModel.Time));
            defaultView.IsLiveSorting = true;
        }
    }
}
