// Stand-in for the Xceed WPF Toolkit's IntegerUpDown: a text box holding a nullable integer Value kept
// within Minimum..Maximum; typed text sets Value, Value is shown as text, Up/Down keys and the mouse
// wheel step it by Increment.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Unlike the Xceed IntegerUpDown, which is a control of its own with spinner buttons beside
    /// the text, this stub is a plain TextBox with no buttons, so a value can be stepped only with
    /// the Up and Down keys or the mouse wheel.
    /// </summary>
    public class IntegerUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(int?), typeof(IntegerUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((IntegerUpDown)d).ShowValue(), (d, v) => ((IntegerUpDown)d).Clamp((int?)v)));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(int), typeof(IntegerUpDown),
            new PropertyMetadata(int.MinValue, (d, _) => d.CoerceValue(ValueProperty)));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(int), typeof(IntegerUpDown),
            new PropertyMetadata(int.MaxValue, (d, _) => d.CoerceValue(ValueProperty)));

        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(
            nameof(Increment), typeof(int), typeof(IntegerUpDown), new PropertyMetadata(1));

        private bool _typing;

        public int? Value { get => (int?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public int Minimum { get => (int)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public int Maximum { get => (int)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
        public int Increment { get => (int)GetValue(IncrementProperty); set => SetValue(IncrementProperty, value); }

        private object Clamp(int? value) => value.HasValue ? Math.Max(Minimum, Math.Min(Maximum, value.Value)) : null;

        /// <summary>Shows Value as text, except while the text itself is being typed.</summary>
        private void ShowValue()
        {
            if (!_typing) Text = Value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        }

        private void Step(int sign)
        {
            long next = (long)(Value ?? 0) + sign * (long)Increment;
            Value = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, next));
            CaretIndex = Text.Length;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (_typing) return;
            _typing = true;
            try
            {
                if (string.IsNullOrWhiteSpace(Text)) Value = null;
                else if (int.TryParse(Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int parsed)) Value = parsed;
            }
            finally { _typing = false; }
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            ShowValue(); // drops text that did not parse and shows a clamped value as it was kept
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Handled || IsReadOnly) return;
            if (e.Key == Key.Up) { Step(1); e.Handled = true; }
            else if (e.Key == Key.Down) { Step(-1); e.Handled = true; }
            else if (e.Key == Key.Enter) ShowValue();
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (e.Handled || IsReadOnly || !IsKeyboardFocusWithin) return;
            Step(Math.Sign(e.Delta));
            e.Handled = true;
        }
    }
}
