/*
 * A header control that exposes the event name, the competition title and a command as dependency
 * properties, so they can be bound from a view model. Double-clicking the title runs the command
 * to open event selection.
 */
using System.Windows;
using System.Windows.Input;

namespace FenraTor.Infrastructure.Controls;

/// <summary>
/// Displays the current event and competition.
/// </summary>
public partial class EventCompetitionHeader
{
    public static readonly DependencyProperty EventNameProperty =
        DependencyProperty.Register(nameof(EventName), typeof(string), typeof(EventCompetitionHeader));

    public static readonly DependencyProperty CompetitionTitleProperty =
        DependencyProperty.Register(nameof(CompetitionTitle), typeof(string), typeof(EventCompetitionHeader));

    public static readonly DependencyProperty OpenEventSelectionCommandProperty =
        DependencyProperty.Register(nameof(OpenEventSelectionCommand), typeof(ICommand), typeof(EventCompetitionHeader));

    public EventCompetitionHeader()
    {
        InitializeComponent();
    }

    public string EventName
    {
        get => (string)GetValue(EventNameProperty);
        set => SetValue(EventNameProperty, value);
    }

    public string CompetitionTitle
    {
        get => (string)GetValue(CompetitionTitleProperty);
        set => SetValue(CompetitionTitleProperty, value);
    }

    public ICommand OpenEventSelectionCommand
    {
        get => (ICommand)GetValue(OpenEventSelectionCommandProperty);
        set => SetValue(OpenEventSelectionCommandProperty, value);
    }

    private void OnTitleMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var command = OpenEventSelectionCommand;
        // Only a double click acts, and only when the command is set and can currently execute;
        // otherwise the event keeps routing unhandled. The command gets null as its parameter.
        if (e.ClickCount != 2 || command?.CanExecute(null) != true)
        {
            return;
        }

        // Marked handled before executing so parent elements do not also react to the same click.
        e.Handled = true;
        command.Execute(null);
    }
}
