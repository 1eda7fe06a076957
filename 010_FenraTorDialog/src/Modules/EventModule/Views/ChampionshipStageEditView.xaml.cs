/*
 * Stage edit view with two constructors; only the one taking a view model sets DataContext, and
 * the parameterless one leaves it unset.
 */
using System.Windows.Controls;
using FenraTor.Dialog.Modules.EventModule.ViewModels;

namespace FenraTor.Dialog.Modules.EventModule.Views;

public partial class ChampionshipStageEditView : UserControl
{
	public ChampionshipStageEditView()
	{
		InitializeComponent();
	}
	public ChampionshipStageEditView(AddChampionshipStageViewModel viewModel)
	{
		InitializeComponent();
		DataContext = viewModel;
	}

}
