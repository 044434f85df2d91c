/*
 * Binds the debug view model, fixes the page height, and closes each drop-down once an item in its
 * list is picked.
 */
using System.Windows.Controls;

using Elrinex.Desktop.App.ViewModels;

namespace Elrinex.Desktop.App.Views;

/// <summary>
/// Interaction logic for DebugPage.xaml
/// </summary>
public partial class DebugPage
{
    public DebugPage()
    {
        DataContext = App.GetService<DebugPageViewModel>();

        InitializeComponent();
        Height = 368;
    }

    /// <summary>
    /// Closing on selection lets one click both pick the value and dismiss the drop-down.
    /// </summary>
    private void DebugPage__VadListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        this.DebugPage__VadDropDown.IsOpen = false;
    }

    private void DebugPage__VolGainListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        DebugPage__VolGainDropDown.IsOpen = false;
    }
}
