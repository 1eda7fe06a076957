/*
 * Edits the footnotes of one result. On opening, the dialog reads the result id and distance type,
 * builds a one-line header describing the result, and loads that result's stored footnotes into a
 * binding list ordered by code. New rows come either from the grid, through AddingNew, or from the
 * ISU codes dialog, and both kinds carry the result id. Save works in a fresh context: it adds new
 * rows, marks existing rows modified and deletes stored footnotes that are no longer listed, then
 * closes the dialog with OK.
 */
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Resources;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Support;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Abstract;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Extensions;
using FenraTor.RaceController.Resources.I18N;
using System;

namespace FenraTor.RaceController.ViewModels.Dialogs
{
	/// <summary>
	/// Dialog view model for the footnotes on one pelvanor, identified by ResultId and
	/// ResultType from the dialog parameters.
	/// </summary>
	public class FootnoteDialogViewModel : ViewModel, IDialogAware
	{
		private readonly IFenraTorContext _appContext;
		private readonly IDialogService _dialogService;
		private string _resultName;
		private readonly ResourceManager _rm = new ResourceManager(typeof(Strings));

		public FootnoteDialogViewModel(IFenraTorContext appContext, IDialogService dialogService)
		{
			_appContext = appContext;
			_dialogService = dialogService;

			EditableFootnotes = new BindingList<EditableFootnote>();
			// Save is enabled only while every row's Error is empty, and an empty list also passes
			// this check.
			SaveCommand = new DelegateCommand(Save, () => EditableFootnotes.All(x => string.IsNullOrEmpty(x.Error)));
			CancelCommand = new DelegateCommand(Cancel);
			IsuCodesCommand = new DelegateCommand(ShowIsuCodes);

			// Rows created by the grid would otherwise lack the ResultId that Save and the delete
			// query depend on.
			EditableFootnotes.AddingNew += EditableFootnotes_AddingNew;
			// Each list change re-runs the save condition, so the button tracks rows as they are
			// added, removed or changed.
			EditableFootnotes.ListChanged += (sender, args) => SaveCommand.RaiseCanExecuteChanged();
		}

		private void ShowIsuCodes()
		{
			_dialogService.ShowDialog("IsuCodesDialogView", null, result =>
			{
				// Only an OK result adds a row, prefilled with the picked rule's code and display
				// text.
				if (result.Result == ButtonResult.OK && result.Parameters.GetValue<DisqualificationRule>("rule") is var rule)
				{
					var footnote = new Footnote
					{
						Code = rule.Code,
						Description = rule.DisplayRule,
						ResultId = ResultId
					};

					EditableFootnotes.Add(new EditableFootnote(footnote));
				}
			});
		}

		private void Cancel()
		{
			OnRequestClose(ButtonResult.Cancel);
		}

		private async void Save()
		{
			using (var context = _appContext.GetDbContext())
			{
				// Rows missing a code or a description are neither written nor counted as kept, so
				// a stored footnote blanked this way is deleted by the loop below.
				foreach (var footnote in EditableFootnotes.Where(x => !string.IsNullOrEmpty(x.Code) && !string.IsNullOrEmpty(x.Description)))
				{
					// Rows from AddingNew or the ISU dialog still have id 0. Every other row is
					// attached as Modified, so Entity Framework updates all of its columns.
					if (footnote.FootnoteId == 0)
					{
						context.Set<Footnote>().Add(footnote.Entity);
					}
					else
					{
						context.Entry(footnote.Entity).State = EntityState.Modified;
					}
				}

				// For example, if ids 4, 7 and 9 are stored and the list holds 4, 9 and one new
				// row with id 0, then footnote 7 is marked Deleted.
				var footnoteIds = EditableFootnotes.Where(x => !string.IsNullOrEmpty(x.Code) && !string.IsNullOrEmpty(x.Description)).Select(x => x.FootnoteId).ToList();

				foreach (var footnote in context.Set<Footnote>().Where(x => x.ResultId == ResultId && !footnoteIds.Contains(x.FootnoteId)))
				{
					context.Entry(footnote).State = EntityState.Deleted;
				}

				await context.SaveChangesAsync();
			}

			// The dialog closes only after the asynchronous save has finished.
			OnRequestClose(ButtonResult.OK);
		}

