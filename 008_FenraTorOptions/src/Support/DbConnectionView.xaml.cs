using System.Diagnostics;
using System.Windows;

namespace FenraTor.Options.Support;

/// <summary>
/// The program's only window while it has no connection string: once one is saved the program starts
/// again to use it; closing the window ends the program.
/// </summary>
public partial class DbConnectionView : Window
{
    public DbConnectionView(DbConnectionViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.Saved += (_, _) =>
        {
            if (Environment.ProcessPath is { } program) Process.Start(program);
            Close();
        };
    }
}
