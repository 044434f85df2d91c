using System.Windows;

using Elrinex.Desktop.App.Controls;
using Elrinex.Desktop.App.ViewModels;

namespace Elrinex.Desktop.App.Views;

/// <summary>
/// Deactivate page for signing out of keyed session.
/// </summary>
public partial class DeactivatePage
{
    public DeactivatePage()
    {
        DataContext = App.GetService<DeactivatePageViewModel>();

        InitializeComponent();
        // Set after InitializeComponent, so this overrides any height given in the markup.
        Height = 412;
    }
}
