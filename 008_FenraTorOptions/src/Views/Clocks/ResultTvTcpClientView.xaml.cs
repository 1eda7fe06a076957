/*
 * Loads the TCP client view and binds the supplied view model as its data context.
 */
using System.Windows.Controls;

using FenraTor.Options.ViewModels.Clocks;

namespace FenraTor.Options.Views.Clocks;

public partial class ResultTvTcpClientView
{
    public ResultTvTcpClientView(ResultTvTcpClientViewModel viewModel)
    {
        InitializeComponent();
        this.DataContext = viewModel;
    }
}
