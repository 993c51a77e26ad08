/*
 * The list and grid controls the app's surfaces build in code, and the leaf automation peer of
 * cards. LeanListView and LeanGridView are plain ListView and GridView types that lists can derive
 * from to give their containers lighter automation peers (HomeCardList does). LeafPeer names a
 * card from its bound data and reports no children, so assistive technology sees one element.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

internal class LeanListView : ListView { }

internal class LeanGridView : GridView { }

internal class LeafPeer(FrameworkElement owner, Func<string> name) : FrameworkElementAutomationPeer(owner)
{
    protected override string GetNameCore() => name();
    protected override IList<AutomationPeer>? GetChildrenCore() => null;
}
