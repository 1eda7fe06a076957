/*
 * Decides whether one element of the timing panel is shown, using a running-time status and a bool
 * flag; the converter parameter names the element being asked about.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using FenraTor.Port.Concrete.Protocols.Scg;

namespace FenraTor.Scoreboard.Converters;

public class TimingVisibilityConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // If any bound value is still unset, the element stays collapsed.
        if ( values.Any(x => x == DependencyProperty.UnsetValue) )
        {
            return Visibility.Collapsed;
        }
        var type = (string)parameter;
        // For "Name" only the status counts, so the element is visible only while Running.
        if ( type == "Name" )
        {
            if ( (ScgRunningTimeStatus)values[0] == ScgRunningTimeStatus.Running)
            {
                return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }

        // Running hides every other kind; otherwise values[1] picks the element, "RunningTime"
        // when false and "Passing" when true, and an unknown parameter stays collapsed.
        if ((ScgRunningTimeStatus)values[0] == ScgRunningTimeStatus.Running)
        {
            return Visibility.Collapsed;
        }
        
        if (type == "RunningTime" && !(bool)values[1])
        {
            return Visibility.Visible;
        }
        
        if (type == "Passing" && (bool)values[1])
        {
            return Visibility.Visible;
        }
        return Visibility.Collapsed;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
