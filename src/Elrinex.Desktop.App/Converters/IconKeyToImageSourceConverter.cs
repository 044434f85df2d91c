using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Elrinex.Desktop.App.Converters;

/// <summary>
/// Turns an icon's resource key into the image the application resources hold under that key.
/// </summary>
public class IconKeyToImageSourceConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string key || string.IsNullOrEmpty(key))
            return Binding.DoNothing;

        // A missing key, or a resource that is not an image, leaves the target unchanged rather
        // than throwing.
        return Application.Current.TryFindResource(key) as ImageSource ?? Binding.DoNothing;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
