/*
 * Championship standing view; the view model constructor chains to the parameterless one, so
 * InitializeComponent runs before DataContext is set.
 */
using System.Windows.Controls;
using FenraTor.Dialog.Modules.EventModule.ViewModels;

namespace FenraTor.Dialog.Modules.EventModule.Views;

public partial class ChampionshipStandingView : UserControl
{
	public ChampionshipStandingView()
	{
		InitializeComponent();
	}
	public ChampionshipStandingView(ChampionshipStandingViewModel viewModel):this()
	{
		DataContext = viewModel;
	}

}
