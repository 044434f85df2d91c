/*
 * Holds the display data for one navigation entry and the view model it points to. Only IsVisible
 * raises change notifications, through the toolkit-generated property, so changing the other
 * properties after construction does not update bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Elrinex.Desktop.App.ViewModels
{
    public partial class NavigationItemViewModel : ObservableObject
    {
        public NavigationItemViewModel(string displayName, string automationName, string iconKey, ObservableObject viewModel, bool isVisible, double lineDividerHeight)
        {
            DisplayName = displayName;
            AutomationName = automationName;
            IconKey = iconKey;
            ViewModel = viewModel;
            IsVisible = isVisible;
            // Set once here with no notification, so a binding reads the value present when it
            // first attaches.
            LineDividerHeight = lineDividerHeight;
        }

        public string DisplayName { get; set; }
        public string AutomationName { get; set; }
        public string IconKey { get; set; }
        public ObservableObject ViewModel { get; set; }
        [ObservableProperty] private bool _isVisible;
        public double LineDividerHeight { get; set; }
    }
}