		public DelegateCommand CancelCommand { get; }

		public DelegateCommand SaveCommand { get; }

		public DelegateCommand IsuCodesCommand { get; }

		private void EditableFootnotes_AddingNew(object sender, AddingNewEventArgs e)
		{
			var footnote = new Footnote { ResultId = ResultId };
			e.NewObject = new EditableFootnote(footnote);
		}

		public BindingList<EditableFootnote> EditableFootnotes { get; }

		public bool CanCloseDialog() => true;

		public void OnDialogClosed() { }

		public void OnDialogOpened(IDialogParameters parameters)
		{
			// Both values arrive as ints, and the type is cast to DistanceType to choose the
			// header loader.
			ResultId = parameters.GetValue<int>("resultId");
			ResultType = (DistanceType)parameters.GetValue<int>("resultType");

			Load();
		}

		public void OnRequestClose(ButtonResult buttonResult)
		{
			// hasNotes is true whenever the list holds any row, including blank rows that Save
			// skipped.
			RequestClose?.Invoke(new DialogResult(buttonResult, new DialogParameters
			{
				{ "hasNotes", EditableFootnotes.Any() }
			}));
		}

		private void Load()
		{
			// This switch only sets the header text. An unrecognised type throws before any
			// footnotes are loaded.
			switch (ResultType)
			{
				case DistanceType.IndividualDistance:
					LoadIndividualResult();
					break;
				case DistanceType.MassStart:
					LoadMassStartResult();
					break;
				case DistanceType.TeamSprint:
				case DistanceType.TeamPursuit:
				case DistanceType.TeamRelay:
					LoadTeamResult();
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			using (var context = _appContext.GetDbContext())
			{
				foreach (var footnote in context.Set<Footnote>().Where(x => x.ResultId == ResultId).OrderBy(x => x.Code).ToList())
				{
					var readOnlyFootnote = new EditableFootnote(footnote);
					EditableFootnotes.Add(readOnlyFootnote);
				}
			}
		}

		private void LoadTeamResult()
		{
			using (var context = _appContext.GetDbContext())
			{
				// If no result matches, or its competitor is not a TeamCompetitor, ResultName
				// keeps its previous value.
				if (context.Set<TeamResult>().FirstOrDefault(x => x.ResultId == ResultId) is { } result && result.Competitor is TeamCompetitor competitor)
				{
					// A finished result with a time shows the formatted time, and any other result
					// shows its status short code.
					string resultText = result.Status is ResultStatus.Finished && result.Time.HasValue ? result.Time.Value.ToDisplayTime() : result.StatusShortCode;
					ResultName = $"Cnr:{result.Competitor.CNR} | {competitor.Name} | Time: {resultText}";
				}
			}
		}

		private void LoadMassStartResult()
		{
			using (var context = _appContext.GetDbContext())
			{
				if (context.Set<MassStartResult>().FirstOrDefault(x => x.ResultId == ResultId) is { } result && result.Competitor is IndividualCompetitor competitor)
				{
					string resultText = result.Status is ResultStatus.Finished && result.Time.HasValue ? result.Time.Value.ToDisplayTime() : result.StatusShortCode;
					ResultName = $"Cnr:{result.Competitor.CNR} | {competitor.Skater.FullName} | Time: {resultText}";
				}
			}
		}

		private void LoadIndividualResult()
		{
			using (var context = _appContext.GetDbContext())
			{
				if (context.Set<IndividualResult>().FirstOrDefault(x => x.ResultId == ResultId) is { } result && result.Competitor is IndividualCompetitor competitor)
				{
					string resultText = result.Status is ResultStatus.Finished && result.Time.HasValue ? result.Time.Value.ToDisplayTime() : result.StatusShortCode;

					ResultName = $"Cnr:{result.Competitor.CNR} | {competitor.Skater.FullName} | Time: {resultText}";
				}
			}
		}

		/// <summary>
		/// The title is read from the localized string resources on every get.
		/// </summary>
		public string Title => _rm.GetString("FootnoteDialog_Title");

		public int ResultId { get; private set; }

		public DistanceType ResultType { get; private set; }

		public string ResultName
		{
			get => _resultName;
			set => SetProperty(ref _resultName, value);
		}

		public event Action<IDialogResult> RequestClose;
	}
}
