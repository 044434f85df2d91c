/*
 * Binds a short sentiment value to a group of radio buttons, each button carrying its own value as
 * a numeric string parameter.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Elrinex.Desktop.App.Converters;
public class FeedbackSentimentToBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is short sentimentValue && parameter is string paramString)
        {
            // short.Parse throws on a non-numeric parameter. For example, value 2 with parameter
            // "2" gives true, and with "3" gives false.
            var parameterValue = short.Parse(paramString); // Convert parameter to short
            return sentimentValue == parameterValue;
        }
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only return sentiment value if checked
        if (value is bool isChecked && isChecked && parameter is string paramString)
            return short.Parse(paramString);
        
        // An unchecked button leaves the source alone, so only the newly checked button writes its
        // value.
        return Binding.DoNothing;
    }
}
