/*
 * Result row that adds laps, a source clock name with its details, and sprint points to the base
 * row. Reset clears these before the base fields; Laps is cleared without a null check, so it must
 * be set first.
 */
using FenraTor.DAL.Entities;
using System.Collections.Generic;

namespace FenraTor.RaceController.Controllers.Models
{
    public class ResultViewModel : BaseResultViewModel
    {
        private int? _sprintPoints;
        private string? _sourceClock;
        private Clock? _sourceClockDetails;

        public ICollection<Lap> Laps { get; set; }

        public string? SourceClock
        {
            get => _sourceClock;
            set => SetProperty(ref _sourceClock, value);
        }

        public Clock? SourceClockDetails
        {
            get => _sourceClockDetails;
            set => SetProperty(ref _sourceClockDetails, value);
        }

        public override void Reset()
        {
            Laps.Clear();
            SourceClock = null;
            SourceClockDetails = null;
            SprintPoints = null;
            base.Reset();
        }

        public int? SprintPoints
        {
            get => _sprintPoints;
            set => SetProperty(ref _sprintPoints, value);
        }
    }
}
