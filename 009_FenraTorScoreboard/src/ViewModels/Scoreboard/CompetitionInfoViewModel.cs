/*
 * Loads the heading details of the selected competition for the scoreboard: event and competition
 * names, scheduled start, referee and starter. All data is read once in the constructor from a
 * short-lived database context. If no competition is selected, the properties keep their defaults
 * and the Has flags are false. The Referee and Starter setters also raise change notices for their
 * derived name and presence properties, so bindings refresh together.
 */
using System;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.DAL.Abstract;
using System.Linq;
using System.Data.Entity;

namespace FenraTor.Scoreboard.ViewModels.Scoreboard
{
    public class CompetitionInfoViewModel : ViewModel
    {
        private readonly IScoreboardAppContext _appContext;
        private DateTime _competitionStart;
        private string _competitionTitle;
        private string _eventTitle;
        private Official _referee;
        private Official _starter;

        public CompetitionInfoViewModel(IScoreboardAppContext appContext)
        {
            _appContext = appContext;
            // ReSharper disable once MergeSequentialChecks
            if (_appContext.SelectedCompetition != null)
            {
                using IDbContext context = appContext.GetDbContext();
                // The competition is re-read by id with its event included, so Event.Name can be
                // read after the context is disposed. First throws if no row has that id.
                Competition competition = context.Set<Competition>()
                    .Include(x => x.Event)
                    .First(x => x.CompetitionId == _appContext.SelectedCompetition.CompetitionId);
                EventTitle = competition.Event.Name.ToUpper();
                CompetitionStart = competition.ScheduleTime;
                CompetitionTitle = competition.Name.ToUpper();
                Referee = competition.Referee;
                Starter = competition.Starter;
            }
        }
        public string EventTitle
        {
            get => _eventTitle;
            set => SetProperty(ref _eventTitle, value);
        }

        public DateTime CompetitionStart
        {
            get => _competitionStart;
            set => SetProperty(ref _competitionStart, value);
        }

        /// <summary>
        /// Uses the current culture's short time pattern, so only the hour and minute appear.
        /// </summary>
        public string CompetitionStartDisplayValue => CompetitionStart.ToString("t");
        public string CompetitionTitle
        {
            get => _competitionTitle;
            set => SetProperty(ref _competitionTitle, value);
        }

        public Official Referee
        {
            get => _referee;
            set
            {
                SetProperty(ref _referee, value);
                // HasReferee and RefereeName are derived from Referee and have no setters, so
                // their changes are raised here.
                RaisePropertyChanged(nameof(HasReferee));
                RaisePropertyChanged(nameof(RefereeName));
            }
        }
        
        public string RefereeName => Referee?.ShortName.ToUpper();
        public bool HasReferee => Referee != null;

        public Official Starter
        {
            get => _starter;
            set
            {
                SetProperty(ref _starter, value);
                RaisePropertyChanged(nameof(HasStarter));
                RaisePropertyChanged(nameof(StarterName));
            }
        }

        /// <summary>
        /// Null-safe on both the starter and its short name, giving null instead of throwing.
        /// </summary>
        public string StarterName => Starter?.ShortName?.ToUpper();
        public bool HasStarter => Starter != null;
    }
}
