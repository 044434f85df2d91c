/*
 * Binding converter that shrinks the font size in a straight line as a string gets longer, clamped
 * between 10 and 18.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Elrinex.Desktop.App.Converters;

public class StringLengthToFontSizeConverter : IValueConverter
{
    private const double Slope = -0.0645;
    private const double Intercept = 27.675;
    private const double MinFontSize = 10;
    private const double DefaultFontSize = 18;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string deviceName)
        {
            // Example: length 150 gives 27.675 - 9.675 = 18, length 200 gives 14.775, and length
            // 275 gives 9.94, which is raised to 10. Lengths up to 150 stay at 18.
            var length = deviceName.Length;
            var fontSize = Slope * length + Intercept;
            return Math.Min(Math.Max(fontSize, MinFontSize), DefaultFontSize);
        }

        // Any value that is not a string, null included, gets the default size.
        return DefaultFontSize;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException("StringLengthToFontSizeConverter does not support ConvertBack.");
    }
}
