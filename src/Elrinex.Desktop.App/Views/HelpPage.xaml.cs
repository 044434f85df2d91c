/*
 * Shows the help page, using a view model from the app's service lookup as data context at a fixed
 * 368-unit height.
 */
using Elrinex.Desktop.App.ViewModels;
using System.Windows.Controls;

namespace Elrinex.Desktop.App.Views
{
    /// <summary>
    /// Interaction logic for HelpPage.xaml
    /// </summary>
    public partial class HelpPage : UserControl
    {
        public HelpPage()
        {
            DataContext = App.GetService<HelpPageViewModel>();
            InitializeComponent();
            Height = 368;
        }
    }
}
