using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Elrinex.Desktop.App.Converters;

/// <summary>
/// Shows an element while the bound flag is false (collapses it while true).
/// </summary>
public class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true collapses. Null and non-bool values keep the element visible.
        return value is true ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
