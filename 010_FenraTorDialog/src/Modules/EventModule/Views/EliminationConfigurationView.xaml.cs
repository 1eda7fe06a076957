/*
 * Counts WPF validation errors raised within this control and tells its view model whether any are
 * outstanding.
 */
using FenraTor.Dialog.Modules.EventModule.ViewModels;
using System.Windows.Controls;

namespace FenraTor.Dialog.Modules.EventModule.Views
{
    /// <summary>
    /// Interaction logic for EliminationConfigurationView.xaml
    /// </summary>
    public partial class EliminationConfigurationView : UserControl
    {
        private int _validationErrorCount = 0;

        public EliminationConfigurationView()
        {
            InitializeComponent();
        }

        private void OnValidationError(object? sender, ValidationErrorEventArgs e)
        {
            // Added raises the count by one, and any other action, such as Removed, lowers it.
            _validationErrorCount += (e.Action == ValidationErrorEventAction.Added ? 1 : -1);
            // Clamped at zero so an unmatched removal cannot leave the count negative.
            if (_validationErrorCount < 0)
            {
                _validationErrorCount = 0;
            }
            // With any other DataContext the count still changes, but nothing is reported.
            if (DataContext is EliminationConfigurationViewModel viewModel)
            {
                viewModel.SetInputErrors(_validationErrorCount > 0);
            }
        }
    }
}
