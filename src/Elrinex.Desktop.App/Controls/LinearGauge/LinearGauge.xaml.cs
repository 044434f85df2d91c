/*
 * Shows an integer level on a 0–100 scale as a row of Border cells taken from BordersContainer,
 * with each cell covering 100/N of the scale. The static property callback turns the old and new
 * values into counts of lit cells. It calls the instance OnLevelChanged only when that count
 * changes, and the instance method repaints only the cells between the two counts. Turning
 * IsEnabled off dims every cell.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Elrinex.Desktop.App.Controls;

public partial class LinearGauge : UserControl
{
    /// <summary>
    /// The default value is int 0, and every change of the value runs the static OnLevelChanged
    /// callback.
    /// </summary>
    public static readonly DependencyProperty InputLevelProperty =
        DependencyProperty.Register("InputLevel", typeof(int), typeof(LinearGauge),
            new PropertyMetadata(OnLevelChanged));

    /// <summary>
    /// Holds the cells in BordersContainer's child order. Index 0 lights first, and the last two
    /// cells light yellow and red.
    /// </summary>
    private readonly List<Border> _borders;
    private readonly SolidColorBrush _backgroundBrush;
    private readonly SolidColorBrush _foregroundBrush;

    private readonly SolidColorBrush _redForegroundBrush;

    private readonly SolidColorBrush _yellowForegroundBrush;

    public LinearGauge()
    {
        InitializeComponent();

        _borders = new List<Border>();
        // Colour of unlit cells: white with alpha (byte)(0.8*255) = 204.
        _backgroundBrush = new SolidColorBrush(Color.FromArgb((byte)(0.8 * 255), 255, 255, 255));

        // 71, 203, 25 Green brush
        _foregroundBrush = new SolidColorBrush(Color.FromArgb((byte)(1 * 255), 71, 203, 25));

        // 203, 68, 25 Red brush
        _redForegroundBrush = new SolidColorBrush(Color.FromArgb((byte)(1 * 255), 203, 68, 25));

        // 203, 153, 25 Yellow brush
        _yellowForegroundBrush = new SolidColorBrush(Color.FromArgb((byte)(1 * 255), 203, 153, 25));

        // Every child must be a Border or the cast throws. The yellow and red checks later rely on
        // Children.Count matching this list's count.
        for (var i = 0; i < BordersContainer.Children.Count; i++)
        {
            _borders.Add((Border)BordersContainer.Children[i]);
        }

        IsEnabledChanged += LinearGauge_IsEnabledChanged;
    }

    public int InputLevel
    {
        get => (int)GetValue(InputLevelProperty);
        set => SetValue(InputLevelProperty, value);
    }

    private static void OnLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var con = (LinearGauge)d;

        // The value that determines inputLevel change
        var diff = (double)100 / con._borders.Count;

        // With 10 cells diff is 10, so an InputLevel of 47 gives Math.Round(4.7) = 5 lit cells.
        // Math.Round's default rounds halves to even, so 45 gives 4, not 5.
        var newLevel = (int)Math.Round((int)e.NewValue / diff, 0);
        var oldLevel = (int)Math.Round((int)e.OldValue / diff, 0);

        // Check if the change should be shown
        if (newLevel == oldLevel)
            return;

        con.OnLevelChanged(oldLevel, newLevel);
    }

    /// <summary>
    /// Level n means cells 0..n-1 are lit. A rise paints cells old..new-1, and a fall repaints from
    /// old, clamped to the last index, down to new inclusive. Cells below min are never touched, so
    /// oldValue must be the level that was last painted.
    /// </summary>
    private void OnLevelChanged(int oldValue, int newValue)
    {
        // Validate arguments
        var min = oldValue > _borders.Count - 1 ? _borders.Count - 1 : oldValue < 0 ? 0 : oldValue;
        // max may equal _borders.Count, as with InputLevel 100, so the rising loop can reach the
        // last cell. Only values above Count are pulled back to the last index.
        var max = newValue > _borders.Count ? _borders.Count - 1 : newValue < 0 ? 0 : newValue;

        // Example with 10 cells, going from 80 to 100: min is 8 and max is 10, so cell 8 turns
        // yellow and cell 9 red. Going back down to 30: min is 9 and max is 3, so cells 9 down to
        // 3 get _backgroundBrush.
        if (max > min)
            // Colorize the borders
            for (var i = min; i < max; i++)
            {
                // Yellow
                if (i == BordersContainer.Children.Count - 2)
                    _borders[i].Background = _yellowForegroundBrush;
                else if (i == BordersContainer.Children.Count - 1)
                    _borders[i].Background = _redForegroundBrush;
                else
                    _borders[i > _borders.Count - 1 ? ^1 : i].Background = _foregroundBrush;
            }
        else
            // Paint black the rest of borders
            for (var i = min; i >= max; i--)
                _borders[i].Background = _backgroundBrush;
    }


    private void LinearGauge_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Sets every cell to 0.4 opacity when disabled and back to 1 when enabled. The cell
        // colours are left as they are.
        foreach (var b in _borders) b.Opacity = (bool)e.NewValue ? 1 : 0.4;
    }
}
