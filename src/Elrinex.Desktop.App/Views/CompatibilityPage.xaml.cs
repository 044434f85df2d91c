/*
 * Binds the compatibility view model and sends mouse-wheel scrolling over an inner grid to the
 * nearest enclosing ScrollViewer.
 */
using System.Windows.Controls;
using System.Windows.Input;

using Elrinex.Desktop.App.ViewModels;

using Telerik.Windows.Controls;

namespace Elrinex.Desktop.App.Views;

/// <summary>
/// Compatibility page for system diagnostics.
/// </summary>
public partial class CompatibilityPage
{
    public CompatibilityPage()
    {
        DataContext = App.GetService<CompatibilityPageViewModel>();

        InitializeComponent();
    }

    private void CompatibilityPage__Grid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not Grid grid)
        {
            return;
        }

        // If no ancestor ScrollViewer is found, the wheel event is left unhandled.
        var outerScrollViewer = grid.ParentOfType<ScrollViewer>();
        if (outerScrollViewer != null)
        {
            // Delta is positive when the wheel rolls up, so subtracting it scrolls up; Handled
            // keeps inner controls from also scrolling.
            outerScrollViewer.ScrollToVerticalOffset(outerScrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }
}
