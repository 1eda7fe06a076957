/*
 * Builds an Excel pulse log for one competition of the selected event, optionally limited to a
 * single clock, and hands the workbook to whoever handles SaveToFile before closing the dialog
 * with OK. The constructor loads the event's competitions, and each change of the current
 * competition refills the clock list with the clocks that recorded pulses for it. The list always
 * starts with an "All Clocks" entry. Save runs only when both a competition and a clock entry are
 * current. GeneratePulseLog writes one row per pulse in creation order and adds skater or team,
 * lap number and split time where a clock lap refers to that pulse.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Windows.Data;
using GemBox.Spreadsheet;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Extensions;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.ViewModels
{
    public class ExportPulseLogViewModel : ViewModel, IDialogAware
    {
        /// <summary>
        /// One entry in the clock picker; a null ClockId is the "All Clocks" entry and makes the
        /// export include pulses from every clock.
        /// </summary>
        internal class ClockChoice
        {
            public int? ClockId { get; set; }
            public string ClockName { get; set; }
        }

        /// <summary>
        /// Raised with the finished workbook; writing it to disk is left to the subscriber.
        /// </summary>
        public event Action<ExcelFile> SaveToFile;
        private readonly IFenraTorContext _appContext;
        /// <summary>
        /// Backing list for Clocks; a plain List raises no change notifications, so the view must
        /// be refreshed after each change.
        /// </summary>
        private readonly List<ClockChoice> _clocks;

        public ExportPulseLogViewModel(IFenraTorContext appContext)
        {
            _appContext = appContext;

            _clocks = new List<ClockChoice>();
            Clocks = new CollectionView(_clocks);
            // Choosing another clock re-evaluates whether Save may run.
            Clocks.CurrentChanged += (sender, args) => SaveCommand.RaiseCanExecuteChanged();

            using (var context = appContext.GetDbContext())
            {
                // With no selected event the list is empty, so Competitions has no current item
                // and Save stays disabled.
                var competitions = appContext.SelectedEvent == null ? new List<Competition>() : context.Set<Competition>().Where(x => x.EventId == appContext.SelectedEvent.EventId)
                    .ToList();
                Competitions = new CollectionView(competitions);
                Competitions.CurrentChanged += CompetitionsOnCurrentChanged;
            }
            SaveCommand = new DelegateCommand(Save, () => Clocks.CurrentItem != null && Competitions.CurrentItem != null);
            // The view made its first competition current before the handler was attached.
            if (Competitions.CurrentItem != null) CompetitionsOnCurrentChanged(Competitions, EventArgs.Empty);
        }
        
        public CollectionView Clocks { get; }
        public CollectionView Competitions { get; }
        public DelegateCommand SaveCommand { get;}

        /// <summary>
        /// Rebuilds the clock choices for the newly current competition, then refreshes the view
        /// and re-evaluates Save.
        /// </summary>
        private async void CompetitionsOnCurrentChanged(object sender, EventArgs e)
        {
            _clocks.Clear();
            _clocks.Add(new ClockChoice() { ClockId = null, ClockName = "All Clocks" });
            var competition = Competitions.CurrentItem as Competition;
            using (var context = _appContext.GetDbContext())
            {
                // Grouping pulses by Clock and keeping the keys yields each clock that produced at
                // least one pulse in this competition, once.
                var clocks = await context.Set<Pulse>().Where(x => x.CompetitionId == competition.CompetitionId)
                    .GroupBy(x => x.Clock).Select(x => x.Key).ToListAsync();
                foreach (var clock in clocks)
                {
                    _clocks.Add(new ClockChoice()
                    {
                        ClockId = clock.ClockId,
                        ClockName = $"{clock.ClockId} | {clock.ClockType} | {clock.Name}"
                    });
                }
            }
            // Needed because CollectionView cannot see the List being cleared and refilled.
            Clocks.Refresh();
            SaveCommand.RaiseCanExecuteChanged();
        }

        private void Save()
        {
            // Returns without exporting or closing when the dialog has no competition selected.
            if (!(Competitions.CurrentItem is Competition))
            {
                return;
            }

            using (var context = _appContext.GetDbContext())
            {
                // The "All Clocks" entry carries a null ClockId, which GeneratePulseLog treats as
                // no clock filter.
                var clock = Clocks.CurrentItem as ClockChoice;
                var excel = GeneratePulseLog(context, Competitions.CurrentItem as Competition, clock?.ClockId);
                SaveToFile?.Invoke(excel);
                // The dialog closes only after the SaveToFile handlers have returned.
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
        }
        
        private ExcelFile GeneratePulseLog(IDbContext context, Competition competition, int? clockId)
        {
            List<Pulse> pulses;
            List<ClockLap> clockLaps;
            // Both branches load pulses and laps for the competition; the else branch also
            // restricts both to the chosen clock.
            if (clockId == null)
            {
                pulses = context.Set<Pulse>().Include(x => x.Clock).Include(x => x.Competitor).Where(x => x.CompetitionId == competition.CompetitionId).OrderBy(x => x.Created).ToList();
                
                clockLaps = context.Set<ClockLap>().Include(x => x.ClockResult.Result.Competitor).Where(x => x.ClockResult.Result.CompetitionId == competition.CompetitionId).ToList();
            }
            else
            {
                pulses = context.Set<Pulse>().Include(x => x.Clock).Include(x => x.Competitor).Where(x => x.ClockId == clockId && x.CompetitionId == competition.CompetitionId).OrderBy(x => x.Created).ToList();
                
                clockLaps = context.Set<ClockLap>().Include(x => x.ClockResult.Result.Competitor).Where(x => x.ClockResult.Result.CompetitionId == competition.CompetitionId && x.ClockResult.ClockId == clockId).ToList();
            }

            // Loads the event's competitors into the same context, with skaters for individual and
            // mass-start distances. Entity Framework resolves them to the competitor instances
            // already reached through the clock laps, so their Skater navigation is filled for the
            // ToString calls below.
            if (competition.Distance.DistanceType == DistanceType.IndividualDistance ||
                competition.Distance.DistanceType == DistanceType.MassStart)
            {
                context.Set<IndividualCompetitor>().Include(x => x.Skater).Where(x => x.EventId == competition.EventId)
                    .Load();
            }
            else
            {
                context.Set<TeamCompetitor>().Where(x => x.EventId == competition.EventId)
                    .Load();
            } 

            var excel = new ExcelFile();
            var worksheet = excel.Worksheets.Add("PulseLog");
            // Row 0 holds the competition name and row 1 the headers, which is why data rows start
            // at 2.
            worksheet.Cells[0, 0].Value = competition.ExtendedName;
            worksheet.Rows[0].Style.Font.Size = 360;
            worksheet.Rows[0].Style.Font.Weight = ExcelFont.BoldWeight;
            worksheet.Rows[1].Style.Font.Weight = ExcelFont.BoldWeight;
            
            worksheet.Cells[1, 0].Value = "PulseId";
            worksheet.Cells[1, 1].Value = "ClockId";
            worksheet.Cells[1, 2].Value = "Clock";
            worksheet.Cells[1, 3].Value = "Race";
            worksheet.Cells[1, 4].Value = "Competitor";
            worksheet.Cells[1, 5].Value = "RawTime";
            worksheet.Columns[5].Style.NumberFormat = "0.0000";
            worksheet.Cells[1, 6].Value = "RawData";
            worksheet.Cells[1, 7].Value = "Created";
            // The column header follows the distance type: "Skater" for individual and mass-start
            // distances, "Team" for all others.
            worksheet.Cells[1, 8].Value = competition.Distance.DistanceType == DistanceType.MassStart || competition.Distance.DistanceType == DistanceType.IndividualDistance ? "Skater" : "Team";
            worksheet.Cells[1, 9].Value = "Lap";
            worksheet.Cells[1, 10].Value = "SplitTime";
            // "@" is Excel's text format, so the split time stays the display string as written.
            worksheet.Columns[10].Style.NumberFormat = "@";
            var row = 2;
            foreach (var pulse in pulses)
            {
                worksheet.Cells[row, 0].Value = pulse.PulseId;
                worksheet.Cells[row, 1].Value = pulse.ClockId;
                worksheet.Cells[row, 2].Value = pulse.Clock.ClockTypeDbValue;
                worksheet.Cells[row, 3].Value = pulse.RaceNumber;
                worksheet.Cells[row, 4].Value = pulse.Competitor?.CNR;
                worksheet.Cells[row, 5].Value = pulse.RawTime;
                worksheet.Cells[row, 6].Value = SanitizeData(pulse.RawData);
                worksheet.Cells[row, 7].Value = pulse.Created;
                // Linear search per pulse; if several laps share a PulseId only the first is used.
                // Pulses with no lap leave columns 8 to 10 empty.
                var clockLap = clockLaps.FirstOrDefault(x => x.PulseId == pulse.PulseId);
                if (clockLap != null)
                {
                    if (competition.Distance.DistanceType == DistanceType.IndividualDistance ||
                        competition.Distance.DistanceType == DistanceType.MassStart)
                    {
                        worksheet.Cells[row, 8].Value = (clockLap.ClockResult.Result.Competitor as IndividualCompetitor)?.ToString();
                    }
                    else
                    {
                        worksheet.Cells[row, 8].Value = (clockLap.ClockResult.Result.Competitor as TeamCompetitor)?.ToString();
                    }
                    worksheet.Cells[row, 9].Value = clockLap.Number;
                    worksheet.Cells[row, 10].Value = clockLap.PassageTime.ToDisplayTime(3);
                }
                row++;
            }

            return excel;
        }
        
        /// <summary>
        /// Returns "" for null or whitespace input; otherwise swaps each CR and LF for a space so
        /// the value stays on one line, e.g. "A\r\nB" becomes "A  B".
        /// </summary>
        private string SanitizeData(string data)
        {
            return string.IsNullOrWhiteSpace(data) ? "" : data.Replace('\r', ' ').Replace('\n', ' ');
        }
        
        public bool CanCloseDialog() => true;
        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // The dialog caller passes the window title as the "title" parameter.
            Title = parameters.GetValue<string>("title");
        }

        public string Title { get; private set; }
        public event Action<IDialogResult> RequestClose;
    }
}
