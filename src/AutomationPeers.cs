/*
 * Supplies UI Automation peers that report no parent for offscreen elements, so screen-reader and
 * keyboard navigation does not climb out of tiles that lie outside the viewport. The list builds
 * its own item containers only so that each one gets a peer that keeps the parent link for any
 * item holding focus.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

// The virtualized poster grid must skip IsOffscreen realize/recycle churn. Keep
// deliberate shortcut focus working while virtualized content is realized.
internal sealed class HomeCardList : LeanListView
{
    protected override DependencyObject GetContainerForItemOverride() => new HomeCardItem();

    private sealed class HomeCardItem : ListViewItem
    {
        protected override AutomationPeer OnCreateAutomationPeer() => new HomeCardItemPeer(this);
    }

    private sealed class HomeCardItemPeer(ListViewItem owner) : ListViewItemAutomationPeer(owner)
    {
        /// <summary>
        /// Returning null ends upward navigation, but a focused item keeps its parent link even
        /// when scrolled away, so shortcut focus still reaches the list.
        /// </summary>
        protected override object? NavigateCore(AutomationNavigationDirection direction) =>
            direction == AutomationNavigationDirection.Parent && Owner is ListViewItem { FocusState: FocusState.Unfocused } && IsOffscreen()
                ? null : base.NavigateCore(direction);
    }
}

// Home tiles use explicit leaf accessibility.
internal sealed class HomeTileAutomationPeer(FrameworkElement owner, Func<string> name)
    : LeafPeer(owner, name)
{
    /// <summary>
    /// There is no focus exemption here: any offscreen tile loses its parent link.
    /// </summary>
    protected override object? NavigateCore(AutomationNavigationDirection direction) =>
        direction == AutomationNavigationDirection.Parent && IsOffscreen() ? null : base.NavigateCore(direction);
}
