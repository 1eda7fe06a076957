/*
 * Builds an entity edit form as a two-column grid, with a localized label on the left and a bound
 * input on the right, one auto-height row per field. The constructor makes the view model the
 * DataContext, so every binding path resolves against it, and builds the window title from
 * localized templates. Derived views call AddControl once per field in display order, then call
 * FinalizeDialog once to add a stretching spacer row and a row with Save and Cancel buttons bound
 * to commands by name. _currentRow is shared between AddRowDefinition and SetGridPosition, so each
 * control must be positioned right after its row is added.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DotNetKit.Windows.Controls;
using FenraTor.Dialog.Controls;
using FenraTor.Dialog.Interfaces;
using FenraTor.Infrastructure.Interfaces;
using WPFLocalizeExtension.Extensions;

namespace FenraTor.Dialog.Abstract
{
    public abstract class EntityEditView : UserControl, IView
    {
        /// <summary>
        /// Prefix of every localization key, in the assembly:dictionary: form used by LocExtension;
        /// keys are built by appending a name, for example the prefix plus "SaveButton_Content".
        /// </summary>
        private const string _resourceDict = @"FenraTor.Dialog:Strings:";

        /// <summary>
        /// Protected and not readonly, so a derived view can change it before adding fields;
        /// Thickness is a struct, so a change only affects controls created afterwards.
        /// </summary>
        protected Thickness DefaultFieldMargin = new(4, 2, 4, 2);
        private readonly Grid _grid;
        /// <summary>
        /// Index of the row that SetGridPosition uses when no row is given.
        /// </summary>
        private int _currentRow;
        public string Title { get; }

        protected EntityEditView(IEntityEditViewModel viewModel)
        {
            DataContext = viewModel;
            // The chosen template receives the localized entity name as its argument; that name is
            // looked up under a key equal to the entity type's name.
            string template = viewModel.IsNewEntity ? LocExtension.GetLocalizedValue<string>(_resourceDict + "NewEntityTemplate") : LocExtension.GetLocalizedValue<string>(_resourceDict + "EditEntityTemplate");
            Title = string.Format(template, LocExtension.GetLocalizedValue<string>(_resourceDict + viewModel.EntityName));

            _grid = new()
            {
                Margin = new(8),
            };
            // Column 0 sizes to the widest label; column 1 takes all remaining width for the input
            // fields.
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            AddChild(_grid);
        }

        private void AddRowDefinition(RowDefinition rowDefinition)
        {
            // Counting before adding gives the index of the row about to be added; with 3 rows
            // present, the new row gets index 3.
            _currentRow = _grid.RowDefinitions.Count();
            _grid.RowDefinitions.Add(rowDefinition);
        }

        private void SetGridPosition(UIElement element, int column = 1, int? row = null)
        {
            Grid.SetColumn(element, column);
            Grid.SetRow(element, row ?? _currentRow);
        }

        protected TUIElement AddControl<TUIElement>(string binding, string collectionBinding = null, string name = null, bool readOnly = false) where TUIElement : UIElement, new()
        {
            // The default collection path appends "Collection" to the value path, so binding
            // "Category" lists items from "CategoryCollection"; only the two combo box builders
            // use it.
            string cb = string.IsNullOrEmpty(collectionBinding) ? binding + "Collection" : collectionBinding;
            UIElement element;
            string type = typeof(TUIElement).Name;
            // Dispatch is by the simple type name; any type not listed must derive from
            // UserControl, or a NotImplementedException is thrown.
            switch (type)
            {
                case nameof(TextBox):
                    element = CreateTextBox(binding, readOnly);
                    break;
                case nameof(DatePicker):
                    element = CreateDatePicker(binding);
                    break;
                case nameof(DateTimeControl):
                    element = CreateDateTimeControl(binding);
                    break;
                case nameof(CheckBox):
                    element = CreateCheckBox(binding);
                    break;
                case nameof(ComboBox):
                    element = CreateComboBox(binding, cb);
                    break;
                case nameof(AutoCompleteComboBox):
                    element = CreateAutoCompleteBox(binding, cb);
                    break;
                case nameof(Xceed.Wpf.Toolkit.IntegerUpDown):
                    element = CreateIntegerUpDown(binding);
                    break;
                case nameof(BrowseFolder):
                    element = CreateBrowseFolder(binding);
                    break;
                default:
                    if (typeof(TUIElement).IsSubclassOf(typeof(UserControl)))
                    {
                        element = CreateUserControl<TUIElement>(binding);
                        break;
                    }
                    else throw new NotImplementedException($"Create method for <{type}> is not implemented");
            }
            // The label name defaults to the binding path, so binding "Name" gets a label named
            // "NameLabel" with text from the "NameLabel_Content" resource.
            AddControl(element, string.IsNullOrEmpty(name) ? binding : name);
            return (TUIElement)element;
        }

        private UIElement CreateUserControl<TUIElement>(string binding) where TUIElement : UIElement, new()
        {
            UserControl tUIElement = new TUIElement() as UserControl;
            tUIElement.Margin = DefaultFieldMargin;
            // The user control's DataContext is bound to the property itself, so its own bindings
            // resolve against that sub-object rather than the view model.
            tUIElement.SetBinding(DataContextProperty, new Binding(binding));
            return tUIElement;
        }

        protected void AddControl(UIElement element, string name)
        {
            // Each field gets its own auto-height row; the label goes into column 0 and the
            // element into the default column 1 of that same row.
            AddRowDefinition(new RowDefinition { Height = GridLength.Auto });
            var label = CreateLabel(name);
            SetGridPosition(label, column: 0);
            _grid.Children.Add(label);

            SetGridPosition(element);
            _grid.Children.Add(element);
        }

        private Label CreateLabel(string name)
        {
            string label = name + "Label";
            return new()
            {
                Name = label,
                Content = LocExtension.GetLocalizedValue<string>(_resourceDict + label + "_Content")
            };
        }

        private Xceed.Wpf.Toolkit.IntegerUpDown CreateIntegerUpDown(string binding)
        {
            Xceed.Wpf.Toolkit.IntegerUpDown element = new()
            {
                Margin = DefaultFieldMargin,
            };
            element.SetBinding(Xceed.Wpf.Toolkit.IntegerUpDown.ValueProperty, new Binding(binding)
            {
                ValidatesOnDataErrors = true,
            });
            return element;
        }

        private BrowseFolder CreateBrowseFolder(string binding)
        {
            BrowseFolder browseFolder = new()
            {
                Margin = DefaultFieldMargin,
                Dialog = { ShowNewFolderButton = true }
            };

            // The binding is set on the inner text box; PropertyChanged writes and validates on
            // every keystroke instead of on focus loss.
            browseFolder.FolderPathTextBox.SetBinding(TextBox.TextProperty, new Binding(binding)
            {
                ValidatesOnDataErrors = true,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            return browseFolder;
        }

        private TextBox CreateTextBox(string binding, bool readOnly)
        {
            TextBox element = new()
            {
                Margin = DefaultFieldMargin,
            };
            // Read-only fields use OneWay so the box never writes back, and IsReadOnly below
            // blocks typing.
            element.SetBinding(TextBox.TextProperty, new Binding(binding)
            {
                ValidatesOnDataErrors = true,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay
            });
            element.IsReadOnly = readOnly;
            return element;
        }

        private DatePicker CreateDatePicker(string binding)
        {
            DatePicker element = new()
            {
                Margin = DefaultFieldMargin,
            };
            element.SetBinding(DatePicker.SelectedDateProperty, new Binding(binding)
            {
                ValidatesOnDataErrors = true,
            });
            return element;
        }

        private DateTimeControl CreateDateTimeControl(string binding)
        {
            // Stackpanel => DatePicker + TimePicker
            DateTimeControl element = new()
            {
                Orientation = Orientation.Horizontal,
            };
            DatePicker dp = new()
            {
                Margin = new(4, 2, 2, 2),
            };
            // StartTime is set to 12:00; the margins of both pickers together match
            // DefaultFieldMargin across the pair.
            Xceed.Wpf.Toolkit.TimePicker tp = new()
            {
                Margin = new(2, 2, 4, 2),
                StartTime = new(12, 0, 0)
            };
            element.Children.Add(dp);
            element.Children.Add(tp);

            // Both pickers bind the same DateTime property; writes from the date picker pass
            // through DatePartConverter, so picking a day while the time picker shows 14:30 stores
            // that day at 14:30 instead of at midnight.
            dp.SetBinding(DatePicker.SelectedDateProperty, new Binding(binding)
            {
                ValidatesOnDataErrors = true,
                Converter = new DatePartConverter(tp),
            });
            // The time picker writes its full DateTime value straight back to the property.
            tp.SetBinding(Xceed.Wpf.Toolkit.TimePicker.ValueProperty, new Binding(binding));
            return element;
        }

        /// <summary>
        /// Keeps the time of day shown by the time picker when the date picker writes a new date.
        /// </summary>
        private sealed class DatePartConverter : IValueConverter
        {
            private readonly Xceed.Wpf.Toolkit.TimePicker _timePicker;

            public DatePartConverter(Xceed.Wpf.Toolkit.TimePicker timePicker) => _timePicker = timePicker;

            /// <summary>
            /// Values from the source reach the date picker unchanged.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value;

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
                => value is DateTime date && _timePicker.Value is DateTime time ? date.Date + time.TimeOfDay : value;
        }

        private CheckBox CreateCheckBox(string binding)
        {
            CheckBox element = new()
            {
                Margin = DefaultFieldMargin,
            };
            element.SetBinding(CheckBox.IsCheckedProperty, new Binding(binding)
            {
                ValidatesOnDataErrors = true,
            });
            return element;
        }

        private ComboBox CreateComboBox(string binding, string collectionBinding)
        {
            ComboBox element = new()
            {
                Margin = DefaultFieldMargin,
            };
            // Without a value path, only the item list is bound and the selection is left unbound.
            if (!string.IsNullOrEmpty(binding))
            {
                element.SetBinding(ComboBox.SelectedItemProperty, new Binding(binding)
                {
                    ValidatesOnDataErrors = true,
                });
            }
            element.SetBinding(ComboBox.ItemsSourceProperty, collectionBinding);
            return element;
        }

        private AutoCompleteComboBox CreateAutoCompleteBox(string binding, string collectionBinding)
        {
            AutoCompleteComboBox element = new()
            {
                Margin = DefaultFieldMargin,
            };
            if (!string.IsNullOrEmpty(binding))
            {
                // LostFocus writes the selection to the source only when the control loses focus,
                // not on every change while the user types or filters.
                element.SetBinding(ComboBox.SelectedItemProperty, new Binding(binding)
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                    ValidatesOnDataErrors = true,
                });
            }
            element.SetBinding(ComboBox.ItemsSourceProperty, collectionBinding);
            return element;
        }

        public void FinalizeDialog(string saveBinding = "Save", string cancelBinding = "Cancel")
        {
            // The star-height row absorbs spare height and pushes the buttons to the bottom;
            // _currentRow then points at the 44-pixel button row. With three fields in rows 0 to
            // 2, the spacer is row 3 and the buttons are row 4.
            _grid.RowDefinitions.Add(new RowDefinition());
            _currentRow = _grid.RowDefinitions.Count();
            _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });

            StackPanel panel = new()
            {
                Margin = new(8),
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            SetGridPosition(panel);

            Button saveButton = new()
            {
                MinWidth = 75,
                Content = LocExtension.GetLocalizedValue<string>(_resourceDict + "SaveButton_Content"),
                IsDefault = true,
            };
            // The command is bound by path on the view model, so the button is disabled whenever
            // that command's CanExecute returns false.
            saveButton.SetBinding(Button.CommandProperty, saveBinding);

            Button cancelButton = new()
            {
                MinWidth = 75,
                Content = LocExtension.GetLocalizedValue<string>(_resourceDict + "CancelButton_Content"),
                IsCancel = true,
                Margin = new(10, 0, 0, 0),
            };
            cancelButton.SetBinding(Button.CommandProperty, cancelBinding);

            panel.Children.Add(saveButton);
            panel.Children.Add(cancelButton);

            _grid.Children.Add(panel);
        }
    }
}
