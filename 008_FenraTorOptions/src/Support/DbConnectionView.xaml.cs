using System.Windows;
using FenraTor.Options.Resources.I18N;

namespace FenraTor.Options.Support;

/// <summary>
/// The program's only window while it has no connection string: once one is saved the user is told to
/// start the program again and it shuts down; closing the window ends the program.
/// </summary>
public partial class DbConnectionView : Window
{
    public DbConnectionView(DbConnectionViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.Saved += (_, _) =>
        {
            // This process still holds the single-instance guard, so a copy started from here would
            // exit: as after saving a licence, the user starts the program again.
            MessageBox.Show(Strings.SavedConnection_Message, Strings.SavedConnection_Title, MessageBoxButton.OK);
            Application.Current.Shutdown();
        };
    }

    // Shown with Show(), so IsCancel alone does not close the window.
    private void CancelButton_OnClick(object sender, RoutedEventArgs e) => Close();
}
