/*
 * A WPF Grid that hands out AccessibleGridAutomationPeer as its automation peer, so UI Automation
 * can see the grid.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Elrinex.Desktop.App.Controls.AutomationPeers;

namespace Elrinex.Desktop.App.Controls.Grid;

public class AccessibleGrid : System.Windows.Controls.Grid
{
    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new AccessibleGridAutomationPeer(this);
    }
}
