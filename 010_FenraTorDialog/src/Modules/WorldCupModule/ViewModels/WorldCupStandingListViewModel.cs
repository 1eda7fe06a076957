/*
 * A dialog view model for viewing, recalculating and clearing world cup standings. On construction
 * it loads every world cup without tracking and preselects the one whose stages include the
 * application's selected competition. It exposes the world cups and standing rows as collection
 * views. Selecting a world cup loads its standings as rows, choosing the individual or team tables
 * by the cup's distance type. The calculate command runs the cup's rule and then reloads. The
 * clear command asks for confirmation, then deletes both kinds of standing, saves and reloads.
 * Each operation opens and disposes its own db context.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using FenraTor.Dialog.Modules.WorldCupModule.Support;
using FenraTor.Infrastructure.Abstract;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Support.WorldCupRules;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Controls.MessageBox;
using ButtonResult = Prism.Services.Dialogs.ButtonResult;
using FenraTor.DAL.Abstract;

namespace FenraTor.Dialog.Modules.WorldCupModule.ViewModels
{
    public class WorldCupStandingListViewModel : BindableBase, IDialogAware
    {
        private readonly IAppContext _appContext;
        private readonly IDialogService _dialogService;
        private readonly ObservableCollection<WorldCupStandingRow> _standings = new ObservableCollection<WorldCupStandingRow>();
        private BindingList<WorldCup> _worldCups;
        private WorldCup _selectedWorldCup;

        public WorldCupStandingListViewModel(IAppContext appContext, IDialogService dialogService)
        {
            _appContext = appContext;
            _dialogService = dialogService;

            using (var context = _appContext.GetDbContext())
            {
                // World cups are read untracked. Calculation and clearing reload the cup by id in
                // their own context and do not use these objects.
                _worldCups = new BindingList<WorldCup>(context.Set<WorldCup>().AsNoTracking().ToList());

                if (_appContext.SelectedCompetition != null)
                {
                    // Setting the property, not the field, triggers the standings load for the
                    // preselected cup through the setter's callback. When no cup matches, the
                    // selection stays null.
                    SelectedWorldCup = _worldCups.FirstOrDefault(x =>
                        x.Stages.Any(s => s.Competitions.Any(c => c.CompetitionId == _appContext.SelectedCompetition.CompetitionId)));
                }
            }

            WorldCups = CollectionViewSource.GetDefaultView(_worldCups);
            Standings = CollectionViewSource.GetDefaultView(_standings);

            // Both commands need a selected cup. ObservesProperty re-evaluates CanExecute whenever
            // SelectedWorldCup changes.
            CalculateStandingsCommand = new DelegateCommand(async () => await CalculateStandings(), () => _selectedWorldCup != null).ObservesProperty(() => SelectedWorldCup);
            ClearStandingsCommand = new DelegateCommand(async () => await ClearStandings(), () => _selectedWorldCup != null).ObservesProperty(() => SelectedWorldCup);
        }

        public ICollectionView WorldCups { get; }

        public ICollectionView Standings { get; }

        public WorldCup SelectedWorldCup
        {
            get => _selectedWorldCup;
            // The callback is async, so the setter returns before the rows are loaded. The await
            // inside the using block keeps the context alive until loading has finished.
            set => SetProperty(ref _selectedWorldCup, value, async () =>
            {
                using (var context = _appContext.GetDbContext())
                {
                    await LoadStandings(context, value);
                }
            });
        }

        public DelegateCommand CalculateStandingsCommand { get; }
        public DelegateCommand ClearStandingsCommand { get; }

        private async Task LoadStandings(IDbContext context, WorldCup worldCup)
        {
            // The rows are cleared first, so standings from the previously selected cup never mix
            // with the new ones.
            _standings.Clear();

            // Individual distances and the mass start read individual standings, with the skater
            // included. Team sprint, pursuit and relay read team standings. Any other distance
            // type throws.
            switch (worldCup.EventCategory.DistanceType)
            {
                case DistanceType.IndividualDistance:
                case DistanceType.MassStart:
                    (await context.Set<WorldCupIndividualStanding>()
                        .Include(x => x.Skater)
                        .Include(x => x.Points.Select(y => y.Stage))
                        .Where(x => x.WorldCupId == worldCup.WorldCupId)
                        .OrderBy(x => x.Rank)
                        .ThenBy(x => x.TotalPoints)
                        .ToListAsync()
                        ).ForEach(x => _standings.Add(new WorldCupStandingRow(x)));
                    break;
                case DistanceType.TeamSprint:
                case DistanceType.TeamPursuit:
                case DistanceType.TeamRelay:
                    (await context.Set<WorldCupTeamStanding>()
                        .Include(x => x.Points.Select(y => y.Stage))
                        .Where(x => x.WorldCupId == worldCup.WorldCupId)
                        .OrderBy(x => x.Rank)
                        .ThenBy(x => x.TotalPoints)
                        .ToListAsync()
                        ).ForEach(x => _standings.Add(new WorldCupStandingRow(x)));
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private async Task CalculateStandings()
        {
            // The rule comes from the selected untracked cup. The cup itself is fetched again in
            // the new context, so the rule works on entities that context tracks.
            var rule = SelectedWorldCup.GetRuleInstance();
            using (var context = _appContext.GetDbContext())
            {
                var query = context.Set<WorldCup>().AsQueryable();
                // For every rule except WcJunior202627, the cup's existing individual standings
                // and their points are loaded together with it.
                if (rule is not WcJunior202627)
                {
                    query = query.Include(x => x.IndividualStandings.Select(y => y.Points));
                }

                var worldCup = await query.FirstAsync(x => x.WorldCupId == _selectedWorldCup.WorldCupId);

                rule.Calculate(context, worldCup, false);
                // The rows are reloaded from the same context right after the rule has run.
                await LoadStandings(context, worldCup);
            }
        }

        public async Task ClearStandings()
        {
            // ShowConfirmation takes a callback. Deletion runs only when the result is Yes, and
            // any other answer leaves the standings as they are.
            _dialogService.ShowConfirmation("Are you sure you want to clear the standings?", "Confirmation",
                MessageBoxImage.Question, async result =>
                {
                    if (result.Result == ButtonResult.Yes)
                    {
                        await ExecuteClearStanding();
                    }
                });
        }

        private async Task ExecuteClearStanding()
        {
            using (var context = _appContext.GetDbContext())
            {
                var worldCup = await context.Set<WorldCup>().AsQueryable().FirstAsync(x => x.WorldCupId == _selectedWorldCup.WorldCupId);

                // Both individual and team standings are removed, whatever the cup's distance
                // type. Each standing's Points are loaded together with it.
                var individualStandings = await context.Set<WorldCupIndividualStanding>().AsQueryable()
                    .Include(x => x.Points)
                    .Where(x => x.WorldCupId == worldCup.WorldCupId)
                    .ToListAsync();

                // RemoveRange is only called when there are rows. A cup with no standings goes
                // straight to the save.
                if (individualStandings.Any())
                {
                    context.Set<WorldCupIndividualStanding>().RemoveRange(individualStandings);
                }

                var teamStandings = await context.Set<WorldCupTeamStanding>().AsQueryable()
                    .Include(x => x.Points)
                    .Where(x => x.WorldCupId == worldCup.WorldCupId)
                    .ToListAsync();

                if (teamStandings.Any())
                {
                    context.Set<WorldCupTeamStanding>().RemoveRange(teamStandings);
                }

                // A single save commits both removals together. The reload that follows then shows
                // an empty table.
                await context.SaveChangesAsync();
                await LoadStandings(context, worldCup);
            }
        }

        #region Dialog

        public bool CanCloseDialog() => true;
        public void OnDialogClosed() { }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // The dialog title comes from the "title" parameter that the caller passes when
            // opening the dialog.
            Title = parameters.GetValue<string>("title");
        }

        private string _title;
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public event Action<IDialogResult> RequestClose;

        #endregion Dialog
    }
}
