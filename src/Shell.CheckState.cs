/*
 * The state that the check helpers of Shell.CheckHelpers.cs and Shell.VaultSearch.cs (the Check
 * overloads, CheckCardKind, CardHasFocus) and the watchlist staleness test WatchlistRequestCurrent
 * read by reference: the list of passed check names, the tile evidence of a home check, and a
 * watchlist binding's request state.
 */
using Microsoft.UI.Xaml.Controls;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    private struct le { internal List<string> checks; }
    private struct lj { internal List<string> checks; }
    private struct ll { internal List<string> checks; }
    private struct ln { internal List<string> checks; }
    private struct lp { internal List<string> checks; }
    private struct SurfaceChecks { internal List<string> checks; }
    private struct lv { internal List<string> checks; }
    private struct NavigationChecks { internal List<string> checks; }
    private struct SurfaceTiles { internal JsonElement[] all; }
    private struct WatchlistRequest
    {
        internal CancellationToken cancellation;
        internal Button button;
        internal WatchlistBinding binding;
        internal DetailCanvas canvas;
        internal DetailDocument document;
    }
}

internal sealed partial class Shell
{
    /// <summary>
    /// The state BuildEntry reads while the favourites listing turns watchlist records into cards:
    /// the shell and the content generation, the image-session opener and the main-server session.
    /// </summary>
    private sealed partial class WatchlistEntries
    {
        internal (Shell shell, long content) scope;
        internal Func<LibraryRow, Task<ImageSession>> openSession;
        internal ImageSession local;
    }
}
