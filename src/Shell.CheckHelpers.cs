/*
 * Supports the shell's self-checks. Assertion helpers throw InvalidDataException carrying the
 * check name when a condition fails, and otherwise add that name to the given result's checks
 * list. Polling waits retry a condition until a deadline and then throw TimeoutException. Fixture
 * snapshot builders and fake HTTP handlers supply canned data. The file also pushes the latest
 * pending music snapshot into the music views, and declares records for source loading, window
 * placement and watchlist bindings.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    /// <summary>
    /// The result is taken by ref, so names are added to the caller's list. A failing check throws
    /// before its name is added, so the list holds only checks that passed.
    /// </summary>
    private static void Check(bool pass, string name, ref lj a)
    {
        if (!pass) throw new InvalidDataException(name);
        a.checks.Add(name);
    }
    private static void Check(bool ok, string name, ref ll a)
    {
        if (!ok) throw new InvalidDataException(name);
        a.checks.Add(name);
    }
    private static void Check(bool ok, string name, ref ln a)
    {
        if (!ok) throw new InvalidDataException(name);
        a.checks.Add(name);
    }
    private static void Check(bool ok, string label, ref lp a)
    {
        if (!ok) throw new InvalidDataException(label);
        a.checks.Add(label);
    }
    private static void Check(bool ok, string name, ref SurfaceChecks a)
    {
        if (!ok) throw new InvalidDataException(name);
        a.checks.Add(name);
    }
    /// <summary>
    /// Keeps the cards of one kind and passes only when exactly count of them exist and every one
    /// matches the poster flag and lies within 0.1 of both sizes. For example, width 180.05 against
    /// 180 passes but 180.2 fails. A card missing a property makes GetProperty throw rather than
    /// fail the check.
    /// </summary>
    private static void CheckCardKind(string kind, int count, double width, double height, bool usesPoster, ref SurfaceChecks passed, ref SurfaceTiles tiles)
    {
        var cards = tiles.all.Where(x => x.GetProperty("kind").GetString() == kind).ToArray();
        Check(cards.Length == count && cards.All(x =>
            x.GetProperty("poster_source").GetBoolean() == usesPoster &&
            Math.Abs(x.GetProperty("width").GetDouble() - width) < .1 &&
            Math.Abs(x.GetProperty("height").GetDouble() - height) < .1),
            $"{kind}-cards-use-approved-artwork-and-size", ref passed);
    }
    private static void Check(bool ok, string name, ref lv a)
    {
        if (!ok) throw new InvalidDataException(name);
        a.checks.Add(name);
    }

    /// <summary>
    /// Tests the predicate before any delay, so a condition that is already true returns at once.
    /// The deadline is checked only after a false result, every 40 ms, for 20 seconds by default.
    /// </summary>
    internal static async Task Until(Func<bool> predicate, int ms = 20_000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!predicate())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            await Task.Delay(40);
        }
    }
    internal static async Task UntilTenSeconds(Func<bool> condition)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            await Task.Delay(20);
        }
    }
    internal static async Task UntilSixSeconds(Func<bool> ready)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(6);
        while (!ready())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
            await Task.Delay(25);
        }
    }
    /// <summary>
    /// True only while the container generated for this row holds focus in the catalog's XAML root.
    /// It is false when the root is null or the row has no container yet.
    /// </summary>
    private bool CardHasFocus(CardRow row, ref NavigationChecks a)
    {
        Microsoft.UI.Xaml.XamlRoot? root = catalog.Cards.XamlRoot;
        return root != null &&
            catalog.Cards.ContainerFromItem(row) is Microsoft.UI.Xaml.Controls.Control target &&
            Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(root) == target;
    }
    private void Check(bool ok, string name, ref NavigationChecks a)
    {
        if (!ok) throw new InvalidDataException(name);
        a.checks.Add(name);
    }
    internal static async Task UntilFiveSeconds(Func<bool> test)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(5);
        while (!test())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            await Task.Delay(30);
        }
    }
    private bool WindowOpen() => !closed;
    /// <summary>
    /// Same polling as Until, but in 30 ms steps with a 15 second default.
    /// </summary>
    internal static async Task WaitFor(Func<bool> predicate, int ms = 15_000)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!predicate())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            await Task.Delay(30);
        }
    }
    /// <summary>
    /// Builds the snapshot for step n. The sixth and eighth values scale with n, so n = 3 gives
    /// 3000 and 300, while the other fields stay fixed.
    /// </summary>
    internal static Snapshot Wire(long n, string state) => new(n, "fixture-session", 7, 3, 41, n * 1000, 24000, n * 100, state);
    internal static Snapshot RetrySnapshot(long n, string state) => new(n, "fixture-session", 7, 3, 41, n * 1000, 24000, n * 100, state);
    internal static TimeSpan RetryDelay(int a) => TimeSpan.FromMilliseconds(1);
    internal static async Task UntilSeconds(Func<bool> predicate, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds); while (!predicate()) { if (DateTime.UtcNow > deadline) throw new TimeoutException(); await Task.Delay(30); }
    }
    internal static async Task UntilFifteenSeconds(Func<bool> condition)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            await Task.Delay(20);
        }
    }
    /// <summary>
    /// True only while the request is still current: not cancelled, the button still tagged with
    /// this binding, and the canvas still showing this document. Any change lets a late result be
    /// dropped.
    /// </summary>
    private static bool WatchlistRequestCurrent(ref WatchlistRequest a) => !a.cancellation.IsCancellationRequested && a.button.Tag == a.binding && a.canvas.Document == a.document;
    private void ApplyPendingMusic()
    {
        MusicSnapshot? next;
        // Takes only the newest pending snapshot and clears the queued flag under the lock, so the
        // next update schedules a fresh pass and older snapshots are skipped.
        lock (musicSync) { next = musicPending; musicQueued = false; }
        if (next == null || closed || musicBar == null || musicPlayer == null) return;
        MusicSnapshot? oldState = musicState;
        musicState = next;
        musicActive = next.Item != null;
        musicBar.Show(next);
        musicPlayer.Show(next);
        musicPlayBar?.Show(next);
        if (musicPanelShown && musicPlayer.Visibility != Visibility.Visible) musicNow?.Show(next);
        // A snapshot without an item closes the player, but only after every view has shown that
        // empty state.
        if (!musicActive)
        {
            CloseMusicPlayer();
        }
        UpdateMusicBar();
        // Home is told only when the part changes. A state change on the same part is skipped,
        // while going from null to an item counts as a change.
        if (oldState?.Item?.Part != next.Item?.Part)
        {
            musicHome?.NowPlaying(next.Item);
        }
    }

    private sealed record SourceJob(string Source, LibraryRow[] Views, bool Local);
    private sealed record SourceReply(SourceJob Job, ImageSession Images, JsonElement[] Data, bool Failed, JsonElement[]? ContinueItems = null, bool ContinueFailed = false)
    {
        /// <summary>
        /// Yields an empty array when no continue items were loaded, so callers can enumerate
        /// without a null check.
        /// </summary>
        internal JsonElement[] Continue => ContinueItems ?? [];
    }
    private sealed record SavedPlacement(int X, int Y, int Width, int Height, bool Maximized);
    private sealed class EpisodeVersions : HttpMessageHandler
    {
        internal int Requests;
        internal TaskCompletionSource Entered = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal TaskCompletionSource Release = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Counts the call, signals Entered, then holds the response until Release completes, so a
        /// check can observe a request while it is in flight. Running continuations asynchronously
        /// stops awaiting code from running inside TrySetResult.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            Interlocked.Increment(ref Requests);
            Entered.TrySetResult();
            await Release.Task;
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent("{\"options\":[{\"part_id\":7,\"metadata_item_id\":5,\"resolution_label\":\"합성\"}]}",
                    System.Text.Encoding.UTF8, "application/json")
            };
        }
        /// <summary>
        /// Completed sources stay completed, so new ones are needed before another request can be
        /// held.
        /// </summary>
        internal void Reset()
        {
            Entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
    private sealed class FixtureHandler(Func<HttpRequestMessage, HttpResponseMessage> handle) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) =>
            Task.FromResult(handle(request));
    }
    private sealed partial record WatchlistBinding(HttpClient Main, DetailCanvas Canvas, DetailDocument Document, LibraryRow View)
    {
        /// <summary>
        /// A tv view maps to show, and any other kind maps to movie.
        /// </summary>
        internal string Kind => View.Kind == "tv" ? "show" : "movie";
        internal long? ItemId;
        internal bool Saved;
        /// <summary>
        /// Gives the id of the first item with the same peer, kind and media id, or null when none
        /// matches.
        /// </summary>
        internal long? Match(WatchlistItem[] items) => items.FirstOrDefault(item =>
            item.Peer == View.Peer && item.Kind == Kind && item.Metadata == Document.MediaId)?.Id;
    }
}
