using System.Windows.Controls;

namespace FenraTor.Dialog.Modules.CompetitionModule.Views;

/// <summary>
/// Conditions of one competition; ConditionListViewModel is its view model.
/// </summary>
public partial class ConditionListView : UserControl
{
    public ConditionListView()
    {
        InitializeComponent();
    }
}
