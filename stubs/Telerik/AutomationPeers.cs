// Stand-in for Telerik UI for WPF: the navigation view's automation peer that the app's accessible view extends.
using System.Windows.Automation.Peers;
using Telerik.Windows.Controls;

namespace Telerik.Windows.Automation.Peers;

public class RadNavigationViewAutomationPeer : FrameworkElementAutomationPeer
{
    public RadNavigationViewAutomationPeer(RadNavigationView owner) : base(owner)
    {
    }

    protected override List<AutomationPeer> GetChildrenCore() => base.GetChildrenCore() ?? new List<AutomationPeer>();
}
