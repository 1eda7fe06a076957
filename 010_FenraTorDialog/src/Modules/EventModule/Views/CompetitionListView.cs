/*
 * Lists competitions in a grid and adds a Copy button beside the standard list buttons. A Division
 * column appears only when the view model reports a World Cup license.
 */
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using FenraTor.Dialog.Abstract;
using FenraTor.Dialog.Modules.EventModule.ViewModels;
using FenraTor.Dialog.Resources.I18N;

namespace FenraTor.Dialog.Modules.EventModule.Views;

public class CompetitionListView : EntityListView<CompetitionEditView>
{
    public CompetitionListView(CompetitionListViewModel listViewModel)
        : base(listViewModel, false)
    {
        AddColumn("ScheduleNumber");
        AddColumn("ScheduleTime");
        AddColumn("Name");
        AddColumn("CategoryDisplayValue", "Category");
        if (listViewModel.HasWorldCupLicense)
        {
            AddColumn("DivisionDisplayValue", "Division");
        }

        AddColumn("NumberDisplayValue", "DistanceNumber");
    }

    protected override void AddExtraButtons(Panel buttonBar)
    {
        var copyButton = new Button
        {
            Content = new ResourceManager(typeof(Strings)).GetString("CompetitionCopyAction")!,
            MinWidth = 75,
            Margin = new Thickness(10, 0, 0, 0),
        };
        // Binds by path to a Copy command, resolved from the button's data context once the button
        // joins the button bar.
        copyButton.SetBinding(ButtonBase.CommandProperty, "Copy");
        buttonBar.Children.Add(copyButton);
    }
}
