/*
 * Display rows for world cup standings tables. Each WorldCupStandingRow flattens an individual or
 * team standing entity into its rank, name, country code and total points. It also holds one
 * WorldCupPointsBindable for each points record, carrying the stage name, stage number and points.
 * Both constructors copy the values once, so later changes to the entities are not reflected. The
 * constructors read navigation properties (skater, country, stage), so these must be reachable
 * when a row is built.
 */
using Prism.Mvvm;
using System.Collections.Generic;
using FenraTor.DAL.Entities;

namespace FenraTor.Dialog.Modules.WorldCupModule.Support
{
    public class WorldCupStandingRow : BindableBase
    {
        /// <summary>
        /// The list is filled only by the constructors. Points returns this list itself, and a
        /// plain List raises no change notifications, so items added after binding would not show.
        /// </summary>
        private readonly List<WorldCupPointsBindable> _points = new List<WorldCupPointsBindable>();
        private int? _rank;
        private string _name;
        private string _country;
        private int? _totalPoints;
        public int? Rank
        {
            get => _rank;
            set => SetProperty(ref _rank, value);
        }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string Country
        {
            get => _country;
            set => SetProperty(ref _country, value);
        }

        public int? TotalPoints
        {
            get => _totalPoints;
            set => SetProperty(ref _totalPoints, value);
        }

        public List<WorldCupPointsBindable> Points => _points;

        public WorldCupStandingRow(WorldCupIndividualStanding standing)
        {
            // The fields are assigned directly, not through the properties, so building a row
            // raises no change notifications.
            _rank = standing.Rank;
            // Individual rows take the name and country from the skater. Team rows use the team
            // name and the team's own country.
            _name = standing.Skater.FullName;
            _country = standing.Skater.Country.Code;
            _totalPoints = standing.TotalPoints;

            // One bindable is created per point, in the order the standing's Points collection
            // yields them. Nothing here sorts them by stage number.
            foreach (var p in standing.Points)
            {
                _points.Add(new WorldCupPointsBindable(p));
            }
        }

        public WorldCupStandingRow(WorldCupTeamStanding standing)
        {
            _rank = standing.Rank;
            _name = standing.TeamName;
            _country = standing.Country.Code;
            _totalPoints = standing.TotalPoints;

            foreach (var p in standing.Points)
            {
                _points.Add(new WorldCupPointsBindable(p));
            }
        }

    }

    /// <summary>
    /// One stage's points within a standing row, built from either an individual or a team point
    /// record.
    /// </summary>
    public class WorldCupPointsBindable : BindableBase
    {
        private string _stageName;
        private int _stageNumber;
        private int _points;

        public string StageName
        {
            get => _stageName;
            set => SetProperty(ref _stageName, value);
        }

        public int StageNumber
        {
            get => _stageNumber;
            set => SetProperty(ref _stageNumber, value);
        }

        public int Points
        {
            get => _points;
            set => SetProperty(ref _points, value);
        }

        public WorldCupPointsBindable(WorldCupIndividualPoint point)
        {
            // The stage name and number are copied from the point's Stage, which is dereferenced
            // here.
            _stageName = point.Stage.Name;
            _stageNumber = point.Stage.Number;
            _points = point.Points;
        }

        public WorldCupPointsBindable(WorldCupTeamPoint point)
        {
            _stageName = point.Stage.Name;
            _stageNumber = point.Stage.Number;
            _points = point.Points;
        }
    }
}
