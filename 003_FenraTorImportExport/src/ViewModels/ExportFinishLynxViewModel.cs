/*
 * Builds FinishLynx import files as comma-separated text for the event currently selected in the
 * shared context. ExecuteSave dispatches on SelectedFileType to one of three builders. Each
 * builder opens its own database context, writes one line per row, and disposes the context before
 * handing the text onward. The text reaches the view through the SaveToFile event, together with
 * the lowercased file type. The dialog service supplies the window title when the dialog opens.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Text;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Annotations;
using FenraTor.Infrastructure.Interfaces;
using DistanceType = FenraTor.DAL.Entities.DistanceType;

namespace FenraTor.ImportExport.ViewModels
{
    public class ExportFinishLynxViewModel : ViewModel, IDialogAware
    {
        /// <summary>
        /// Supplies both the selected event that filters every query and the factory for
        /// short-lived database contexts.
        /// </summary>
        private readonly IFenraTorContext _appContext;

        private string _selectedFileType;
        /// <summary>
        /// Raised with the lowercased file type and the finished text; with no subscriber the text
        /// is dropped.
        /// </summary>
        public event Action<string, string> SaveToFile;

        public DelegateCommand SaveCommand { get; }

        public string SelectedFileType
        {
            get => _selectedFileType;
            set => SetProperty(ref _selectedFileType, value);
        }

        public ExportFinishLynxViewModel([NotNull] IFenraTorContext appContext)
        {
            _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));

            SaveCommand = new DelegateCommand(ExecuteSave);
            // Starts on the events file, so Save works before the user picks a type.
            SelectedFileType = "Events";
        }

        private void ExecuteSave()
        {
            // Matching ignores case, and a value outside the three names writes nothing and raises
            // no event; a null value throws here.
            switch (SelectedFileType.ToLower())
            {
                case "events":
                    SaveEventsFile();
                    break;
                case "heats":
                    SaveHeatsFile();
                    break;
                case "people":
                    SavePeopleFile();
                    break;
            }
        }

        private void SavePeopleFile()
        {
            var content = new StringBuilder();

            using (var db = _appContext.GetDbContext())
            {
                // Individual competitors come first, then teams, each group ordered by CNR; the
                // two groups are not merged into one ordering.
                foreach (var competitor in db.Set<IndividualCompetitor>().Include(x => x.Skater)
                    .Where(x => x.EventId == _appContext.SelectedEvent.EventId).OrderBy(x => x.CNR))
                {
                    content.AppendLine(
                        $"{competitor.CNR},{competitor.Skater.LastName}, {competitor.Skater.FirstName}, {competitor.Skater.Country.Code}");
                }

                foreach (var competitor in db.Set<TeamCompetitor>()
                    .Where(x => x.EventId == _appContext.SelectedEvent.EventId).OrderBy(x => x.CNR))
                {
                    content.AppendLine(
                        $"{competitor.CNR},{competitor.Name}, {"TEAM"}, {competitor.Country.Code}");
                }
            }

            SaveToFile?.Invoke(SelectedFileType.ToLower(), content.ToString());
        }

        private void SaveHeatsFile()
        {
            var content = new StringBuilder();

            using (var db = _appContext.GetDbContext())
            {
                foreach (var competition in db.Set<Competition>().Include(x => x.Results.Select(y => y.Competitor))
                    .Where(x => x.EventId == _appContext.SelectedEvent.EventId))
                {
                    // A mass start is one heat holding all skaters, so it gets a single line
                    // whatever its results hold.
                    if (competition.Distance.DistanceType == DistanceType.MassStart)
                    {
                        content.AppendLine($"{competition.ScheduleNumber}, 1, 1");
                    }
                    else
                    {
                        // -1 is a sentinel below any start number, so the first result always
                        // opens a heat.
                        var current = -1;
                        // Sorting puts equal start numbers next to each other, so one comparison
                        // removes duplicates; start numbers 1, 1, 2 give lines for heats 1 and 2.
                        foreach (var result in competition.Results.OrderBy(x => x.StartNumber))
                        {
                            if (current != result.StartNumber)
                            {
                                current = result.StartNumber;
                                content.AppendLine($"{competition.ScheduleNumber}, 1, {result.StartNumber}");
                            }
                        }
                    }
                }
            }

            SaveToFile?.Invoke(SelectedFileType.ToLower(), content.ToString());
        }

        private void SaveEventsFile()
        {
            var content = new StringBuilder();

            using (var db = _appContext.GetDbContext())
            {
                // Loads this event's individual competitors with their skaters into the same
                // context, so the results read below find Skater already populated on their
                // competitors.
                db.Set<IndividualCompetitor>().Include(x => x.Skater)
                    .Where(x => x.EventId == _appContext.SelectedEvent.EventId).Load();

                foreach (var competition in db.Set<Competition>().Include(x => x.Results.Select(y => y.Competitor))
                    .Where(x => x.EventId == _appContext.SelectedEvent.EventId))
                {
                    var current = -1;
                    switch (competition.Distance.DistanceType)
                    {
                        case DistanceType.IndividualDistance:
                        {
                                // ReSharper disable once PossibleMultipleEnumeration
                            foreach (var result in competition.Results.Cast<IndividualResult>()
                                .OrderBy(x => x.StartNumber).ThenBy(x => x.ArmbandDbValue).ToList())
                            {
                                var skater = result.Competitor as IndividualCompetitor;
                                // Integer division pairs the armband values: 0 and 1 give 1, and 2
                                // and 3 give 2.
                                var placementPerDistance = result.ArmbandDbValue / 2 + 1;
                                // A header line opens each new start number; the detail lines
                                // under it begin with an empty first field.
                                if (current != result.StartNumber)
                                {
                                    current = result.StartNumber;
                                    content.AppendLine($"{competition.ScheduleNumber},1,{result.StartNumber},{competition.Name}");
                                }

                                content.AppendLine(
                                    $",{result.Competitor.CNR}, {result.ArmbandDbValue + 1}, {skater?.Skater.LastName} ({skater?.Skater.Country.Code}), {skater?.Skater.FirstName}, {placementPerDistance}");
                            }

                            break;
                        }
                        case DistanceType.MassStart:
                            {
                                // Mass start gets one header with heat 1, then every skater
                                // beneath it ordered by start number and then cap number.
                                content.AppendLine($"{competition.ScheduleNumber},1, 1,{competition.Name}");

                                // ReSharper disable once PossibleMultipleEnumeration
                                foreach (var result in competition.Results.Cast<MassStartResult>()
                                    .OrderBy(x => x.StartNumber).ThenBy(x => x.CapNumber).ToList())
                                {
                                    var skater = result.Competitor as IndividualCompetitor;
                                    content.AppendLine(
                                        $",{result.Competitor.CNR}, {result.CapNumber}, {skater?.Skater.LastName}, {skater?.Skater.FirstName}, {skater?.Skater.Country.Code}");
                                }

                                break;
                            }
                        case DistanceType.TeamPursuit:
                        case DistanceType.TeamSprint:
                        case DistanceType.TeamRelay:
                            {
                                // ReSharper disable once PossibleMultipleEnumeration
                                foreach (var result in competition.Results.Cast<TeamResult>().OrderBy(x => x.StartNumber)
                                    .ThenBy(x => x.ArmbandDbValue).ToList())
                                {
                                    var team = result.Competitor as TeamCompetitor;
                                    if (current != result.StartNumber)
                                    {
                                        current = result.StartNumber;
                                        content.AppendLine($"{competition.ScheduleNumber},1,{result.StartNumber},{competition.Name}");
                                    }

                                    content.AppendLine(
                                        $",{result.Competitor.CNR}, {result.ArmbandDbValue + 1}, {team?.Name}, {"TEAM"}, {team?.Country.Code}");
                                }

                                break;
                            }
                        default:
                            // Any other distance type stops the export before SaveToFile is
                            // raised; the using block still disposes the context.
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }

            SaveToFile?.Invoke(SelectedFileType.ToLower(), content.ToString());
        }

        #region IDialogAware

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// The dialog may always be closed.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Takes the title that the opening menu passes under the key title.
            Title = parameters.GetValue<string>("title");
        }

        public string Title { get; set; }
        #endregion
    }
}
