/*
 * Shows one eliminated skater's row: a cap number, the skater's name and an optional country flag.
 * When the data context changes, the country code goes through CountryFlag.GetCode, and a
 * three-character result picks a PNG from the FenraTor.Infrastructure resources. FitRow then sizes
 * the fonts and columns from the control's actual size. It runs on resize, after each flag lookup
 * and when the name binding updates, so the flag column reflects the current flag and name width.
 */
using FenraTor.Scoreboard.ViewModels.Scoreboard;
using FenraTor.Infrastructure.Support;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace FenraTor.Scoreboard.Views.Scoreboard;

public partial class EliminatedSkaterView : UserControl
{
    public EliminatedSkaterView()
    {
        InitializeComponent();

        SizeChanged += (_, _) => FitRow();
        DataContextChanged += (_, _) =>
        {
            // Clear the previous skater's flag first, so a missing code, missing resource or read
            // error leaves no flag instead of a stale one.
            Flag.Source = null;
            var flagCode = CountryFlag.GetCode((DataContext as EliminatedLapBoardSkater)?.CountryCode);

            if (!string.IsNullOrWhiteSpace(flagCode) && flagCode.Length == 3)
            {
                try
                {
                    using var stream = Application.GetResourceStream(
                        new Uri($"pack://application:,,,/FenraTor.Infrastructure;component/Resources/Flags/{flagCode}.png"))
                        ?.Stream;

                    if (stream is not null)
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad reads the whole stream during EndInit, which is needed because
                        // the using declaration disposes the stream when this block ends.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                        bitmap.Freeze();
                        Flag.Source = bitmap;
                    }
                }
                catch (IOException) { }
            }

            // Runs after the flag is set because FitRow only gives the flag a column when
            // Flag.Source is non-null.
            FitRow();
        };
    }

    private void OnNameUpdated(object sender, DataTransferEventArgs e) => FitRow();

    private void FitRow()
    {
        // Before the first layout pass the actual size is zero, and sizing from it would be
        // meaningless.
        if (ActualHeight <= 0 || ActualWidth <= 0) return;

        // Name font is 70% of the height minus 4, clamped to 1..360; for a 54-pixel row, (54 - 4)
        // * 0.7 = 35.
        var fontSize = Math.Max(1.0, Math.Min(360.0, (ActualHeight - 4.0) * 0.7));
        SkaterName.FontSize = fontSize;
        Cap.FontSize = Math.Max(1.0, ActualHeight - 8.0);
        Cap.LineHeight = Cap.FontSize;
        // The cap column is the smaller of 22% of the width and the cap font * 1.4 + 8; at 54 high
        // and 400 wide that is min(88, 73.2) = 73.2.
        CapColumn.Width = new GridLength(Math.Min(ActualWidth * 0.22, Cap.FontSize * 1.4 + 8));

        var flagWidth = Math.Min(180.0, ActualHeight * 1.5);
        SkaterName.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Width left after a fixed 32-pixel allowance and the cap column, never below zero.
        var remaining = Math.Max(0.0, ActualWidth - 32 - CapColumn.Width.Value);
        // The flag is all-or-nothing: it gets its full width only if both name and flag fit;
        // otherwise the column collapses to 0 and the name keeps the space.
        FlagColumn.Width = new GridLength(
            Flag.Source is not null && SkaterName.DesiredSize.Width + flagWidth <= remaining
                ? flagWidth : 0);
    }
}
