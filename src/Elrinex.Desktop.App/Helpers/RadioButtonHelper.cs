/*
 * Defines attached Brush properties that let a style set separate backgrounds and borders for
 * hover, selected, and hovered-while-selected states without subclassing the control. Each
 * property defaults to null and has no change callback, so setting one only stores the brush. It
 * changes the look only where a style or template reads it back through a binding or trigger. The
 * static Set/Get pairs follow the naming WPF needs to resolve these properties in XAML as
 * RadioButtonHelper.HoverBackground and the like.
 */
using System.Windows;
using System.Windows.Media;

namespace Elrinex.Desktop.App.Helpers
{
    public static class RadioButtonHelper
    {
        /// <summary>
        /// Hover and selected brushes are registered separately from the combined-state ones below,
        /// so each state can be styled on its own.
        /// </summary>
        public static readonly DependencyProperty HoverBackgroundProperty =
            DependencyProperty.RegisterAttached("HoverBackground", typeof(Brush), typeof(RadioButtonHelper),
                new PropertyMetadata(null));

        public static readonly DependencyProperty HoverBorderBrushProperty =
            DependencyProperty.RegisterAttached("HoverBorderBrush", typeof(Brush), typeof(RadioButtonHelper),
                new PropertyMetadata(null));

        public static readonly DependencyProperty SelectedBackgroundProperty =
            DependencyProperty.RegisterAttached("SelectedBackground", typeof(Brush), typeof(RadioButtonHelper),
                new PropertyMetadata(null));

        public static readonly DependencyProperty SelectedBorderBrushProperty =
            DependencyProperty.RegisterAttached("SelectedBorderBrush", typeof(Brush), typeof(RadioButtonHelper),
                new PropertyMetadata(null));

        /// <summary>
        /// Gives the hovered-and-selected state its own brush, so a style does not have to choose
        /// whether the hover or the selected look wins.
        /// </summary>
        public static readonly DependencyProperty HoverSelectedBackgroundProperty =
            DependencyProperty.RegisterAttached("HoverSelectedBackground", typeof(Brush), typeof(RadioButtonHelper),
                new PropertyMetadata(null));

        public static readonly DependencyProperty HoverSelectedBorderBrushProperty =
            DependencyProperty.RegisterAttached("HoverSelectedBorderBrush", typeof(Brush), typeof(RadioButtonHelper),
                new PropertyMetadata(null));

        /// <summary>
        /// Setters accept any DependencyObject, not only radio buttons, because the owner type is
        /// only this helper class.
        /// </summary>
        public static void SetHoverBackground(DependencyObject element, Brush value)
        {
            element.SetValue(HoverBackgroundProperty, value);
        }

        public static Brush GetHoverBackground(DependencyObject element)
        {
            // An element with no value set returns the null default, so callers must allow for a
            // null Brush.
            return (Brush)element.GetValue(HoverBackgroundProperty);
        }

        public static void SetHoverBorderBrush(DependencyObject element, Brush value)
        {
            element.SetValue(HoverBorderBrushProperty, value);
        }

        public static Brush GetHoverBorderBrush(DependencyObject element)
        {
            return (Brush)element.GetValue(HoverBorderBrushProperty);
        }

        public static void SetSelectedBackground(DependencyObject element, Brush value)
        {
            element.SetValue(SelectedBackgroundProperty, value);
        }

        public static Brush GetSelectedBackground(DependencyObject element)
        {
            return (Brush)element.GetValue(SelectedBackgroundProperty);
        }

        public static void SetSelectedBorderBrush(DependencyObject element, Brush value)
        {
            element.SetValue(SelectedBorderBrushProperty, value);
        }

        public static Brush GetSelectedBorderBrush(DependencyObject element)
        {
            return (Brush)element.GetValue(SelectedBorderBrushProperty);
        }

        public static void SetHoverSelectedBackground(DependencyObject element, Brush value)
        {
            element.SetValue(HoverSelectedBackgroundProperty, value);
        }

        public static Brush GetHoverSelectedBackground(DependencyObject element)
        {
            return (Brush)element.GetValue(HoverSelectedBackgroundProperty);
        }

        public static void SetHoverSelectedBorderBrush(DependencyObject element, Brush value)
        {
            element.SetValue(HoverSelectedBorderBrushProperty, value);
        }

        public static Brush GetHoverSelectedBorderBrush(DependencyObject element)
        {
            return (Brush)element.GetValue(HoverSelectedBorderBrushProperty);
        }
    }
}
