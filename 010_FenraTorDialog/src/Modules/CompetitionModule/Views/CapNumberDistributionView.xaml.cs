using System.Windows.Controls;

namespace FenraTor.Dialog.Modules.CompetitionModule.Views;

/// <summary>
/// Asks for the first cap number; CapNumberDistributionViewModel is its view model.
/// </summary>
public partial class CapNumberDistributionView : UserControl
{
    public CapNumberDistributionView()
    {
        InitializeComponent();
    }
}
