/*
 * Chooses and owns the child view model that shows race information, based on the current timing
 * device and the distance type of the selected competition. The previous child is disposed
 * whenever the choice is made again and when this view model is disposed.
 */
using System;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.RaceController.Interfaces;

namespace FenraTor.RaceController.ViewModels
{
    public class RaceInfoViewModel : ViewModel, IDisposable
    {
        private readonly IFenraTorContext _appContext;
        private readonly RaceController.Interfaces.IRaceController _raceController;
        private readonly IClockResultsController _resultsController;
        private ViewModel? _contentViewModel;

        public RaceInfoViewModel(
            IFenraTorContext appContext,
            RaceController.Interfaces.IRaceController raceController,
            IClockResultsController resultsController
        )
        {
            _appContext = appContext;
            _raceController = raceController;
            _resultsController = resultsController;

            LoadContentViewModel();
        }

        public ViewModel? ContentViewModel
        {
            get => _contentViewModel;
            set => SetProperty(ref _contentViewModel, value);
        }

        public void Dispose()
        {
            (ContentViewModel as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Leaves ContentViewModel null when there is no timing device, for a mass start, or when
        /// no competition is selected, since a null distance type matches no case.
        /// </summary>
        public void LoadContentViewModel()
        {
            (ContentViewModel as IDisposable)?.Dispose();
            ContentViewModel = null;

            if (_appContext.TimingDevice == null)
            {
                return;
            }

            switch (_appContext.SelectedCompetition?.Distance.DistanceType)
            {
                case DistanceType.IndividualDistance:
                    // Individual distances show transponder details for a transponder device and
                    // the finish order for any other device type.
                    if (_appContext.TimingDevice.DeviceType == Port.Abstract.TimingDeviceType.Transponder)
                    {
                        ContentViewModel = new TransponderInfoViewModel(_appContext, _raceController, _resultsController);
                    }
                    else
                    {
                        ContentViewModel = new FinishOrderViewModel(_raceController);
                    }

                    break;

                case DistanceType.MassStart:
                    break;

                // Team distances always use the transponder view, whatever the device type.
                case DistanceType.TeamPursuit:
                case DistanceType.TeamRelay:
                case DistanceType.TeamSprint:
                    ContentViewModel = new TransponderInfoViewModel(_appContext, _raceController, _resultsController);
                    break;
            }
        }
    }
}
