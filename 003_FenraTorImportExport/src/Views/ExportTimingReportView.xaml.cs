/*
 * Loads only its XAML; it has no view-model constructor and sets no DataContext.
 */
namespace FenraTor.ImportExport.Views
{
    using System.Windows.Controls;

    public partial class ExportTimingReportView : UserControl
    {
        public ExportTimingReportView()
        {
            this.InitializeComponent();
        }
    }
}
