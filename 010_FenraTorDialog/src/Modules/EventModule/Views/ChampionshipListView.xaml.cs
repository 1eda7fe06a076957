/*
 * Championship list view whose view model arrives by Unity property injection, where a
 * double-click triggers editing.
 */
using System.Windows.Controls;
using System.Windows.Input;
using FenraTor.Dialog.Modules.EventModule.ViewModels;
using Unity;

namespace FenraTor.Dialog.Modules.EventModule.Views;

public partial class ChampionshipListView : UserControl
{
	public ChampionshipListView()
	{
		InitializeComponent();
	}
	/// <summary>
	/// Unity calls this write-only setter after construction, and the setter assigns DataContext.
	/// </summary>
	[Unity.Dependency]
	public ChampionshipListViewModel ViewModel
	{
		set => DataContext = value;
	}

	private void Control_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
	{
		ChampionshipListViewModel vm = (ChampionshipListViewModel)DataContext;
		if (vm.EditCommand.CanExecute()) vm.EditCommand.Execute();
	}
}
