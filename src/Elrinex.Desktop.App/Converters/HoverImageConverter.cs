/*
 * Picks between a normal and a hover image from a multi-binding, taking the values in the order
 * hover flag, normal image, hover image.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Elrinex.Desktop.App.Converters;

public class HoverImageConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Any count other than three, or any value of the wrong type such as a null image, returns
        // DoNothing and leaves the target's current value.
        if (values.Length != 3 || 
            values[0] is not bool isHovered || 
            values[1] is not ImageSource normalImage || 
            values[2] is not ImageSource hoverImage)
        {
            return Binding.DoNothing;
        }

        // Return hover image if hovered, otherwise return normal image
        return isHovered ? hoverImage : normalImage;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException("No reverse conversion defined.");
    }
}
