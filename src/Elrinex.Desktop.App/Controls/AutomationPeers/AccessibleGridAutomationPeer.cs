/*
 * Automation peer that AccessibleGrid returns; it adds nothing to the base UIElementAutomationPeer
 * behaviour.
 */
using System.Windows;
using System.Windows.Automation.Peers;

namespace Elrinex.Desktop.App.Controls.AutomationPeers;

public class AccessibleGridAutomationPeer : UIElementAutomationPeer
{
    public AccessibleGridAutomationPeer(UIElement owner) : base(owner)
    {
    }
}
