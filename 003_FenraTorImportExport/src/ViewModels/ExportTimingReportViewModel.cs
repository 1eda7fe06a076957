/*
 * Dialog view model that lets the user pick either a whole event or one of its competitions and
 * then writes a timing report for that choice to an .xlsx file. OnDialogOpened reads the event id
 * and name from the dialog parameters and fills Scopes, putting a whole-event entry with a null id
 * ahead of the event's competitions. SaveCommand runs ExportAsync, which asks for a target path,
 * loads the report data and builds the workbook on a background task, then saves through a
 * temporary file. IsBusy is set while loading or exporting; it disables both commands and blocks
 * closing, while Message shows progress or error text.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using GemBox.Spreadsheet;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.ImportExport.Resources.I18N;
using FenraTor.ImportExport.Services;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.ViewModels;

public sealed class ExportTimingReportViewModel : ViewModel, IDialogAware
{
    private readonly IFenraTorContext _appContext;
    private int _eventId;
    private string? _eventName;
    private ScopeChoice? _selectedScope;
    private bool _isBusy;
    private string? _message;
    private IReadOnlyList<ScopeChoice> _scopes = Array.Empty<ScopeChoice>();

    public ExportTimingReportViewModel(IFenraTorContext appContext)
    {
        this._appContext = appContext;

        // Save is enabled only when a scope is selected and no work is running; ObservesProperty
        // re-checks CanExecute whenever SelectedScope or IsBusy raise a change notification.
        this.SaveCommand = new DelegateCommand(
            async () => await this.ExportAsync(),
            () => this.SelectedScope != null && !this.IsBusy)
            .ObservesProperty(() => this.SelectedScope)
            .ObservesProperty(() => this.IsBusy);

        // Cancel is disabled while busy, in line with CanCloseDialog.
        this.CancelCommand = new DelegateCommand(
            () => this.RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)),
            () => !this.IsBusy)
            .ObservesProperty(() => this.IsBusy);
    }

    public string Title => Strings.ResourceManager.GetString("ExportTimingReportMenuItem_Header");

    public DelegateCommand SaveCommand { get; }

    public DelegateCommand CancelCommand { get; }

    public event Action<IDialogResult>? RequestClose;

    public IReadOnlyList<ScopeChoice> Scopes
    {
        get => this._scopes;
        private set => this.SetProperty(ref this._scopes, value);
    }

    public ScopeChoice? SelectedScope
    {
        get => this._selectedScope;
        set => this.SetProperty(ref this._selectedScope, value);
    }

    public bool IsBusy
    {
        get => this._isBusy;
        private set => this.SetProperty(ref this._isBusy, value);
    }

    public string? Message
    {
        get => this._message;
        private set => this.SetProperty(ref this._message, value);
    }

    /// <summary>
    /// The method is async void because IDialogAware expects void; failures inside the try are
    /// caught and shown in Message. IsBusy stays true until loading ends, so the user cannot save
    /// or close early.
    /// </summary>
    public async void OnDialogOpened(IDialogParameters parameters)
    {
        this._eventId = parameters.GetValue<int>("eventId");
        this._eventName = parameters.GetValue<string>("eventName");
        this.IsBusy = true;
        this.Message = Strings.ResourceManager.GetString("TimingReportLoading");

        try
        {
            using (var context = this._appContext.GetDbContext())
            {
                // Ordering falls back from schedule number to time to id, so ties still come out
                // in a fixed order.
                var competitions = await context.Set<FenraTor.DAL.Entities.Competition>()
                    .AsNoTracking()
                    .Where(x => x.EventId == this._eventId)
                    .OrderBy(x => x.ScheduleNumber)
                    .ThenBy(x => x.ScheduleTime)
                    .ThenBy(x => x.CompetitionId)
                    .Select(x => new
                    {
                        x.CompetitionId,
                        x.ScheduleNumber,
                        x.Name,
                    })
                    .ToListAsync();

                // The first entry has a null CompetitionId, meaning the whole event; ExportAsync
                // relies on that null to use the event name in the file name.
                var scopes = new List<ScopeChoice>
                {
                    new(null, Strings.ResourceManager.GetString("TimingReportCompleteEvent")),
                };

                // The schedule number is padded to two digits, so 3 and "Men 100m" display as "03
                // Men 100m".
                scopes.AddRange(competitions.Select(x => new ScopeChoice(x.CompetitionId, $"{x.ScheduleNumber:00}  {x.Name}")));

                this.Scopes = scopes;
                // Preselecting the whole-event entry enables Save as soon as loading finishes.
                this.SelectedScope = scopes[0];
                this.Message = null;
            }
        }
        catch (Exception ex)
        {
            this.Message = string.Format(Strings.ResourceManager.GetString("TimingReportLoadError"), ex.Message);
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    public bool CanCloseDialog() => !this.IsBusy;

    public void OnDialogClosed()
    {
    }

    private async Task ExportAsync()
    {
        var scope = this.SelectedScope!;
        var scopeName = scope.CompetitionId == null ? this._eventName : scope.Name;
        // Splitting on invalid file name characters and joining with spaces turns each run of them
        // into one space, then trailing dots are removed; "03  A/B" becomes "Timing Report - 03  A
        // B".
        var fileName = "Timing Report - " + string.Join(" ", (scopeName ?? string.Empty)
            .Split(System.IO.Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries))
            .Trim()
            .TrimEnd('.');
        var dialog = new SaveFileDialog
        {
            Title = this.Title,
            Filter = Strings.ExcelFileDialogFilterName + "|*.xlsx",
            DefaultExt = ".xlsx",
            FileName = fileName,
        };

        // ShowDialog returns a nullable bool; null or false means the user cancelled, and nothing
        // is changed.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var path = dialog.FileName;
        this.IsBusy = true;
        this.Message = Strings.ResourceManager.GetString("TimingReportExporting");

        try
        {
            // Loading and building run on the thread pool to keep the UI responsive; the scope
            // captured above is used, not SelectedScope read later.
            await Task.Run(async () =>
            {
                var data = await TimingReportLoader.LoadAsync(this._appContext, this._eventId, scope.CompetitionId);
                var workbook = TimingReportWorkbook.Create(data);
                SaveWorkbook(workbook, path);
            });
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open showing the error, and the return skips closing;
            // finally still clears IsBusy.
            this.Message = string.Format(Strings.ResourceManager.GetString("TimingReportSaveError"), ex.Message);
            return;
        }
        finally
        {
            this.IsBusy = false;
        }

        this.RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
    }

    /// <summary>
    /// The workbook is saved under a random name in the target folder and then moved over the
    /// target with overwrite, so an existing file is replaced only after a complete save; finally
    /// removes the temporary file if the save or the move failed.
    /// </summary>
    private static void SaveWorkbook(ExcelFile workbook, string path)
    {
        var temporaryPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), $".timing-report-{Guid.NewGuid():N}.xlsx");
        try
        {
            workbook.Save(temporaryPath);
            System.IO.File.Move(temporaryPath, path, true);
        }
        finally
        {
            if (System.IO.File.Exists(temporaryPath))
            {
                System.IO.File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// A null CompetitionId stands for the whole event.
    /// </summary>
    public sealed record ScopeChoice(int? CompetitionId, string Name);
}
