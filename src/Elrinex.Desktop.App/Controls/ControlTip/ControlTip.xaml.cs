/*
 * Code-behind for the ControlTip user control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Elrinex.Desktop.App.Controls;

public partial class ControlTip : UserControl
{
    public ControlTip()
    {
        InitializeComponent();
    }
}
