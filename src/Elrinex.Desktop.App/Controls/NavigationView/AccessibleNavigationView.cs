/*
 * A RadNavigationView that, once its template is applied, keeps references to three named template
 * parts. It supplies AccessibleNavigationViewAutomationPeer, which reads these references to add
 * the parts to the automation tree.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Elrinex.Desktop.App.Controls.AutomationPeers;
using Telerik.Windows.Controls;

namespace Elrinex.Desktop.App.Controls.NavigationView;

public class AccessibleNavigationView : RadNavigationView
{
    public RadListBox ListBox { get; private set; }
    public System.Windows.Controls.Grid HeaderGrid { get; private set; }
    public ScrollViewer HeaderScrollViewer { get; private set; }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Each part is null if the template has no element with that name or the element has
        // another type. The peer checks each one for null.
        ListBox = GetTemplateChild("MainWindow__NavigationItemsListBox") as RadListBox;
        HeaderGrid = GetTemplateChild("MainWindow__HeaderGrid") as System.Windows.Controls.Grid;
        HeaderScrollViewer = GetTemplateChild("PART_ScrollViewer") as ScrollViewer;
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new AccessibleNavigationViewAutomationPeer(this);
    }
}
