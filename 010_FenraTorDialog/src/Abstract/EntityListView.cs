/*
 * Builds a WPF list dialog entirely in code: a GridView-based ListView bound to the view model's
 * Entities, a bottom bar of command buttons and, optionally, a top search box bound to SearchText.
 * The GridView starts with no columns; AddColumn and AddCheckBoxColumn add them, and each header
 * sends its binding path to the view model's Sort command. Double-clicking a row or pressing Enter
 * runs Edit, and pressing Delete runs Delete, each only when CanExecute allows it. The Title is
 * looked up from the localized strings under the pluralized entity name.
 */
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows;
using System.Windows.Data;
using FenraTor.Dialog.Interfaces;
using FenraTor.Dialog.Resources.I18N;
using FenraTor.Infrastructure.Interfaces;
using WPFLocalizeExtension.Extensions;

namespace FenraTor.Dialog.Abstract;

/// <summary>
/// The constructor builds the layout with an empty GridView, so a list shows no columns until
/// AddColumn or AddCheckBoxColumn is called.
/// </summary>
public abstract class EntityListView<TEditView> : UserControl, IView where TEditView : IView
{
    /// <summary>
    /// Prefix for every localized lookup; a key is formed by appending a name to it, such as
    /// "AddButton_Content".
    /// </summary>
    private const string _resourceDict = "FenraTor.Dialog:Strings:";
    private readonly ListView _listView;
    /// <summary>
    /// The view model becomes the DataContext, so every binding path set below ("Entities", "Sort",
    /// "Add", "SearchText" and so on) names a member of that view model.
    /// </summary>
    protected EntityListView(IEntityListViewModel listViewModel, bool searchEnabled = false)
    {
        DataContext = listViewModel;
        Margin = new Thickness(8);
        MinHeight = 300;
        MaxHeight = 600;
        // For EntityListViewModel, EntityName is the entity type's name, so "Category" gives the
        // title key suffix "Categories".
        string entityName = PluralizeEntityName(listViewModel.EntityName);
        Title = LocExtension.GetLocalizedValue<string>(_resourceDict + entityName);

        _listView = new ListView
                   {
                       IsSynchronizedWithCurrentItem = true
                   };
        _listView.SetBinding(ItemsControl.ItemsSourceProperty, "Entities");
        _listView.View = new GridView();
        _listView.MouseDoubleClick += ListViewOnMouseDoubleClick;
        _listView.KeyDown += ListViewOnKeyDown;

        // A DockPanel lets its last child fill the remaining space, so the docked bars are added
        // first and the ListView last.
        DockPanel dockPanel = new DockPanel();
        StackPanel stackPanel = CreateButtonBar();
        DockPanel.SetDock(stackPanel, Dock.Bottom);
        dockPanel.Children.Add(stackPanel);
        if (searchEnabled)
        {
            Grid grid = CreateSearchBar();
            DockPanel.SetDock(grid, Dock.Top);
            dockPanel.Children.Add(grid);
        }
        dockPanel.Children.Add(_listView);
        AddChild(dockPanel);
    }

    /// <summary>
    /// Applies simple English plural rules: "City" becomes "Cities", "Day" becomes "Days" because a
    /// vowel comes before the y, "Box" becomes "Boxes", and "Skater" becomes "Skaters". Null, empty
    /// or whitespace names come back unchanged.
    /// </summary>
    private static string PluralizeEntityName(string entityName)
    {
        if (string.IsNullOrWhiteSpace(entityName))
        {
            return entityName;
        }

        if (entityName.EndsWith("y", StringComparison.InvariantCultureIgnoreCase) && entityName.Length > 1)
        {
            // The length check above makes indexing the second-to-last character valid; a bare "Y"
            // skips this rule and becomes "Ys".
            char beforeY = entityName[^2];
            if ("aeiou".IndexOf(char.ToLowerInvariant(beforeY)) < 0)
            {
                return entityName[..^1] + "ies";
            }
        }

        if (entityName.EndsWith("s", StringComparison.InvariantCultureIgnoreCase)
            || entityName.EndsWith("x", StringComparison.InvariantCultureIgnoreCase)
            || entityName.EndsWith("z", StringComparison.InvariantCultureIgnoreCase)
            || entityName.EndsWith("ch", StringComparison.InvariantCultureIgnoreCase)
            || entityName.EndsWith("sh", StringComparison.InvariantCultureIgnoreCase))
        {
            return entityName + "es";
        }

        return entityName + "s";
    }

    public string Title { get; }

    /// <summary>
    /// The header's CommandParameter is always the binding path, so Sort receives the property to
    /// sort on even when a separate display name is given.
    /// </summary>
    private GridViewColumn CreateColumn(string bindingPath, string name, double width)
    {
        GridViewColumn column = new GridViewColumn {Width = width};
        ((GridView)_listView.View).Columns.Add(column);
        // For example, AddColumn("Name") names the header "NameColumnHeader" and reads its text
        // from the key ending in "NameColumnHeader_Content".
        string columnName = $"{(string.IsNullOrWhiteSpace(name) ? bindingPath : name)}ColumnHeader";
        GridViewColumnHeader header = new GridViewColumnHeader() {Name = columnName, Content = LocExtension.GetLocalizedValue<string>(_resourceDict + columnName + "_Content"), CommandParameter = bindingPath};
        header.SetBinding(ButtonBase.CommandProperty, "Sort");
        column.Header = header;
        return column;
    }

