/*
 * Builds the World Cup edit form in code by adding one control for each view-model property, named
 * after that property. TextBoxes are used for free text and ComboBoxes for choices.
 */
using FenraTor.Dialog.Abstract;
using FenraTor.Dialog.Modules.WorldCupModule.ViewModels;
using System.Windows.Controls;

namespace FenraTor.Dialog.Modules.WorldCupModule.Views
{
    /// <summary>
    /// Class for UI editor of World Cup
    /// </summary>
    public class WorldCupEditView : EntityEditView
    {
        public WorldCupEditView(WorldCupEditViewModel viewModel) : base(viewModel)
        {
            AddControl<TextBox>(nameof(WorldCupEditViewModel.Name));
            AddControl<ComboBox>(nameof(WorldCupEditViewModel.Season));
            AddControl<TextBox>(nameof(WorldCupEditViewModel.Sponsor));
            AddControl<ComboBox>(nameof(WorldCupEditViewModel.Rule));
            AddControl<ComboBox>(nameof(WorldCupEditViewModel.Category));
            AddControl<ComboBox>(nameof(WorldCupEditViewModel.EventCategory));
            // Called only after every control has been added.
            FinalizeDialog();
        }
    }
}
