/*
 * Extends the Telerik navigation view's automation peer so UI Automation clients also reach parts
 * of the template that AccessibleNavigationView keeps: its items list box, its header scroll
 * viewer and one toggle button in the header grid. GetChildrenCore starts from the base children
 * and appends a peer for each part that is present. Any part that is missing is skipped.
 */
using System.Collections.Generic;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Elrinex.Desktop.App.Controls.NavigationView;
using Telerik.Windows.Automation.Peers;
using Telerik.Windows.Controls;

namespace Elrinex.Desktop.App.Controls.AutomationPeers;

public class AccessibleNavigationViewAutomationPeer : RadNavigationViewAutomationPeer
{
    public AccessibleNavigationViewAutomationPeer(RadNavigationView owner) : base(owner)
    {
    }

    protected override List<AutomationPeer> GetChildrenCore()
    {
        var itemsView = base.GetChildrenCore();

        // The owner must be an AccessibleNavigationView for this cast. Its part properties stay
        // null until its OnApplyTemplate has run, and before then only the base children come
        // back.
        var listBox = ((AccessibleNavigationView)Owner).ListBox;
        if (listBox is not null)
        {
            var listBoxAutomationPeer = CreatePeerForElement(listBox);
            if (listBoxAutomationPeer is not null) itemsView.Add(listBoxAutomationPeer);
        }

        var scrollViewer = ((AccessibleNavigationView)Owner).HeaderScrollViewer;
        if (scrollViewer is not null)
        {
            var scrollViewerAutomationPeer = CreatePeerForElement(scrollViewer);
            if (scrollViewerAutomationPeer is not null) itemsView.Add(scrollViewerAutomationPeer);
        }

        var headerGrid = ((AccessibleNavigationView)Owner).HeaderGrid;
        if (headerGrid is not null)
        {
            // The button is found by name in the header grid's name scope. If that name is absent
            // or the element is not a RadToggleButton, `as` yields null and no peer is added.
            var button = headerGrid.FindName("MainWindow__PageNavigationButton") as RadToggleButton;

            if (button is not null)
            {
                var headerGridAutomationPeer = CreatePeerForElement(button);
                if (headerGridAutomationPeer is not null) itemsView.Add(headerGridAutomationPeer);
            }
        }

        return itemsView;
    }
}
