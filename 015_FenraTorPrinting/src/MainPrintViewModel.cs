/*
 * Backs the printing dialog. It loads the selected event's competitions into a filtered collection
 * view and tracks the chosen category, division, competition, print version and grouping. It turns
 * these choices into a PrintContext for a document generator created by type. Changing category or
 * division refreshes the filter, which can move the current competition; the CurrentChanged
 * handler then writes SelectedCompetition, which re-evaluates which generate commands are enabled.
 * A generate command first checks and stores the document version, then builds the generator and
 * keeps the resulting GemBox DocumentModel, which the save commands write to DOCX or PDF. Closing
 * the dialog detaches the handlers and clears the document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using GemBox.Document;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Annotations;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Services;
using FenraTor.Printing.Resources.I18N;
using FenraTor.Printing.Services;
using FenraTor.Printing.Support;
using FenraTor.Printing.ViewModels;
using FenraTor.Printing.ViewModels.Abstract;

namespace FenraTor.Printing
{
   public class MainPrintViewModel : ViewModel, IDialogAware
   {
      private readonly IFenraTorContext _appContext;
      private readonly PrintService _printService;
      private readonly DocumentVersionService _documentVersionService;
      private DocumentModel _document;
      private bool _groupByCategory;
      private Categories _selectedCategory;
      private int _selectedCompetition;
      private Divisions _selectedDivision;
      private PrintVersions _selectedPrintVersion;
      private readonly IDialogService _dialogService;

      /// <summary>
      /// Looks up dialog titles, messages and file filters; GetString resolves them for the current
      /// UI culture.
      /// </summary>
      private static readonly System.Resources.ResourceManager Rm = new(typeof(Strings));

      public MainPrintViewModel([NotNull] IFenraTorContext appContext,
         [NotNull] IDialogService dialogService,
         [NotNull] PrintService printService,
         DocumentVersionService documentVersionService)
      {
         _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
         _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
         _printService = printService ?? throw new ArgumentNullException(nameof(printService));
         _documentVersionService = documentVersionService;
         // EventPath is copied once here and is the starting folder for the template export
         // dialog.
         EventPath = printService.EventPath;

         using (IDbContext context = appContext.GetDbContext())
         {
            // The competitions are materialised into a list before the context is disposed, so
            // filtering happens in memory. Ordering by ScheduleNumber fixes the positions that
            // SelectLive computes.
            List<Competition> competitions = context.Set<Competition>().Where(x => x.EventId == appContext.SelectedEvent.EventId).OrderBy(x => x.ScheduleNumber).ToList();
            CompetitionCollection = CollectionViewSource.GetDefaultView(competitions);
         }
         // The filter is attached before the CurrentChanged handler, and both stay attached until
         // OnDialogClosed.
         CompetitionCollection.Filter += CompetitionFilter;
         CompetitionCollection.CurrentChanged += CompetitionCollectionOnCurrentChanged;

         SelectLiveCommand = new DelegateCommand(() => {
            SelectLive(appContext);
         });
         OpenPrintoutFolderCommand = new DelegateCommand(() => {
            OpenPrintoutFolder(appContext);
         });

         // Competition-bound documents stay disabled while SelectedCompetition is 0, that is while
         // no competition is current.
         GenerateDrawCommand = new DelegateCommand(GenerateDocument<DrawDocumentGenerator>, () => SelectedCompetition != 0);
         GenerateResultCommand = new DelegateCommand(GenerateDocument<ResultDocumentGenerator>, () => SelectedCompetition != 0);
         GenerateLapTimesCommand = new DelegateCommand(GenerateDocument<LapTimeDocumentGenerator>, () => SelectedCompetition != 0);
         GenerateTranspondersCommand = new DelegateCommand(GenerateDocument<DrawTransponderDocumentGenerator>, () => SelectedCompetition != 0);
         GenerateJudgeProtocolCommand = new DelegateCommand(GenerateDocument<JuryDocumentGenerator>, () => SelectedCompetition != 0);
         // Championship printouts also need a ChampionshipStage row for the competition, and the
         // database is checked each time the command's state is queried.
         GenerateChampionshipCommand = new DelegateCommand(GenerateDocument<ClassificationDocumentGenerator>, CanExecutePrintChampionship);
         GenerateChampionshipDetailedCommand = new DelegateCommand(GenerateDocument<ClassificationDetailedDocumentGenerator>, CanExecutePrintChampionship);
         GenerateWorldCupStandingCommand = new DelegateCommand(GenerateDocument<WorldCupDocumentGenerator>, () => HasWorldCup);
         // These commands have no CanExecute delegate, so they are always enabled.
         GenerateScheduleCommand = new DelegateCommand(GenerateDocument<ScheduleDocumentGenerator>);
         GenerateCompetitorsCommand = new DelegateCommand(GenerateDocument<CompetitorDocumentGenerator>);
         GenerateOfficialsCommand = new DelegateCommand(GenerateDocument<CompetitorDocumentGenerator>);
         GenerateConditionsCommand = new DelegateCommand(GenerateDocument<CompetitorDocumentGenerator>);
         ExportTemplatesCommand = new DelegateCommand(ExportPrintTemplates);

         // Saving needs a generated document; GenerateDocument raises these two commands after
         // setting it.
         SaveDocxCommand = new DelegateCommand(SaveDocx, () => Document != null);
         SavePdfCommand = new DelegateCommand(SavePdf, () => Document != null);

         // Initially select the 'Live'-documents:
         SelectLive(appContext);
         // The view made its first competition current before the handler was attached.
         CompetitionCollectionOnCurrentChanged(CompetitionCollection, EventArgs.Empty);
      }

      /// <summary>
      /// PrintingDialogWindow binds its Title to a Title property on its DataContext.
      /// </summary>
      public string Title => Rm.GetString("View_Printing");

      public event Action<IDialogResult> RequestClose;

      public bool CanCloseDialog() => true;

      public void OnDialogOpened(IDialogParameters parameters) { }

      /// <summary>
      /// Detaches the handlers added in the constructor, so the view no longer calls into this
      /// instance, and drops the generated document.
      /// </summary>
      public void OnDialogClosed()
      {
         CompetitionCollection.CurrentChanged -= CompetitionCollectionOnCurrentChanged;
         CompetitionCollection.Filter -= CompetitionFilter;
         Document = null;
      }

      public Categories SelectedCategory
      {
         get => _selectedCategory;
         set
         {
            // The default refresh re-runs CompetitionFilter, because the filter depends on the
            // category; the refresh can change the current competition and so SelectedCompetition.
            SetProperty(ref _selectedCategory, value);
            RaisePrintButtonExecuteChanged();
         }
      }

      public Divisions SelectedDivision
      {
         get => _selectedDivision;
         set
         {
            // Division also feeds the filter, so the list is refreshed here too.
            SetProperty(ref _selectedDivision, value);
            RaisePrintButtonExecuteChanged();
         }
      }

      public int SelectedCompetition
      {
         get => _selectedCompetition;
         set
         {
            SetProperty(ref _selectedCompetition, value);
            // The filter depends neither on competition, print version nor grouping, so only
            // command states are re-evaluated, without a list refresh.
            RaisePrintButtonExecuteChanged(false);
         }
      }

      public PrintVersions SelectedPrintVersion
      {
         get => _selectedPrintVersion;
         set
         {
            SetProperty(ref _selectedPrintVersion, value);
            RaisePrintButtonExecuteChanged(false);
         }
      }

      public bool GroupByCategory
      {
         get => _groupByCategory;
         set
         {
            SetProperty(ref _groupByCategory, value);
            RaisePrintButtonExecuteChanged(false);
         }
      }

      /// <summary>
      /// Default view over the competition list; its current item is the only source of
      /// SelectedCompetition.
      /// </summary>
      public ICollectionView CompetitionCollection { get; }

      public DocumentModel Document
      {
         get => _document;
         set => SetProperty(ref _document, value);
      }

      /// <summary>
      /// Set from the last generator that produced a document and proposed as defaults in the save
      /// dialogs; they keep their earlier values when generation fails.
      /// </summary>
      protected string FileName { get; private set; }
      public string OutputPath { get; private set; }
      public string EventPath { get; private set; }

      /// <summary>
      /// Serves as the CanExecute of the World Cup standing command, so the database query runs
      /// whenever command states are raised.
      /// </summary>
      public bool HasWorldCup
      {
         get
         {
            // A missing event falls back to EventTypes.AllRound, so only selected events of a World
            // Cup type reach the database query.
            if (!Event.WorldCupTypes.Contains((_appContext.SelectedEvent?.Type) ?? EventTypes.AllRound))
               return false;
            using (IDbContext context = _appContext.GetDbContext())
            {
               return context.Set<WorldCupStage>().Any(x => x.Competitions.Any(c => c.CompetitionId == _selectedCompetition));
            }
         }
      }

      public bool IsWorldCupEvent => Event.WorldCupTypes.Contains((_appContext.SelectedEvent?.Type) ?? EventTypes.AllRound);

      public DelegateCommand SelectLiveCommand { get; }
      public DelegateCommand OpenPrintoutFolderCommand { get; }
      public DelegateCommand ExportTemplatesCommand { get; }
      public DelegateCommand GenerateDrawCommand { get; }
      public DelegateCommand GenerateResultCommand { get; }
      public DelegateCommand GenerateLapTimesCommand { get; }
      public DelegateCommand GenerateTranspondersCommand { get; }
      public DelegateCommand GenerateChampionshipCommand { get; }
      public DelegateCommand GenerateChampionshipDetailedCommand { get; }
      public DelegateCommand GenerateWorldCupStandingCommand { get; }
      public DelegateCommand GenerateScheduleCommand { get; }
      public DelegateCommand GenerateCompetitorsCommand { get; }
      public DelegateCommand GenerateOfficialsCommand { get; }
      public DelegateCommand GenerateConditionsCommand { get; }
      public DelegateCommand GenerateJudgeProtocolCommand { get; }
      public DelegateCommand SaveDocxCommand { get; }
      public DelegateCommand SavePdfCommand { get; }

      private void ExportPrintTemplates()
      {
         // A null, empty or whitespace result exports nothing.
         string targetDir = _dialogService.OpenDirectoryDialog(Rm.GetString("OpenTemplateDirectoryDialogTitle"), EventPath, true);
         if (string.IsNullOrWhiteSpace(targetDir)) return;
         _printService.ExportTemplatesToDirectory(targetDir);
      }

      private bool CanExecutePrintChampionship()
      {
         // Returns early before opening a database context when no competition is current.
         if (SelectedCompetition == 0) return false;
         using (var context = _appContext.GetDbContext())
         {
            return context.Set<ChampionshipStage>()
               .Any(x => x.CompetitionId == SelectedCompetition);
         }
      }

      private void SelectLive(IAppContext appContext)
      {
         // Without a live competition in the app context, the current selections stay as they are.
         if (appContext.SelectedCompetition == null) return;
         // Setting category and then division refreshes the filter before the position is
         // computed, so the index refers to the filtered list.
         SelectedCategory = appContext.SelectedCompetition.Category;
         if (appContext.SelectedCompetition.Division is Divisions division)
            SelectedDivision = division;
         // Counts the filtered items before the live competition to get its position; for example,
         // a live competition third in the view gives 2. If it is not in the view, the count
         // equals the item count, which puts the position past the last item, and CurrentChanged
         // then sets SelectedCompetition to 0.
         int index = CompetitionCollection.Cast<Competition>().TakeWhile(x => x.CompetitionId != appContext.SelectedCompetition.CompetitionId).Count();
         CompetitionCollection.MoveCurrentToPosition(index);
      }

      private void OpenPrintoutFolder(IAppContext appContext)
      {
         // The event is reloaded only to confirm it exists in the database; the folder that opens
         // comes from the app context.
         Event? evt = null;

         using (IDbContext context = appContext.GetDbContext())
         {
            evt = context.Set<Event>().FirstOrDefault(x => x.EventId == appContext.SelectedEvent.EventId);
         }

         if (evt != null && _appContext.EventFolder != null)
         {
            ShellLauncher.Open(_appContext.EventFolder);
         }
      }

      private void CompetitionCollectionOnCurrentChanged(object sender, EventArgs e)
      {
         // CurrentItem is null when the view is empty or the position is outside the items, which
         // maps to 0 and disables the competition-bound commands.
         var competition = (Competition)CompetitionCollection.CurrentItem;
         SelectedCompetition = competition?.CompetitionId ?? 0;
      }

      private void SavePdf()
      {
         // The last generator's FileName and OutputPath are proposed as the file name and folder.
         var saveResult = _dialogService.SaveFileDialog(Rm.GetString("SavePdfFileDialogTitle"), FileName, OutputPath, Rm.GetString("SavePdfFileDialogFilter"));
         // An unconfirmed dialog returns without touching Document or any stream.
         if (saveResult.Confirmed == false) return;
         Document.Save(saveResult.FileStream, new PdfSaveOptions());
         saveResult.FileStream.Close();
      }

      private void SaveDocx()
      {
         // Same flow as SavePdf, but written with DocxSaveOptions.
         var saveResult = _dialogService.SaveFileDialog(Rm.GetString("SaveDocxFileDialogTitle"), FileName, OutputPath, Rm.GetString("SaveDocxFileDialogFilter"));
         if (saveResult.Confirmed == false) return;
         Document.Save(saveResult.FileStream, new DocxSaveOptions());
         saveResult.FileStream.Close();
      }

      private bool CompetitionFilter(object obj)
      {
         // Items that are not a Competition are hidden.
         if (obj is not Competition c) return false;
         // Only World Cup events filter by division: a competition appears only under its own
         // division, and one with no division (null) appears only when SelectedDivision is 0 (Division_A).
         if (Event.WorldCupTypes.Contains(_appContext.SelectedEvent?.Type ?? EventTypes.AllRound))
         {
            // Example: in a World Cup event with SelectedDivision Division_B, a Division_A
            // competition fails here, while a Division_B one passes all five checks and then still
            // needs a matching category.
            if (c.Division == Divisions.Division_A && SelectedDivision != Divisions.Division_A) return false;
            if (c.Division == Divisions.Division_B && SelectedDivision != Divisions.Division_B) return false;
            if (c.Division == Divisions.Junior && SelectedDivision != Divisions.Junior) return false;
            if (c.Division == Divisions.NeoSenior && SelectedDivision != Divisions.NeoSenior) return false;
            if (c.Division is null or 0 && SelectedDivision != 0) return false;
         }
         // For every event type, a competition is shown only when its category equals
         // SelectedCategory.
         if (c.Category == SelectedCategory) return true;
         return false;
      }

      public void GenerateDocument(IDocumentGenerator generator)
      {
         // Only an InvalidOperationException from the generator is reported to the user; other
         // exceptions propagate to the caller.
         try
         {
            Document = generator.GenerateDocument();
         }
         catch (InvalidOperationException e)
         {
            FenraTorEventSource.Log.Warning("Could not generate document: " + e.Message);
            _dialogService.ShowNotification(string.Format(Rm.GetString("ErrorGeneratingDocument_Message"), e.Message),
               Rm.GetString("ErrorGeneratingDocument_Title"),
               MessageBoxImage.Error, null);
            return;
         }
         // After a failure the earlier Document, FileName and OutputPath remain, so saving still
         // writes the previous document.
         FileName = generator.FileName;
         OutputPath = generator.OutputPath;
         // The save commands are raised here because they depend on Document, which
         // RaisePrintButtonExecuteChanged does not cover.
         SaveDocxCommand.RaiseCanExecuteChanged();
         SavePdfCommand.RaiseCanExecuteChanged();
      }

      /// <summary>
      /// Takes a snapshot of the current selections for a generator; the World Cup id is looked up
      /// again on every call.
      /// </summary>
      private PrintContext GetPrintContext() => new PrintContext()
      {
         CompetitionId = _selectedCompetition,
         GroupByCategory = _groupByCategory,
         PrintVersion = _selectedPrintVersion,
         Category = _selectedCategory,
         Division = _selectedDivision,
         WorldCupId = GetWorldCupId()
      };

      public int? GetWorldCupId()
      {
         // Picks the first World Cup with a stage containing the selected competition; when
         // nothing matches, FirstOrDefault yields the default of WorldCupId's type.
         using (IDbContext context = _appContext.GetDbContext())
            return context.Set<WorldCup>()
               .Where(x => x.Stages.Any(s => s.Competitions.Any(c => c.CompetitionId == _selectedCompetition)))
               .Select(x => x.WorldCupId)
               .FirstOrDefault();
      }

      /// <summary>
      /// Checks if a document version was stored for the selected competition and document type. 
      /// If the stored version differs, asks user to update version and updates if confirmed.
      /// Finally writes document version to database.
      /// </summary>
      /// <typeparam name="T">The type of the document generator</typeparam>
      private void CheckAndStoreDocumentVersion<T>()
      {
         // get type of document
         DocumentTypes? documentType = null;
         // Only the result, draw and lap time generators map to a document type; for any other T
         // both the version check and the store are skipped.
         Type genType = typeof(T);
         if (genType == typeof(ResultDocumentGenerator))
            documentType = DocumentTypes.Result;
         if (genType == typeof(DrawDocumentGenerator))
            documentType = DocumentTypes.Draw;
         if (genType == typeof(LapTimeDocumentGenerator))
            documentType = DocumentTypes.LapTime;
         if (documentType.HasValue)
         {
            DocumentVersion documentVersion = _documentVersionService.GetDocumentVersion(this.SelectedCompetition, documentType.Value);
            // if document version exists and is different, ask user to update
            if (documentVersion != null && (int)SelectedPrintVersion < documentVersion.Version)
            {
               // Reached only when the selected version's number is below the stored one; for
               // example, stored 2 with selected 1 prompts, while selected 2 or 3 does not.
               _dialogService.ShowConfirmation(
                  string.Format(Rm.GetString("DifferenceInVersionDialogMessage"), SelectedPrintVersion.ToString(), ((PrintVersions)documentVersion.Version).ToString()),
                  Rm.GetString("DifferenceInVersionDialogTitle"),
                  MessageBoxImage.Question, dialogResult =>
                  {
                     // Accepting adopts the stored version through the property setter, which
                     // re-evaluates command states without refreshing the list.
                     if (dialogResult.Result == ButtonResult.Yes)
                     {
                        // set that version in UI
                        this.SelectedPrintVersion = (PrintVersions)documentVersion.Version;
                     }
                  });
            }
         }
         // The selected version is stored only for a tracked document type and a competition id
         // above 0.
         if (documentType.HasValue && this.SelectedCompetition > 0)
         {
            _documentVersionService.StoreDocumentVersion(this.SelectedCompetition, documentType.Value, this.SelectedPrintVersion);
         }
      }

      /// <summary>
      /// T needs a constructor that takes the app context and a PrintContext, because Activator
      /// passes both.
      /// </summary>
      public void GenerateDocument<T>()
      {
         // before the first print occurs somewhere, check document versions:
         this.CheckAndStoreDocumentVersion<T>();
         // The version check runs before the generator exists, so it also runs when creating the
         // generator then fails.
         PrintContext printContext;
         IDocumentGenerator gen;
         try
         {
            printContext = GetPrintContext();
            gen = (IDocumentGenerator)Activator.CreateInstance(typeof(T), _appContext, printContext);
         }
         catch (Exception e)
         {
            // Activator wraps constructor exceptions in TargetInvocationException, so the inner
            // message is shown when there is one.
            FenraTorEventSource.Log.Warning("Could not initialize Document Generator: " + (e.InnerException ?? e).Message);
            _dialogService.ShowNotification(string.Format(Rm.GetString("ErrorCreatingDocumentGeneratorMessage"), (e.InnerException ?? e).Message),
               Rm.GetString("ErrorCreatingDocumentGeneratorTitle"),
               MessageBoxImage.Warning);
            return;
         }
         GenerateDocument(gen);
      }

      /// <summary>
      /// Raises execution changed events for all print buttons prompting them to update their buttons.
      /// </summary>
      /// <param name="refreshCompetitionList">If true, also refreshes the collection view of the competition list. Set to false if the competition list did not change.</param>
      public void RaisePrintButtonExecuteChanged(bool refreshCompetitionList = true)
      {
         // Refresh re-runs CompetitionFilter over all competitions and can change the current
         // item.
         if (refreshCompetitionList)
         {
            CompetitionCollection.Refresh();
         }
         // The save commands are absent here; they change only together with Document.
         GenerateDrawCommand.RaiseCanExecuteChanged();
         GenerateResultCommand.RaiseCanExecuteChanged();
         GenerateLapTimesCommand.RaiseCanExecuteChanged();
         GenerateTranspondersCommand.RaiseCanExecuteChanged();
         GenerateJudgeProtocolCommand.RaiseCanExecuteChanged();
         GenerateChampionshipCommand.RaiseCanExecuteChanged();
         GenerateChampionshipDetailedCommand.RaiseCanExecuteChanged();
         GenerateWorldCupStandingCommand.RaiseCanExecuteChanged();
         GenerateScheduleCommand.RaiseCanExecuteChanged();
         GenerateCompetitorsCommand.RaiseCanExecuteChanged();
         GenerateOfficialsCommand.RaiseCanExecuteChanged();
         GenerateConditionsCommand.RaiseCanExecuteChanged();
      }
   }
}
