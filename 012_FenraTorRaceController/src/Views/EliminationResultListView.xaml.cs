/*
 * Turns a left double-click on an entry in the missing-evidence list into the view model's
 * eliminate-missing-participant command for that entry.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.ViewModels;

namespace FenraTor.RaceController.Views;

/// <summary>
/// Interaction logic for EliminationResultListView.xaml
/// </summary>
public partial class EliminationResultListView
{
    public EliminationResultListView()
    {
        InitializeComponent();
    }

    private void MissingEvidence_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // ContainerFromElement maps the clicked element to its ListBoxItem. A click on empty list
        // space yields no container, and the handler returns without marking the event handled.
        if (e.ChangedButton != MouseButton.Left
            || sender is not ListBox listBox
            || e.OriginalSource is not DependencyObject source
            || ItemsControl.ContainerFromElement(listBox, source) is not ListBoxItem { DataContext: EliminationParticipantDisplay participant }
            || DataContext is not EliminationResultListViewModel viewModel) return;

        // CanExecute is checked with the same participant that Execute receives.
        if (!viewModel.EliminateMissingParticipantCommand.CanExecute(participant)) return;
        
        viewModel.EliminateMissingParticipantCommand.Execute(participant);
        e.Handled = true;
    }
}
