/*
 * Result row for a clock-timed race, adding team members, clock laps, a notes flag, an operator
 * status and a transponder indicator to the base row. TransponderDetected is worked out at read
 * time from the last transponder passing and a timeout in seconds. Setting a passing raises its
 * change, and HandleTransponderInfo either stamps the current time or, given null, only raises the
 * change so an old indicator is re-read as off.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace FenraTor.RaceController.Controllers.Models
{
    public class ClockResultViewModel : BaseResultViewModel
    {
        private DateTimeOffset? _lastTransponderPassing;
        private bool _hasNotes;

        public IList<TeamMember> Members { get; set; } = new List<TeamMember>();

        public override string StatusString
        {
            get => base.StatusString;
            set
            {
                // For the "MS_ELIM" distance the code is also kept as OperatorStatus; "(none)" or
                // an unknown code sets it to null, and an unknown code then still throws in the
                // base setter.
                if (Distance?.DistanceId == "MS_ELIM")
                {
                    OperatorStatus = value switch
                    {
                        "ELM" => ResultStatus.Eliminated,
                        "DQ" => ResultStatus.Disqualified,
                        "DNF" => ResultStatus.DidNotFinish,
                        "DNS" => ResultStatus.DidNotStart,
                        "WDR" => ResultStatus.Withdrawn,
                        _ => null,
                    };
                }
                base.StatusString = value;
            }
        }

        public int ClockResultId { get; set; }

        public ResultStatus? OperatorStatus { get; set; }

        public ObservableCollection<RaceLap> ClockLaps { get; set; }

        public int TransponderIndicatorTimeOut { get; set; }

        public bool HasNotes
        {
            get => _hasNotes;
            set => SetProperty(ref _hasNotes, value);
        }

        public override void Reset()
        {
            // ClockLaps is cleared without a null check, so it must be assigned before Reset is
            // called.
            OperatorStatus = null;
            base.Reset();
            ClockLaps.Clear();
        }

        public DateTimeOffset? LastTransponderPassing
        {
            get => _lastTransponderPassing;
            set => SetProperty(ref _lastTransponderPassing, value, () => RaisePropertyChanged(nameof(TransponderDetected)));
        }

        /// <summary>
        /// Example: with a 5 second timeout, a passing 3 seconds ago reads true and one 6 seconds
        /// ago reads false.
        /// </summary>
        public bool TransponderDetected =>
            LastTransponderPassing.HasValue
            && DateTimeOffset.Now - LastTransponderPassing.Value < TimeSpan.FromSeconds(TransponderIndicatorTimeOut);

        public void HandleTransponderInfo(TransponderInfo? info)
        {
            if (info == null)
            {
                RaisePropertyChanged(nameof(TransponderDetected));
                return;
            }
            LastTransponderPassing = DateTimeOffset.Now;
        }
    }
}
