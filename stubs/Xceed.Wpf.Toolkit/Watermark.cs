// Stand-in for the Xceed WPF Toolkit's WatermarkTextBox and WatermarkComboBox: plain WPF controls that
// draw their Watermark in grey (through an adorner) while they hold no text or selection.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Unlike Xceed's WatermarkTextBox, which by default hides its watermark once the box gets
    /// focus and lets a WatermarkTemplate shape it, this stub keeps drawing the watermark as plain
    /// grey text while the box is focused and empty, and it has no template property.
    /// </summary>
    public class WatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register(
            nameof(Watermark), typeof(object), typeof(WatermarkTextBox),
            new PropertyMetadata(null, (d, _) => ((WatermarkTextBox)d)._adorner.InvalidateVisual()));

        private readonly WatermarkAdorner _adorner;

        public WatermarkTextBox() => _adorner = new WatermarkAdorner(this, () => Watermark, () => string.IsNullOrEmpty(Text));

        public object Watermark
        {
            get => GetValue(WatermarkProperty);
            set => SetValue(WatermarkProperty, value);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            _adorner.InvalidateVisual();
        }
    }

    public class WatermarkComboBox : ComboBox
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register(
            nameof(Watermark), typeof(object), typeof(WatermarkComboBox),
            new PropertyMetadata(null, (d, _) => ((WatermarkComboBox)d)._adorner.InvalidateVisual()));

        private readonly WatermarkAdorner _adorner;

        public WatermarkComboBox() => _adorner = new WatermarkAdorner(this, () => Watermark, () => SelectedItem == null && string.IsNullOrEmpty(Text));

        public object Watermark
        {
            get => GetValue(WatermarkProperty);
            set => SetValue(WatermarkProperty, value);
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            _adorner.InvalidateVisual();
        }
    }

    /// <summary>Draws the watermark over an empty control; joins the adorner layer while the control is loaded.</summary>
    internal sealed class WatermarkAdorner : Adorner
    {
        private readonly Control _control;
        private readonly Func<object> _watermark;
        private readonly Func<bool> _isEmpty;

        public WatermarkAdorner(Control control, Func<object> watermark, Func<bool> isEmpty) : base(control)
        {
            _control = control;
            _watermark = watermark;
            _isEmpty = isEmpty;
            IsHitTestVisible = false;
            control.Loaded += (_, _) => { if (VisualTreeHelper.GetParent(this) == null) AdornerLayer.GetAdornerLayer(control)?.Add(this); };
            control.Unloaded += (_, _) => (VisualTreeHelper.GetParent(this) as AdornerLayer)?.Remove(this);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            string text = _watermark()?.ToString();
            if (string.IsNullOrEmpty(text) || !_isEmpty()) return;
            var c = _control;
            var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, c.FlowDirection,
                new Typeface(c.FontFamily, c.FontStyle, c.FontWeight, c.FontStretch), c.FontSize, Brushes.Gray,
                VisualTreeHelper.GetDpi(c).PixelsPerDip);
            drawingContext.DrawText(formatted, new Point(c.BorderThickness.Left + c.Padding.Left + 2,
                Math.Max(0, (c.ActualHeight - formatted.Height) / 2)));
        }
    }
}
