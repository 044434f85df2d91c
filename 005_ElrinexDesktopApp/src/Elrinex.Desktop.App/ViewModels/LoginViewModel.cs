using CommunityToolkit.Mvvm.ComponentModel;

namespace Elrinex.Desktop.App.ViewModels
{
    public class NavigationItemViewModel : ObservableObject
    {
        public NavigationItemViewModel(string displayName, string automationName, string iconKey, ObservableObject viewModel, bool isVisible, double lineDividerHeight)
        {
            DisplayName = displayName;
            AutomationName = automationName;
            IconKey = iconKey;
            ViewModel = viewModel;
            IsVisible = isVisible;
            LineDividerHeight = lineDividerHeight;
        }

        public string DisplayName { get; set; }
        public string AutomationName { get; set; }
        public string IconKey { get; set; }
        public ObservableObject ViewModel { get; set; }
        public bool IsVisible { get; set; }
        public double LineDividerHeight { get; set; }
    }
}
