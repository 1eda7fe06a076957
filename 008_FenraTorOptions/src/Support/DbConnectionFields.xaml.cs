/*
 * Keeps the PasswordBox and the view model's Password in step both ways: copied in whenever the
 * DataContext changes, and copied back on every password edit.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenraTor.Options.Support;

public partial class DbConnectionFields : UserControl
{
    public DbConnectionFields()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => PasswordBox.Password = (DataContext as DbConnectionViewModel)?.Password ?? string.Empty;
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is DbConnectionViewModel viewModel) viewModel.Password = PasswordBox.Password;
    }
}
