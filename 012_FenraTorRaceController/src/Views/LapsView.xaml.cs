/*
 * Lap table view whose DataGrid columns are generated from a DataTable exposed by LapsViewModel.
 * The constructor makes the view model the DataContext and subscribes to its PropertyChanged. A
 * change to PassingTable forces the columns to regenerate. Each generated column takes its header
 * from the matching DataColumn's caption and "Armband" extended property, has a fixed width, and
 * decimal columns get a race-time converter. Loading the view starts the passing table's
 * asynchronous initialization.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using FenraTor.Infrastructure.Converters;
using FenraTor.Infrastructure.Annotations;
using FenraTor.RaceController.ViewModels;

namespace FenraTor.RaceController.Views
{
    /// <summary>
    ///     Interaction logic for LapsView.xaml
    /// </summary>
    public partial class LapsView
    {
        public LapsView([NotNull] LapsViewModel viewModel)
        {
            // The NotNull attribute only annotates the parameter, so the explicit check is what
            // rejects null at runtime.
            if (viewModel == null) throw new ArgumentNullException(nameof(viewModel));

            InitializeComponent();
            DataContext = viewModel;
            viewModel.PropertyChanged += ViewModelOnPropertyChanged;
        }

        public LapsViewModel ViewModel => (LapsViewModel)DataContext;

        private void ViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == nameof(LapsViewModel.PassingTable))
            {
                // Switching AutoGenerateColumns off and on clears and rebuilds the generated
                // columns. DeferRefresh holds the item refresh until the using block ends.
                using (LapGrid.Items.DeferRefresh())
                {
                    LapGrid.AutoGenerateColumns = false;
                    LapGrid.AutoGenerateColumns = true;
                }
            }
        }

        private void DataGrid_OnAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            var viewModel = DataContext as LapsViewModel;
            // This cast requires ItemsSource to be a DataView and throws for any other source.
            var passingsData = ((DataView)LapGrid.ItemsSource).Table;
            // The "Lap" column is cancelled, so it never appears as a generated column.
            if (e.Column.Header.ToString() == "Lap")
            {
                e.Cancel = true;
                return;
            }

            var dataColumn = passingsData.Columns[e.PropertyName];
            // The anonymous header gives LapCompetitorHeaderTemplate a Caption and an Armband to
            // bind. The DataColumn is looked up by the property name, which is the column name.
            e.Column.Header = new { dataColumn.Caption, Armband = dataColumn.ExtendedProperties["Armband"] };
            e.Column.HeaderTemplate = (DataTemplate)Resources["LapCompetitorHeaderTemplate"];
            e.Column.Width = new DataGridLength(100);
            // In Passings mode the scale is always 3. In any other mode it uses LapTimePrecision,
            // for example 2 gives Scale 2, and falls back to 1 if the DataContext is not a
            // LapsViewModel.
            if (e.PropertyType == typeof(decimal))
                ((e.Column as DataGridTextColumn)!.Binding as Binding).Converter = new RaceTimeConverter
                {
                    Scale = ViewModel.TableMode == TableMode.Passings ? 3 : viewModel?.LapTimePrecision ?? 1
                };
        }

        /// <summary>
        /// Event handlers must return void, so this is async void. The view is shown before the
        /// passing table has finished initializing.
        /// </summary>
        private async void LapsView_OnLoaded(object sender, RoutedEventArgs e)
        {
            await ViewModel.InitializePassingTable();
        }
    }
}
