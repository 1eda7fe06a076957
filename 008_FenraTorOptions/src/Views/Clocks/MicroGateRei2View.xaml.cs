/*
 * Loads the view and, when given its view model, binds it and adds the model's validation rule to
 * the inputs grid rows.
 */
using System.Resources;
using System.Windows.Controls;

using FenraTor.Options.Resources.I18N;
using FenraTor.Options.ViewModels.Clocks;

namespace FenraTor.Options.Views.Clocks;

/// <summary>
///     Interaction logic for MicroGateRei2View.xaml
/// </summary>
public partial class MicroGateRei2View
{
    public MicroGateRei2View() => InitializeComponent();

    public MicroGateRei2View(MicroGateRei2ViewModel viewModel) : this()
    {
        DataContext = viewModel;
        InputsGrid.RowValidationRules.Add(viewModel.GetValidationRule());
    }

    /// <summary>
    /// Gives lookups into the localized entries of the Strings resources.
    /// </summary>
    private readonly ResourceManager resourceManager = new ResourceManager(typeof(Strings));
}
