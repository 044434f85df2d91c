/*
 * The pages the app's navigation can target, from Home through Login.
 */
using CommunityToolkit.Mvvm.Input;
using Telerik.Windows.Controls;

namespace Elrinex.Desktop.App.ViewModels;

public enum PageNavigationTarget
{
    Home,
    Help,
    Feedback,
    About,
    Deactivate,
    Debug,
    Login
}
