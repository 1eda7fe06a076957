// Stand-in for the Xceed WPF Toolkit's TimePicker: an editable combo box whose Value is a DateTime?;
// it lists the times from StartTime to EndTime every TimeInterval, and a picked or typed time replaces
// the time of day of Value while its date is kept (today's date when Value is empty).
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    public class TimePicker : ComboBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(DateTime?), typeof(TimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((TimePicker)d).ShowValue()));

        public static readonly DependencyProperty StartTimeProperty = DependencyProperty.Register(
            nameof(StartTime), typeof(TimeSpan), typeof(TimePicker),
            new PropertyMetadata(TimeSpan.Zero, (d, _) => ((TimePicker)d).FillTimes()));

        public static readonly DependencyProperty EndTimeProperty = DependencyProperty.Register(
            nameof(EndTime), typeof(TimeSpan), typeof(TimePicker),
            new PropertyMetadata(new TimeSpan(23, 59, 59), (d, _) => ((TimePicker)d).FillTimes()));

        public static readonly DependencyProperty TimeIntervalProperty = DependencyProperty.Register(
            nameof(TimeInterval), typeof(TimeSpan), typeof(TimePicker),
            new PropertyMetadata(TimeSpan.FromHours(1), (d, _) => ((TimePicker)d).FillTimes()));

        private bool _syncing;

        public TimePicker()
        {
            IsEditable = true;
            IsTextSearchEnabled = false; // typing only edits the text; a time is taken on Enter or leaving
            FillTimes();
        }

        public DateTime? Value { get => (DateTime?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public TimeSpan StartTime { get => (TimeSpan)GetValue(StartTimeProperty); set => SetValue(StartTimeProperty, value); }
        public TimeSpan EndTime { get => (TimeSpan)GetValue(EndTimeProperty); set => SetValue(EndTimeProperty, value); }
        public TimeSpan TimeInterval { get => (TimeSpan)GetValue(TimeIntervalProperty); set => SetValue(TimeIntervalProperty, value); }

        private static string Format(TimeSpan time) => DateTime.MinValue.Add(time).ToString("t", CultureInfo.CurrentCulture);

        private void FillTimes()
        {
            _syncing = true;
            Items.Clear();
            if (TimeInterval > TimeSpan.Zero)
                for (var t = StartTime; t <= EndTime && t < TimeSpan.FromDays(1); t += TimeInterval) Items.Add(Format(t));
            _syncing = false;
            ShowValue();
        }

        private void ShowValue()
        {
            if (_syncing) return;
            _syncing = true;
            SelectedIndex = -1;
            Text = Value.HasValue ? Format(Value.Value.TimeOfDay) : string.Empty;
            SelectedIndex = Items.IndexOf(Text);
            _syncing = false;
        }

        /// <summary>Takes the time from the given text; empty text clears Value, text that is no time is dropped.</summary>
        private void Commit(string text)
        {
            if (_syncing) return;
            if (string.IsNullOrWhiteSpace(text)) Value = null;
            else if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out var time))
                Value = (Value?.Date ?? DateTime.Today) + time.TimeOfDay;
            ShowValue();
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (SelectedItem is string picked) Commit(picked);
        }

        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);
            if (!(bool)e.NewValue) Commit(Text);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Enter) Commit(Text);
        }
    }
}
