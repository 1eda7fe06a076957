using System.Linq;
using System.Resources;
using System.Windows.Controls;
using FenraTor.Dialog.Resources.I18N;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views;

public partial class ExternalPersonListView : UserControl
{
    private readonly ResourceManager _resourceManager = new(typeof(Strings));

    public ExternalPersonListView()
    {
        InitializeComponent();
    }

    private void DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // hide some columns
        string[] propertiesToShow = ["Source", "Identifier"];
        if (!propertiesToShow.Contains(e.PropertyName.ToString()))
        {
            // Cancelling stops the grid from adding this column.
            e.Cancel = true;
            return;
        }

        // change the header translating from key
        string headerText = e.PropertyName.ToString();
        // For example, Source gives the key ExternalIdSource_Header; a key missing from the
        // resources leaves the header null.
        string headerKey = "ExternalId" + headerText + "_Header";
        e.Column.Header = _resourceManager.GetString(headerKey);
    }
}
