// Stand-in for DotNetKit's AutoCompleteComboBox: an editable ComboBox whose drop-down shows only the
// items whose text (per TextSearch.TextPath, else DisplayMemberPath, else ToString) contains the typed
// text. It filters through the default collection view of ItemsSource (on top of a filter already set
// there) and puts the earlier filter back when the focus leaves; a typed text equal to an item's text
// selects that item.
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace DotNetKit.Windows.Controls
{
    public class AutoCompleteComboBox : ComboBox
    {
        private bool _filtering;
        private Predicate<object> _ownFilter, _baseFilter;

        public AutoCompleteComboBox()
        {
            IsEditable = true;
            IsTextSearchEnabled = false; // the filter below takes the place of prefix completion
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => OnTypedTextChanged()));
            Unloaded += (_, _) => ClearFilter(View);
        }

        private ICollectionView View => ItemsSource == null ? null : CollectionViewSource.GetDefaultView(ItemsSource) is { CanFilter: true } v ? v : null;

        private TextBox EditableTextBox => Template?.FindName("PART_EditableTextBox", this) as TextBox;

        /// <summary>The item's text as the user sees and types it.</summary>
        private string TextOf(object item)
        {
            string path = TextSearch.GetTextPath(this);
            if (string.IsNullOrEmpty(path)) path = DisplayMemberPath;
            object value = item;
            if (!string.IsNullOrEmpty(path))
                foreach (string member in path.Split('.'))
                    value = value?.GetType().GetProperty(member)?.GetValue(value);
            return value?.ToString() ?? string.Empty;
        }

        private void OnTypedTextChanged()
        {
            var view = View;
            string text = Text ?? string.Empty;
            // Text written by a selection is not typed text.
            if (_filtering || view == null || (SelectedItem != null && TextOf(SelectedItem) == text)) return;
            _filtering = true;
            try
            {
                var textBox = EditableTextBox;
                int caret = textBox?.CaretIndex ?? text.Length;
                if (view.Filter != _ownFilter || _ownFilter == null) _baseFilter = view.Filter;
                if (text.Length == 0) ClearFilter(view);
                else
                {
                    var baseFilter = _baseFilter;
                    view.Filter = _ownFilter = item => (baseFilter?.Invoke(item) ?? true) && TextOf(item).Contains(text, StringComparison.CurrentCultureIgnoreCase);
                }
                object match = view.Cast<object>().FirstOrDefault(i => string.Equals(TextOf(i), text, StringComparison.CurrentCultureIgnoreCase));
                if (match != null) SelectedItem = match;
                else if (SelectedItem != null)
                {
                    SelectedItem = null;
                    Text = text; // clearing the selection must not take the typed text with it
                }
                if (IsKeyboardFocusWithin) IsDropDownOpen = text.Length > 0 && !view.IsEmpty;
                if (textBox != null)
                {
                    textBox.SelectionLength = 0; // selecting or opening the drop-down selects all text; keep typing where it was
                    textBox.CaretIndex = Math.Min(caret, textBox.Text.Length);
                }
            }
            finally { _filtering = false; }
        }

        /// <summary>Puts back the filter the view had before this box filtered it.</summary>
        private void ClearFilter(ICollectionView view)
        {
            if (view != null && _ownFilter != null && view.Filter == _ownFilter) view.Filter = _baseFilter;
            _ownFilter = null;
        }

        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);
            if (!(bool)e.NewValue) ClearFilter(View);
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (oldValue != null) ClearFilter(CollectionViewSource.GetDefaultView(oldValue));
            base.OnItemsSourceChanged(oldValue, newValue);
        }
    }
}