    /// <summary>
    /// A width of NaN makes the GridViewColumn size itself automatically; stringFormat is applied
    /// only when it is non-empty.
    /// </summary>
    public GridViewColumn AddColumn(string bindingPath, string name = null, string stringFormat = null, double width = double.NaN)
    {
        GridViewColumn column = CreateColumn(bindingPath, name, width);

        Binding binding = new Binding(bindingPath);
        if (!String.IsNullOrEmpty(stringFormat))
        {
            binding.StringFormat = stringFormat;
        }
        column.DisplayMemberBinding = binding;

        return column;
    }

    /// <summary>
    /// The checkbox only displays the bound value: turning off hit testing stops clicks from
    /// toggling it.
    /// </summary>
    public GridViewColumn AddCheckBoxColumn(string bindingPath, string name = null, double width = double.NaN)
    {
        GridViewColumn column = CreateColumn(bindingPath, name, width);
        FrameworkElementFactory viewFactory = new FrameworkElementFactory(typeof(CheckBox));
        viewFactory.SetBinding(ToggleButton.IsCheckedProperty, new Binding(bindingPath));
        viewFactory.SetValue(IsHitTestVisibleProperty, false);
        DataTemplate dataTemplate = new DataTemplate {VisualTree = viewFactory};
        column.CellTemplate = dataTemplate;
        return column;
    }

   /// <summary>
   /// Buttons appear in the order Add, Edit, any extra buttons, Delete, Close. IsCancel lets Escape
   /// trigger the Close command.
   /// </summary>
   private StackPanel CreateButtonBar(string addBindingPath = "Add",
                                       string editBindingPath = "Edit",
                                       string deleteBindingPath = "Delete",
                                       string cancelBindingPath = "Close")
   {
       StackPanel bar = new StackPanel {Margin = new Thickness(8), Height = 26, Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right};
       Button addButton = new Button{ Content = LocExtension.GetLocalizedValue<string>(_resourceDict + "AddButton_Content"), MinWidth = 75, IsDefault = true};
       Button editButton = new Button { Content = LocExtension.GetLocalizedValue<string>(_resourceDict + "EditButton_Content"), MinWidth = 75, Margin = new Thickness(10, 0,  0, 0) };
       Button deleteButton = new Button { Content = LocExtension.GetLocalizedValue<string>(_resourceDict + "DeleteButton_Content"), MinWidth = 75, Margin = new Thickness(10, 0, 0, 0) };
       Button cancelButton = new Button { Content = LocExtension.GetLocalizedValue<string>(_resourceDict + "CloseButton_Content"), MinWidth = 75, Margin = new Thickness(10, 0, 0, 0) , IsCancel = true };

       addButton.SetBinding(ButtonBase.CommandProperty, addBindingPath);
       editButton.SetBinding(ButtonBase.CommandProperty, editBindingPath);
       deleteButton.SetBinding(ButtonBase.CommandProperty, deleteBindingPath);
       cancelButton.SetBinding(ButtonBase.CommandProperty, cancelBindingPath);

       bar.Children.Add(addButton);
       bar.Children.Add(editButton);
       AddExtraButtons(bar);
       bar.Children.Add(deleteButton);
       bar.Children.Add(cancelButton);

       return bar;
    }

    /// <summary>
    /// Override this to add buttons to the bar; they are placed between Edit and Delete. The
    /// default adds nothing.
    /// </summary>
    protected virtual void AddExtraButtons(Panel buttonBar)
    {
    }

    /// <summary>
    /// The 500 ms binding delay holds back writes to SearchText while the user types. The
    /// searchable view model refreshes its filter on each change, so this limits how often that
    /// happens.
    /// </summary>
    private Grid CreateSearchBar(string searchTextBinding = "SearchText")
    {
        Grid grid = new Grid{ Margin = new Thickness(5), Background = Brushes.LightGray };

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Label searchLabel = new Label { Content = LocExtension.GetLocalizedValue<string>(_resourceDict + "SearchLabel_Content") };
        TextBox searchTextBox = new TextBox();
        searchTextBox.SetBinding(TextBox.TextProperty, new Binding(searchTextBinding) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, Delay = 500 });

        // The label keeps the default column 0 (auto width), and the text box takes the star-sized
        // column with the rest of the width.
        Grid.SetColumn(searchTextBox, 1);

        grid.Children.Add(searchLabel);
        grid.Children.Add(searchTextBox);
        return grid;
    }

    // If a user double-clicks a row, then open the edit dialog for that row
    private void ListViewOnMouseDoubleClick(object sender, MouseButtonEventArgs mouseButtonEventArgs)
    {
        // In EntityListViewModel, Edit can execute only when an entity is selected, so
        // double-clicking empty space does nothing.
        if (((IEntityListViewModel)DataContext).Edit.CanExecute())
        {
            ((IEntityListViewModel)DataContext).Edit.Execute();
        }
    }

    // If a user presses Enter on a row, then open the edit dialog for that row.
    // If a user presses the Delete key, then delete the row.
    private void ListViewOnKeyDown(object sender, KeyEventArgs e)
    {
        // Keys other than Enter and Delete are left unhandled, so the ListView keeps its normal
        // keyboard navigation.
        switch (e.Key)
        {
            case Key.Enter:
                if (((IEntityListViewModel)DataContext).Edit.CanExecute())
                {
                    ((IEntityListViewModel)DataContext).Edit.Execute();
                }
                // The key is marked handled even when the command cannot run, so Enter never
                // passes on to other handlers.
                e.Handled = true;
                break;
            case Key.Delete:
                if (((IEntityListViewModel)DataContext).Delete.CanExecute())
                {
                    ((IEntityListViewModel)DataContext).Delete.Execute();
                }
                e.Handled = true;
                break;
        }
    }

    #region IView

    /// <summary>
    /// The IView member is implemented explicitly and forwards to the control's own DataContext.
    /// </summary>
    object IView.DataContext { get => DataContext; set => DataContext = value; }

    #endregion // IView
}
