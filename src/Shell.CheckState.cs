/*
 * The state that the lowered check helpers of Shell.CheckHelpers.cs and Shell.VaultSearch.cs (cqt…crf,
 * Check(…, ref le)) and the watchlist staleness test csh read by reference: the list of passed
 * check names, the tile evidence of a home check, and a watchlist binding's request state.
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
    private struct lq { internal List<string> checks; }
    private struct lv { internal List<string> checks; }
    private struct mf { internal List<string> checks; }
    private struct lt { internal JsonElement[] all; }
    private struct ng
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
    private sealed partial class ni
    {
        internal (Shell fjb, long content) fjd;
        internal Func<LibraryRow, Task<ImageSession>> fji;
        internal ImageSession local;
    }
}
