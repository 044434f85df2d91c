using Elrinex.Desktop.App.ViewModels;

namespace Elrinex.Desktop.App.Views;

/// <summary>
/// Interaction logic for AboutPage.xaml
/// </summary>
public partial class AboutPage
{
    public AboutPage()
    {
        // The view model is set before InitializeComponent so bindings resolve against it at load.
        DataContext = App.GetService<AboutPageViewModel>();

        InitializeComponent();

        Height = 368;
    }
}
