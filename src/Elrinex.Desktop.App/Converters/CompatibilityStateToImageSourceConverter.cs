/*
 * Maps a CompatibilityState to one of four drawing images held in application resources so
 * compatibility can be shown as an icon, and works in one direction only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Elrinex.Desktop.Common.Models.Compatibility;

namespace Elrinex.Desktop.App.Converters;

public class CompatibilityStateToImageSourceConverter : IValueConverter
{
    #region Public Methods

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is null)
            return Binding.DoNothing;

        // Null and non-CompatibilityState values return DoNothing, which leaves the current image
        // in place.
        if (!(value is CompatibilityState))
            return Binding.DoNothing;

        string key;
        var state = (CompatibilityState)value;
        switch (state)
        {
            case CompatibilityState.Incompatible:
                key = "MainWindow_IncompatibleDrawingImage";
                break;
            case CompatibilityState.CriticalIncompatible:
                key = "MainWindow_CriticalIncompatibleDrawingImage";
                break;
            case CompatibilityState.Unknown:
                key = "MainWindow_UnknownCompatibilityDrawingImage";
                break;
            case CompatibilityState.Compatible:
            // Enum values not listed above fall through to the compatible image.
            default:
                key = "MainWindow_CompatibleDrawingImage";
                break;
        }

        // FindResource throws if the key is absent from the application resources, and the as cast
        // yields null if the resource found is not an ImageSource.
        return Application.Current.FindResource(key) as ImageSource;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }

    #endregion
}
