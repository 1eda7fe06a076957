/*
 * Wraps a Competition for a selectable list. The display properties read straight from the wrapped
 * entity on each access. Only Selected keeps its own state, and it raises change notification
 * through SetProperty.
 */
using System;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;

namespace FenraTor.ImportExport.Support
{
    public class SyncCompetition : ViewModel
    {
        private bool _selected;

        public SyncCompetition(Competition competition)
        {
            Competition = competition;
        }

        public string Title => Competition.Name;
        public Categories Category => Competition.Category;
        public Divisions? Division => Competition.Division;
        public int ScheduleNumber => Competition.ScheduleNumber;
        public DateTime Start => Competition.ScheduleTime;
        public string DistanceNumber => Competition.NumberDisplayValue;
        public Competition Competition { get; }

        public bool Selected
        {
            get => _selected;
            set => SetProperty(ref _selected, value);
        }
    }
}
