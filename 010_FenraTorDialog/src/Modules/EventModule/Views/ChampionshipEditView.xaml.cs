/*
 * Championship edit view that binds its constructor-supplied view model and exposes DataContext to
 * IView callers.
 */
using System.Windows.Controls;
using FenraTor.Dialog.Modules.EventModule.ViewModels;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Dialog.Modules.EventModule.Views;

public partial class ChampionshipEditView : UserControl, IView
{
	/// <summary>
	/// This is a cast, so it throws if DataContext holds another type.
	/// </summary>
	public ChampionshipEditViewModel ViewModel => (ChampionshipEditViewModel)DataContext;
	public ChampionshipEditView(ChampionshipEditViewModel viewModel)
	{
		InitializeComponent();
		DataContext = viewModel;
	}

	object IView.DataContext
	{
		get => DataContext;
		set => DataContext = value;
	}

	public string Title { get; }
}
