/*
 * Asks which lap a race restarts from. The dialog opens with a lap count and a suggested lap
 * clamped to the range 1 to LapCount. It shows a localized preview of how many laps are kept and
 * how many are left to go. It closes with OK and the chosen lap only while that lap lies in range;
 * cancelling returns no parameters.
 */
using System;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using FenraTor.RaceController.Resources.I18N;
using System.Resources;
using System.Globalization;

namespace FenraTor.RaceController.ViewModels.Dialogs
{
    public class RestartLapDialogViewModel : BindableBase, IDialogAware
    {
        private int? _restartLap;
        private readonly ResourceManager _rm = new ResourceManager(typeof(Strings));

        public RestartLapDialogViewModel()
        {
            PrepareCommand = new DelegateCommand(Prepare, IsValid);
            CancelCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
        }

        public string Title => _rm.GetString("RestartLapDialogTitle");

        public string Warning => _rm.GetString("RestartLapDialogWarning");

        public int LapCount { get; private set; }

        public int? RestartLap
        {
            get => _restartLap;
            // Changing the lap refreshes the preview text and re-evaluates whether Prepare may
            // run.
            set => SetProperty(ref _restartLap, value, () =>
            {
                RaisePropertyChanged(nameof(RestartPreview));
                PrepareCommand.RaiseCanExecuteChanged();
            });
        }

        public string RestartPreview
        {
            get
            {
                if (!IsValid()) return null;

                int nextLap = RestartLap!.Value;
                // With LapCount 10 and RestartLap 4, toGo is 7 and laps up to 3 are kept. Lap 1
                // keeps no laps, and lap 10 leaves exactly one lap to go.
                int toGo = LapCount - nextLap + 1;

                var ci = CultureInfo.CurrentCulture;
                string togo = toGo == 1
                    ? _rm.GetString("RestartPreviewOneLapToGo")
                    : string.Format(ci, _rm.GetString("RestartPreviewLapsToGo"), toGo);

                return nextLap == 1
                    ? string.Format(ci, _rm.GetString("RestartPreviewKeepNoLaps"), togo)
                    : string.Format(ci, _rm.GetString("RestartPreviewKeepThroughLap"), nextLap - 1, togo);
            }
        }

        public DelegateCommand PrepareCommand { get; }

        public DelegateCommand CancelCommand { get; }

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            LapCount = parameters.GetValue<int>("lapCount");
            // LapCount has a plain private setter, so its change is announced here by hand.
            RaisePropertyChanged(nameof(LapCount));

            // With 10 laps, a suggested lap of 15 becomes 10 and a suggested lap of 0 becomes 1.
            // With a lap count of 0 the suggestion becomes 1, which IsValid rejects.
            int suggested = Math.Max(1, Math.Min(LapCount, parameters.GetValue<int>("restartLap")));

            // SetProperty does not notify when the value is unchanged, but the preview also
            // depends on the LapCount that was just read, so it is refreshed explicitly here.
            if (RestartLap == suggested)
            {
                RaisePropertyChanged(nameof(RestartPreview));
            }
            else
            {
                RestartLap = suggested;
            }
        }

        /// <summary>
        /// A null lap fails the first pattern, so only values from 1 to LapCount are valid.
        /// </summary>
        private bool IsValid() => RestartLap is >= 1 && RestartLap <= LapCount;

        private void Prepare()
        {
            // The range is checked again before closing, so OK is never sent with an out-of-range
            // lap.
            if (!IsValid()) return;
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters
            {
                { "restartLap", RestartLap!.Value }
            }));
        }
    }
}
