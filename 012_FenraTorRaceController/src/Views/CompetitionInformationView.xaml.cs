/*
 * Header-style view that wraps a central content slot and takes its
 * CompetitionInformationViewModel through the constructor. The hosted content and three visibility
 * switches are exposed as dependency properties, so a host can set or bind them. A double-click on
 * the conditions area runs the view model's edit-conditions command, but only when the command can
 * execute.
 */
using System.Windows;
using System.Windows.Input;
using FenraTor.RaceController.ViewModels;

namespace FenraTor.RaceController.Views;

/// <summary>
/// Interaction logic for CompetitionInformationView.xaml
/// </summary>
public partial class CompetitionInformationView
{
    /// <summary>
    /// No metadata is given, so CentralContent defaults to null until a host supplies content.
    /// </summary>
    public static readonly DependencyProperty CentralContentProperty = DependencyProperty.Register(nameof(CentralContent), typeof(object), typeof(CompetitionInformationView));

    /// <summary>
    /// These flags default to true through PropertyMetadata, so a host must set them to false to
    /// hide a part.
    /// </summary>
    public static readonly DependencyProperty ShowHeaderProperty = DependencyProperty.Register(nameof(ShowHeader), typeof(bool), typeof(CompetitionInformationView), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowEventNameProperty = DependencyProperty.Register(nameof(ShowEventName), typeof(bool), typeof(CompetitionInformationView), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowCompetitionNameProperty = DependencyProperty.Register(nameof(ShowCompetitionName), typeof(bool), typeof(CompetitionInformationView), new PropertyMetadata(true));

    public CompetitionInformationView(CompetitionInformationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// WPF bindings call GetValue and SetValue directly and bypass these CLR wrappers, so any extra
    /// logic added to the accessors would not run for bound values.
    /// </summary>
    public object CentralContent
    {
        get => GetValue(CentralContentProperty);
        set => SetValue(CentralContentProperty, value);
    }

    public bool ShowHeader
    {
        get => (bool)GetValue(ShowHeaderProperty);
        set => SetValue(ShowHeaderProperty, value);
    }

    public bool ShowEventName
    {
        get => (bool)GetValue(ShowEventNameProperty);
        set => SetValue(ShowEventNameProperty, value);
    }

    public bool ShowCompetitionName
    {
        get => (bool)GetValue(ShowCompetitionNameProperty);
        set => SetValue(ShowCompetitionNameProperty, value);
    }

    private void ConditionsOnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only ClickCount 2 qualifies; a triple click reports 3 and is ignored. A null or foreign
        // DataContext also skips the command.
        if (e.ClickCount != 2 || DataContext is not CompetitionInformationViewModel viewModel || !viewModel.EditConditionsCommand.CanExecute())
            return;

        viewModel.EditConditionsCommand.Execute();
        // The event is marked handled only after the command runs, so ignored clicks keep routing.
        e.Handled = true;
    }
}
