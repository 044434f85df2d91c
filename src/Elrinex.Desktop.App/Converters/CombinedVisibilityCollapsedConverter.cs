/*
 * Merges two Visibility values from a multi-binding into one, with the converter parameter
 * choosing AND or OR, and collapses the target whenever the result is not visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Elrinex.Desktop.App.Converters;

public class CombinedVisibilityCollapsedConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Expects at least two values. Anything that is not a Visibility, such as an unset binding
        // value, counts as Visible, so a missing input never hides the element under AND.
        var visibility1 = values[0] as Visibility? ?? Visibility.Visible;
        var visibility2 = values[1] as Visibility? ?? Visibility.Visible; 
        
        var operation = parameter as string;
        
        if (operation == "AND")
        {
            return visibility1 == Visibility.Visible && visibility2 == Visibility.Visible
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        if (operation == "OR")
        {
            return visibility1 == Visibility.Visible || visibility2 == Visibility.Visible
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        return Visibility.Collapsed;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
