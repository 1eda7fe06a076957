/*
 * Code-behind of the team competitor edit view. It takes its view model as DataContext, attaches
 * the view model's team member row validation rule to the member grid, and picks the add or edit
 * title from resources by IsNewEntity. The grid handlers let the view model set up each new member
 * row, commit edits on Enter, and send typing in a template cell straight into that cell's text
 * box.
 */
namespace FenraTor.Dialog.Modules.EventModule.Views {
    /// <summary>
    /// Interaction logic for TeamCompetitorEditView.xaml
    /// </summary>
    public partial class TeamCompetitorEditView : System.Windows.Controls.UserControl, FenraTor.Infrastructure.Interfaces.IView {

        private System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager(typeof(FenraTor.Dialog.Resources.I18N.Strings));

        public TeamCompetitorEditView(FenraTor.Dialog.Modules.EventModule.ViewModels.TeamCompetitorEditViewModel viewModel) {
            this.InitializeComponent();
            this.DataContext = viewModel;
            // The grid applies this rule to member rows when a row edit is committed.
            TeamMemberDataGrid.RowValidationRules.Add(viewModel.GetTeamMemberValidationRule());
        }
        
        public FenraTor.Dialog.Modules.EventModule.ViewModels.TeamCompetitorEditViewModel ViewModel {
            get {
                // The cast assumes DataContext is still a TeamCompetitorEditViewModel; any other
                // object there makes it throw.
                return ((FenraTor.Dialog.Modules.EventModule.ViewModels.TeamCompetitorEditViewModel)(this.DataContext));
            }
        }
        
        public string Title {
            get {
                if ((ViewModel.IsNewEntity == false)) {
                    return resourceManager.GetString("EditTeamCompetitor_Title");
                }
                return resourceManager.GetString("AddTeamCompetitor_Title");
            }
        }
        
        private void TeamMemberDataGrid_OnInitializingNewItem(object sender, System.Windows.Controls.InitializingNewItemEventArgs e) {
            // New grid rows are passed to the view model for setup only when they are
            // EditableTeamMember items.
            if ((e.NewItem is FenraTor.Dialog.Modules.EventModule.ViewModels.EditableTeamMember teamMember)) {
                ViewModel.InitializeTeamMember(teamMember);
            }
        }
        
        private void AutoCompleteBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if ((e.Key == System.Windows.Input.Key.Enter)) {
                // Enter inside the auto-complete box commits only the current cell edit.
                TeamMemberDataGrid.CommitEdit();
            }
        }
        
        private void TeamMemberDataGrid_OnPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e) {
            if (string.IsNullOrEmpty(e.Text)) {
                return;
            }
            // Only keystrokes on an editable template-column cell are handled. The first TextBox
            // inside that cell gets focus with its text selected; read-only cells and other
            // columns keep the grid's default behaviour.
            if ((e.Source is System.Windows.Controls.DataGrid)) {
                System.Windows.Controls.DataGridCell cell = (e.OriginalSource as System.Windows.Controls.DataGridCell);
                if ((cell != null)) {
                    if (cell.IsReadOnly) {
                        return;
                    }
                    else {
                        if ((cell.Column is System.Windows.Controls.DataGridTemplateColumn == false)) {
                            return;
                        }
                    }
                    System.Windows.Controls.TextBox textBox = FenraTor.Infrastructure.Extensions.DataGridExtension.GetVisualChild<System.Windows.Controls.TextBox>(cell);
                    textBox?.Focus();
                    if ((textBox == null)) {
                        return;
                    }
                    textBox.SelectAll();
                }
            }
        }

        /// <summary>
        /// Enter outside an auto-complete box commits the whole member row.
        /// </summary>
        private void TeamMemberDataGrid_OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if ((e.Key == System.Windows.Input.Key.Enter)) {
                TeamMemberDataGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            }
        }

        /// <summary>
        /// The explicit IView.DataContext passes straight through to the control's own DataContext.
        /// </summary>
        object FenraTor.Infrastructure.Interfaces.IView.DataContext {
            get => base.DataContext;
            set => base.DataContext = value;
        }
    }
}
