/*
 * Backs the event menu with five commands, each opening a named modal dialog through the Prism
 * dialog service with a localized title passed as the "title" parameter. All five are disabled
 * while the shared application context has no selected event, and the championship standing
 * command also needs that event to have at least one championship stored. The view model listens
 * to the context's PropertyChanged event and re-raises every command's CanExecuteChanged when
 * SelectedEvent changes, so bound menu entries enable or disable themselves.
 */
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Resources;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Resources.I18N;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using Unity;

namespace FenraTor.Dialog.Modules.EventModule;

public class EventMenuViewModel : ViewModel
{
	public IUnityContainer Container { get; }
	private readonly IFenraTorContext _appContext;
	private readonly IDialogService _dialogService;
	private static readonly ResourceManager resourceManager = new ResourceManager(typeof(Strings));
	public DelegateCommand OpenCompetitionsCommand { get; }
	public DelegateCommand OpenCompetitorsCommand { get; }
	public DelegateCommand OpenManageChampionshipsCommand { get; }
	public DelegateCommand OpenChampionshipStandingCommand { get; }
	public DelegateCommand OpenTeamsCommand { get; }
	public EventMenuViewModel(IUnityContainer container, IFenraTorContext appContext, IDialogService dialogService)
	{
		Container = container;
		_appContext = appContext;
		_dialogService = dialogService;
		OpenCompetitionsCommand = new DelegateCommand(OpenCompetitions, () => _appContext.SelectedEvent != null);
		OpenCompetitorsCommand = new DelegateCommand(OpenCompetitors, () => _appContext.SelectedEvent != null);
		OpenManageChampionshipsCommand = new DelegateCommand(OpenChampionships, () => _appContext.SelectedEvent != null);
		// Unlike the other four commands, this guard also queries the database, see
		// CanExecuteOpenChampionshipStanding.
		OpenChampionshipStandingCommand = new DelegateCommand(OpenChampionshipStanding, CanExecuteOpenChampionshipStanding);
		OpenTeamsCommand = new DelegateCommand(OpenTeams, () => _appContext.SelectedEvent != null);
		// Without this subscription, WPF would not re-query the commands' CanExecute after the
		// selected event changes.
		_appContext.PropertyChanged += AppContextOnPropertyChanged;
	}

	/// <summary>
	/// Returns false when no event is selected, when no stored row matches the selected event's id,
	/// or when that event has no championships. A new database context is opened and disposed on
	/// every evaluation.
	/// </summary>
	private bool CanExecuteOpenChampionshipStanding()
	{
		if (_appContext.SelectedEvent == null) return false;
		using IDbContext ctx = _appContext.GetDbContext();
		// Include loads the Championships collection in the same query, so Any() runs on already
		// loaded data.
		Event? currentEvent=ctx.Set<Event>()
			.Include(x => x.Championships)
			.FirstOrDefault(x => x.EventId == _appContext.SelectedEvent.EventId);
		if (currentEvent == null) return false;
		return currentEvent.Championships.Any();
	}

	private void OpenChampionshipStanding()
	{
		_dialogService.ShowDialog("ChampionshipStandingView",new DialogParameters{{"title",resourceManager.GetString("ChampionshipStanding_Title")}});
	}
	private void OpenChampionships()
	{
		_dialogService.ShowDialog("ChampionshipListView",new DialogParameters{{"title",resourceManager.GetString("ManageChampionship_Title")}});
	}
	private void OpenCompetitors()
	{
		_dialogService.ShowDialog("CompetitorListView",new DialogParameters{{"title",resourceManager.GetString("Competitors")}});
	}
	private void OpenTeams()
	{
		_dialogService.ShowDialog("TeamCompetitorListView",new DialogParameters{{"title",resourceManager.GetString("TeamCompetitorListView_Title")}});
	}
	private void OpenCompetitions()
	{
		_dialogService.ShowDialog("CompetitionListView",new DialogParameters{{"title",resourceManager.GetString("Competitions")}});
	}
	private void AppContextOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
	{
		if (propertyChangedEventArgs.PropertyName == nameof(IFenraTorContext.SelectedEvent))
		{
			OpenCompetitionsCommand.RaiseCanExecuteChanged();
			OpenCompetitorsCommand.RaiseCanExecuteChanged();
			OpenManageChampionshipsCommand.RaiseCanExecuteChanged();
			OpenChampionshipStandingCommand.RaiseCanExecuteChanged();
			OpenTeamsCommand.RaiseCanExecuteChanged();
		}
	}
}
