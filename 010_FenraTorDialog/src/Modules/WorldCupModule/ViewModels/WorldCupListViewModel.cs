/*
 * Lists the world cups stored in the database with their seasons, filters them by category, and
 * opens other dialogs to add, edit, delete, manage stages or initialize world cups. The list is an
 * ObservableCollection wrapped in its default collection view, whose filter reads
 * _selectedGenderFilter; setting SelectedGenderFilter refreshes that view. Changing
 * SelectedWorldCup re-evaluates the edit, stages and delete commands. After each child dialog
 * closes, its callback brings the shared list up to date through the same database context, by
 * re-reading an added row, reloading an edited entity or re-querying every cup after
 * initialization.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Resources;
using System.Windows.Input;
using AutoMapper;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Support.WorldCupRules;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure.Interfaces;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;

namespace FenraTor.Dialog.Modules.WorldCupModule.ViewModels
{
    public class WorldCupListViewModel : BindableBase, IDialogAware
    {
        private readonly IFenraTorContext _appContext;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Taken once in the constructor; every query, reload and delete here goes through it, so
        /// the entities held in _worldCups are the ones it tracks.
        /// </summary>
        private readonly IDbContext _dbContext;
        /// <summary>
        /// Backing list that WorldCups wraps, so adding to or clearing it shows in the bound view.
        /// </summary>
        private readonly ObservableCollection<WorldCup> _worldCups;
        private WorldCup _selectedWorldCup;
        private string _title;
        /// <summary>
        /// An empty string shows every world cup, and so does any value that Enum.TryParse cannot
        /// read as a Categories value.
        /// </summary>
        private string _selectedGenderFilter = "";
        private readonly ResourceManager _resourceManager = new (typeof(Resources.I18N.Strings));

        public WorldCupListViewModel(IFenraTorContext appContext, IDialogService dialogService)
        {
            _appContext = appContext;
            _dialogService = dialogService;
            _dbContext = appContext.GetDbContext();

            // Loads every world cup with its Season included; after this the list is only fully
            // re-queried once initialization succeeds.
            _worldCups = new ObservableCollection<WorldCup>(_dbContext.Set<WorldCup>()
                .Include(x => x.Season).Select(worldCup => worldCup).ToList());
            // The default view is the one WPF binds to this collection, so the filter and
            // refreshes set here apply to the displayed list.
            WorldCups = CollectionViewSource.GetDefaultView(_worldCups);

            // The choices are "None" followed by each Categories name; a choice filters only if
            // Enum.TryParse accepts it.
            GenderChoices = CollectionViewSource.GetDefaultView(new[] {"None"}.Concat(Enum.GetNames(typeof(Categories))));

            AddWorldCupCommand = new DelegateCommand(ExecuteAddWorldCupCommand);
            EditWorldCupCommand = new DelegateCommand(ExecuteEditWorldCupCommand, () => SelectedWorldCup != null);
            // Stages can be managed only for a cup with a positive id.
            ManageStagesCommand = new DelegateCommand(ExecuteManageStagesCommand, () => SelectedWorldCup != null && SelectedWorldCup.WorldCupId > 0);
            DeleteWorldCupCommand = new DelegateCommand(ExecuteDeleteWorldCupCommand, () => SelectedWorldCup != null);
            InitializeWorldCups = new DelegateCommand(ExecuteInitializeWorldCupCommand);

            WorldCups.Filter = WorldCupFilter;
        }

        /// <summary>
        /// Hides a world cup only when a filter parses to a Categories value that differs from the
        /// cup's Category; objects that are not WorldCup always pass.
        /// </summary>
        private bool WorldCupFilter(object obj)
        {
            if (obj is WorldCup worldCup)
            {
                if (_selectedGenderFilter != string.Empty && Enum.TryParse<Categories>(_selectedGenderFilter, out var category))
                {
                    if (worldCup.Category != category) return false;
                }
            }

            return true;
        }

        private void ExecuteInitializeWorldCupCommand()
        {
            var seasons = _dbContext.Set<Season>();
            var eventType = _appContext.SelectedEvent?.Type;
            Season season = null;

            // When the selected event is a world cup or junior world cup, its season is tried
            // first.
            if (eventType is EventTypes.WorldCup or EventTypes.JuniorWorldCup)
            {
                season = seasons.FirstOrDefault(x => x.SeasonId == _appContext.SelectedEvent.SeasonId);
            }
            // With no such event, or no season matching its id, the season with the latest Start
            // is used; First throws when there are no seasons at all.
            season ??= seasons.OrderByDescending(x => x.Start).First();

            // eventType is null when no event is selected.
            var param = new DialogParameters
            {
                {
                    "season", season
                },
                {
                    "eventType", eventType
                }
            };

            _dialogService.ShowDialog("InitializeWorldCupView", param, result =>
            {
                // Nothing changes unless the dialog closes with OK.
                if (result.Result != ButtonResult.OK) return;

                var rule = result.Parameters.GetValue<InitializeWorldCupViewModel.RuleOption>("rule");

                foreach (var ruleType in rule.Rules)
                {
                    // Each rule type is built with its parameterless constructor, and the cast
                    // throws if the type does not implement IWorldCupRule.
                    var r = (IWorldCupRule)Activator.CreateInstance(ruleType);
                    // Every rule runs in turn against the same context and season.
                    r.InitializeWorldCup(_dbContext, season);
                }

                // Re-queries every cup so ones the rules created appear; clearing and refilling
                // keeps the collection instance the view wraps.
                var wcs = _dbContext.Set<WorldCup>().Include(x => x.Season).ToList();

                _worldCups.Clear();
                foreach (var wc in wcs)
                    _worldCups.Add(wc);

                _dialogService.ShowNotification("Initialize World Cup Complete", "Notification", MessageBoxImage.Information, null);
            });
        }

        public string SelectedGenderFilter
        {
            get => _selectedGenderFilter;
            // Refresh reruns WorldCupFilter over every item with the new value.
            set => SetProperty(ref _selectedGenderFilter, value, () =>
            {
                WorldCups.Refresh();
            });
        }

        public ICollectionView GenderChoices { get; }
        public ICollectionView WorldCups { get; }

        public WorldCup SelectedWorldCup
        {
            get => _selectedWorldCup;
            // The callback runs only when the selection actually changes, re-evaluating the three
            // selection-dependent commands.
            set => SetProperty(ref _selectedWorldCup, value, () =>
            {
                (EditWorldCupCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                (ManageStagesCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                (DeleteWorldCupCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            });
        }

        public ICommand AddWorldCupCommand { get; }
        public ICommand EditWorldCupCommand { get; }
        public ICommand ManageStagesCommand { get; }
        public ICommand DeleteWorldCupCommand { get; }
        public ICommand InitializeWorldCups { get; }

        private void ExecuteManageStagesCommand()
        {
            // The callback is empty, so changes made to stages do not touch this list.
            _dialogService.ShowDialog("WorldCupStagesViewModel", new DialogParameters
            {
                {
                    "title", _resourceManager.GetString("ManageWorldCupStages_Title")
                },
                {
                    "worldCupId", SelectedWorldCup.WorldCupId
                }
            }, dialogResult =>
            {
            });
        }

        private void ExecuteAddWorldCupCommand()
        {
            // A null entityId is passed here, unlike the edit path, which passes the selected
            // cup's id.
            _dialogService.ShowDialog("WorldCupEditViewModel", new DialogParameters
            {
                {
                    "title", _resourceManager.GetString("AddWorldCupDialog_Title")
                },
                {
                    "entityId", null
                }
            }, dialogResult =>
            {
                if (dialogResult.Result == ButtonResult.OK)
                {
                    // The editor's entity belongs to its own context, so this context reads the row again.
                    _worldCups.Add(_dbContext.Set<WorldCup>().Find(dialogResult.Parameters.GetValue<WorldCup>("entity").WorldCupId));
                }
            });
        }

        private void ExecuteEditWorldCupCommand()
        {
            if (SelectedWorldCup == null) return;
            // Passes the selected cup's id to the same editor dialog used for adding.
            _dialogService.ShowDialog("WorldCupEditViewModel", new DialogParameters
            {
                {
                    "title", _resourceManager.GetString("EditWorldCupDialog_Title")
                },
                {
                    "entityId", SelectedWorldCup.WorldCupId
                }
            }, dialogResult =>
            {
                // Runs whatever button closed the dialog; Reload overwrites the tracked entity
                // with its current database values, picking up edits saved by the editor.
                _dbContext.Entry(SelectedWorldCup).Reload();
                // Refreshing re-applies the filter, so a cup whose category changed can drop out
                // of the view.
                WorldCups.Refresh();
            });
        }

        private void ExecuteDeleteWorldCupCommand()
        {
            var c = SelectedWorldCup;
            // The cup leaves the displayed list and the database together, and SaveChanges commits
            // the delete at once.
            _worldCups.Remove(c);
            _dbContext.Set<WorldCup>().Remove(c);
            _dbContext.SaveChanges();
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // The title comes from the dialog parameters.
            Title = parameters.GetValue<string>("title");
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public event Action<IDialogResult> RequestClose;
    }
}
