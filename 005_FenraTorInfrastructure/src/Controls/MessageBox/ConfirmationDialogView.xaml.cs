/*
 * Code-behind that keeps the dialog's No button and icon in step with its
 * ConfirmationDialogViewModel. Each DataContext change moves the PropertyChanged subscription from
 * the old model to the new one and refreshes. After that, any property change on the model
 * refreshes again, whichever property changed.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Icon = FenraTor.Infrastructure.Controls.MessageBox.MessageBoxImage;

namespace FenraTor.Infrastructure.Controls.MessageBox
{
    public partial class ConfirmationDialogView : UserControl
    {
        public ConfirmationDialogView()
        {
            InitializeComponent();
            // Unsubscribing the old model stops a replaced model from driving this view.
            DataContextChanged += (_, e) =>
            {
                if (e.OldValue is INotifyPropertyChanged old) old.PropertyChanged -= OnViewModelChanged;
                if (e.NewValue is INotifyPropertyChanged model) model.PropertyChanged += OnViewModelChanged;
                Refresh();
            };
        }

        private void OnViewModelChanged(object sender, PropertyChangedEventArgs e) => Refresh();

        /// <summary>
        /// A notification hides the No button; the image is a coloured disc with the glyph of its kind.
        /// </summary>
        private void Refresh()
        {
            // A DataContext that is null or of another type shows the No button and hides the
            // image.
            var model = DataContext as ConfirmationDialogViewModel;
            NoButton.Visibility = model is { IsNotification: true } ? Visibility.Collapsed : Visibility.Visible;
            // None and any unlisted value map to no glyph, which collapses the image.
            var (glyph, colour) = (model?.Image ?? Icon.None) switch
            {
                Icon.Warning => ("!", Colors.DarkOrange),
                Icon.Information => ("i", Colors.RoyalBlue),
                Icon.Question => ("?", Colors.RoyalBlue),
                Icon.Error => ("×", Colors.Firebrick),
                _ => (null, Colors.Transparent)
            };
            MessageBoxImage.Visibility = glyph == null ? Visibility.Collapsed : Visibility.Visible;
            if (glyph == null) return;
            // The glyph is drawn at size 22 and centred horizontally on x 16. Shifting y up by
            // half the text height centres it vertically on the radius-16 disc at (16, 16), which
            // fills 32×32.
            var text = new FormattedText(glyph, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 22, Brushes.White, 1.0) { TextAlignment = TextAlignment.Center };
            var drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(new SolidColorBrush(colour), null, new EllipseGeometry(new Point(16, 16), 16, 16)));
            drawing.Children.Add(new GeometryDrawing(Brushes.White, null, text.BuildGeometry(new Point(16, 16 - text.Height / 2))));
            MessageBoxImage.Source = new DrawingImage(drawing);
        }
    }
}
