/*
 * Provides the Shell helpers that build region menu items, read continue-watching rows for a group
 * of library views, and supply the predicates the self-checks poll. It also holds two harnesses:
 * SubtitleRun starts and stops fixture-backed VOD sessions, and ExitRun records shutdown stages to
 * a check file. FavoriteSessions caches image sessions for each library view while favorites load.
 * Shared state is contentGeneration: handlers and rows captured under one generation are ignored
 * or restamped once it moves on.
 */
using System.Diagnostics;
using System.Text.Json;
using Windows.Storage.Streams;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    /// <summary>
    /// The click handler compares the captured content with contentGeneration, so a menu built for
    /// generation 3 does nothing once it is 4. regionLabel and countries are set before browse is
    /// awaited, so browse reads the new filter.
    /// </summary>
    void AddRegion(MenuFlyout flyout, long content, Func<Task> browse, string label, string[] values, bool enabled = true)
    {
        MenuFlyoutItem item = new() { Text = label, IsEnabled = enabled };
        item.Click += async (_, _) =>
        {
            if (content != contentGeneration) return;
            regionLabel = label;
            countries = values;
            await browse();
        };
        flyout.Items.Add(item);
    }

    /// <summary>
    /// Restamps the card with the current generation so later generation checks accept it. The
    /// played time is dropped.
    /// </summary>
    CardRow Current((CardRow Card, DateTimeOffset Played) row) => row.Card with { Generation = contentGeneration };

    /// <summary>
    /// Every view in the group uses the client picked for the first view. The method returns empty
    /// when there is no client, no document, or a root that is not an object.
    /// </summary>
    static async Task<(CardRow, DateTimeOffset)[]> ReadContinueWatching(IGrouping<string, LibraryRow> views, CancellationToken cancellation)
    {
        HttpClient? client = SpoilerAccess.For(views.First());
        if (client is null) return [];
        HashSet<long> visible = views.Select(view => view.Id).ToHashSet();
        using JsonDocument? document = await ReadVaultObject(client, "spoiler/client/continue-watching", cancellation).ConfigureAwait(false);
        if (document is null || document.RootElement.ValueKind != JsonValueKind.Object) return [];
        ImageSession images = new(client, client.BaseAddress);
        // The type comes from item_type, falling back to type only when item_type is null. An item
        // with item_type "series" and type "movie" is dropped. Rows without positive ids are
        // removed, and DistinctBy keeps the first row per (ViewId, ItemId).
        return DetailWire.Array(document.RootElement, "items")
            .Where(item => item.ValueKind == JsonValueKind.Object
                && (CatalogRules.String(item, "item_type") ?? CatalogRules.String(item, "type")) is "movie" or "episode"
                && CatalogRules.Number(item, "library_view_id") is long id && visible.Contains(id))
            .Select(item => (CatalogView.Parse(item, images, 0, true, null), LastPlayed(item)))
            .Where(row => row.Item1.ItemId > 0 && row.Item1.MetadataId > 0)
            .DistinctBy(row => (row.Item1.ViewId, row.Item1.ItemId))
            .ToArray();
    }

    /// <summary>
    /// Throws with the label as its message, so the list holds only the checks that passed before
    /// the failure.
    /// </summary>
    static void Check(List<string> checks, bool value, string label)
    {
        if (!value) throw new InvalidDataException(label);
        checks.Add(label);
    }

    /// <summary>
    /// Throws with no message, so the failing name shows up only through its absence from the list.
    /// </summary>
    static void CheckQuiet(List<string> checks, bool value, string name)
    {
        if (!value) throw new InvalidDataException();
        checks.Add(name);
    }

    static CardRow Ranked(CardRow basic, int i) => basic with { Rank = i };
    static bool SameTitle(CardRow x, CardRow target) => KoreanSearch.Normalize(x.Title) == KoreanSearch.Normalize(target.Title);
    /// <summary>
    /// For example, rank 3 gives the fixed prefix followed by "3", with Rank also set to 3.
    /// </summary>
    static CardRow Popular(CardRow basic, RankedEntry x) => basic with { Title = "인기 작품 " + x.Rank, Rank = x.Rank };

    /// <summary>
    /// Returns the poster bytes only when card.Poster is exactly "/poster" and the backdrop bytes
    /// otherwise. Fetches counts every call.
    /// </summary>
    sealed class FakeArtwork(byte[] poster, byte[] backdrop)
    {
        public int Fetches;
        public Task<byte[]> Fetch(CardRow card, CancellationToken _)
        {
            Fetches++;
            return Task.FromResult(card.Poster == "/poster" ? poster : backdrop);
        }
    }

    /// <summary>
    /// Ignores both the card and the token and returns the same array every time.
    /// </summary>
    static Func<CardRow, CancellationToken, Task<byte[]>> Fixed(byte[] poster) => (_, _) => Task.FromResult(poster);

    /// <summary>
    /// SubtitleRun.Stop clears vodSession, so null here means the VOD session has ended.
    /// </summary>
    bool LiveEnded() => liveSession is null;
    bool VodEnded() => vodSession is null;
    /// <summary>
    /// Excludes the fixed id and the channel that failed first.
    /// </summary>
    static bool OtherChannel(LiveChannel x, long failedFirst) => x.Id != 97741 && x.Id != failedFirst;
    static bool OneTicket(LiveFixture fixture) => fixture.Tickets == 1;

    Task<byte[]> FetchPoster(CardRow row, CancellationToken ct) => posters.Get(row.Images.Client, row.Images.Origin, row.ViewId, row.Poster, ct, 0, false);

    /// <summary>
    /// The index goes into the src query, so i = 2 gives "/media-assets/image?src=2" and each card
    /// is a separate request.
    /// </summary>
    CardRow SyntheticPoster(ImageSession images, int i) =>
        new("합성 포스터 " + i, "", "", "/media-assets/image?src=" + i, 1, i, images, contentGeneration, null, 0, 0, "", "", "", 0, 0, 0, 0, false);
    /// <summary>
    /// Requires the third State value to reach at least 6 and no handler request to be active.
    /// </summary>
    static bool PostersDecoded(PosterChecks.Images handler) => PosterImage.State.Item3 >= 6 && handler.Active == 0;
    /// <summary>
    /// Refetched, Reused and Decoded compare against counts captured earlier and need a strict
    /// increase.
    /// </summary>
    static bool Refetched(PosterChecks.Images handler, int first) => handler.Requests > first && handler.Active == 0;
    static bool Reused(int reuse) => PosterImage.State.Item4 > reuse;
    static bool Decoded(int decodes) => PosterImage.State.Item3 > decodes;

    /// <summary>
    /// The id is 4 + i. Episodes 0 and 1 are marked watched with progress 1, and the rest have
    /// progress 0.2. Markers cover 5–15 and 50–60.
    /// </summary>
    EpisodeRow SampleEpisode(int i) =>
        new(4 + i, i + "화", "", "2026.10.24", detailCard, i, 60, i < 2 ? 1 : 0.2, i < 2,
            new PlaybackMarker[] { new("intro", 5, 15), new("credits", 50, 60) }, null, null, false);

    /// <summary>
    /// The item id is x + 1, so x = 0 yields 1.
    /// </summary>
    CardRow Hangul(ImageSession images, int x) =>
        new("가나다" + x, "", "", null, 1, x + 1, images, contentGeneration, null, 0, 0, "", "", "", 0, 0, 0, 0, false);

    static bool SubtitleMatches(VodTrack x, long id) => x.SubtitleId == id;
    /// <summary>
    /// Needs at least one control message and exactly one cloud subscription.
    /// </summary>
    static bool Subscribed(VodFixture fixture) => fixture.ControlMessages > 0 && fixture.CloudSubscriptions == 1;
    static bool Acknowledged(VodSession active) => active.HttpAcknowledgements >= 1;
    static bool Held(VodSession active) => active.ProgressHeld;
    static bool Released(VodSession active) => !active.ProgressHeld;
    /// <summary>
    /// Needs exactly one rollback with the session still Ready afterwards.
    /// </summary>
    static bool RolledBack(VodSession active) => active.PromotionRollbacks == 1 && active.Ready;
    static bool ProgressResumed(VodFixture fixture, int afterOutage) => fixture.ProgressStates.Count > afterOutage;
    /// <summary>
    /// Matches grid row 0 elements other than vodLayer itself.
    /// </summary>
    bool OverlaysVideo(FrameworkElement x) => x != vodLayer && Grid.GetRow(x) == 0;

    /// <summary>
    /// Start overwrites Fixture and Active, so call Stop before the next Start.
    /// </summary>
    sealed class SubtitleRun(Shell shell)
    {
        public readonly List<string> Checks = [];
        public VodSession? Active;
        public VodFixture? Fixture;

        public void Check(bool value, string name) => CheckQuiet(Checks, value, name);

        /// <summary>
        /// Ends the session before disposing its fixture. Null checks make a second call do
        /// nothing.
        /// </summary>
        public async Task Stop()
        {
            if (Active is not null) await Active.End("stopped");
            shell.vodSession = null;
            Active = null;
            if (Fixture is not null) await Fixture.DisposeAsync();
            Fixture = null;
        }

        public async Task Start(string mode, string? asset = null, int status = 0, int body = 0)
        {
            Fixture = new VodFixture(asset ?? Program.SubtitleAsset) { InitialReady = true, SubtitleMode = mode, SubtitleStatus = status, SubtitleBodyMode = body };
            // A new Guid gives each start its own progress scope.
            string scope = Guid.NewGuid().ToString("N");
            Active = new VodSession(shell.Client(Fixture.Origin, "fixture-api-token"), shell.vod, "fixture-device", 7, 3, 41, 5,
                new ProgressScope("fixture", "home", scope), () => !shell.closed, true, true, null, Program.SubtitleCheck + ".journal", null, null);
            shell.vodSession = Active;
            await Active.Start();
            // WaitAsync throws a TimeoutException after 14 seconds. A session that settles but is
            // not Ready fails with a messageless InvalidDataException.
            await Active.SubtitlesSettled.WaitAsync(TimeSpan.FromSeconds(14));
            if (!Active.Ready) throw new InvalidDataException();
        }

        public bool Open() => !shell.closed;
        /// <summary>
        /// Every listed track must have id 0 or a language that SubtitlePolicy.Korean accepts.
        /// </summary>
        public bool KoreanOnly() => shell.vod.Subs.Items.Cast<VodTrack>().All(x => x.Id == 0 || SubtitlePolicy.Korean(x.Language));

        public VodSource Source(string generation) =>
            new(new Uri(Fixture!.Origin, "media?g=" + generation), new Dictionary<string, string> { ["X-Fixture-Source"] = "fixture-source" },
                "ready", generation, "fixture-context-zero", "fixture-ticket", null, 0);

        /// <summary>
        /// A null read counts as not showing the text.
        /// </summary>
        public bool Shows(string text) => Active!.Native.Read("sub-text")?.Contains(text) ?? false;
    }

    sealed class ExitRun(Shell shell, string mode)
    {
        readonly object gate = new();
        readonly List<string> marks = [];
        readonly Stopwatch elapsed = Stopwatch.StartNew();
        public Journal? Journal;
        public ProgressScope? ProgressScope;
        public LiveSession? Live;
        public VodSession? Vod;
        public LiveFixture? LiveFixture;
        public VodFixture? VodFixture;

        /// <summary>
        /// Each call rewrites the whole file under the lock with every mark so far, so the last
        /// stage written wins.
        /// </summary>
        public void Mark(string stage)
        {
            lock (gate)
            {
                marks.Add(stage);
                // Journal fields are null unless both Journal and ProgressScope are set.
                ReadResult? read = Journal is not null && ProgressScope is not null ? Journal.Read(ProgressScope) : null;
                // Success is true only at stage "closed", or at "process-deadline" in mode
                // "ui-stall".
                File.WriteAllText(Program.WindowExitCheck, JsonSerializer.Serialize(new
                {
                    performed_by = "Codex",
                    mode,
                    stage,
                    success = stage == "closed" || mode == "ui-stall" && stage == "process-deadline",
                    elapsed_ms = elapsed.ElapsedMilliseconds,
                    marks = marks.ToArray(),
                    live_engine_ended = Live?.Ended,
                    vod_engine_ended = Vod?.Ended,
                    progress_held = Vod?.ProgressHeld,
                    journal_state = read?.Status,
                    journal_latest = read?.Entry?.Latest.State,
                    scope = "native WM_CLOSE to this process-owned WinUI window; process exit verified separately; no physical input or desktop capture"
                }) + "\n");
            }
        }

        public bool LiveTicketed() => LiveFixture!.Tickets == 1;
        public bool LiveReady() => Live!.Ready && Live.ControlConnections > 0;
        public bool Open() => !shell.closed;
        public bool VodDecided() => VodFixture!.Decisions == 1;

        /// <summary>
        /// After disposing both fixtures, "cleanup-fault" throws, "cleanup-stall" awaits a task
        /// that never completes, and "ui-stall" blocks the thread forever. Other modes return.
        /// </summary>
        public async Task Cleanup()
        {
            if (LiveFixture is not null) await LiveFixture.DisposeAsync();
            if (VodFixture is not null) await VodFixture.DisposeAsync();
            if (mode == "cleanup-fault") throw new IOException();
            if (mode == "cleanup-stall") await new TaskCompletionSource().Task;
            if (mode == "ui-stall") Thread.Sleep(-1);
        }
    }

    /// <summary>
    /// A view matches when both its id and its origin agree: views without a Peer use the api base
    /// address, and peer views use SourceAccess.Origin. A view whose lookup throws counts as no
    /// match.
    /// </summary>
    bool Own(CardRow card) => registry.Any(row =>
    {
        try { return row.Id == card.ViewId && (row.Peer is null ? api!.BaseAddress : SourceAccess.Origin(row)) == card.Images.Origin; }
        catch { return false; }
    });
    /// <summary>
    /// Prefers the season remembered on detail and falls back to the card's ContinueSeason.
    /// </summary>
    bool RememberedSeason(SeasonRow x, CardRow card) => x.Id == (detail!.RememberedSeason ?? card.ContinueSeason);

    static bool SameEpisode(EpisodeRow x, EpisodeRow row) => x.Id == row.Id;
    static bool MatchesHistory(EpisodeRow x, JsonElement history) => x.Id == CatalogRules.Number(history, "metadata_item_id");

    /// <summary>
    /// All four must hold: window open, the favorites tab selected, the generation unchanged and no
    /// cancellation.
    /// </summary>
    bool FavoritesCurrent(long content, CancellationToken cancellation) =>
        !closed && tab == "찜 목록" && content == contentGeneration && !cancellation.IsCancellationRequested;

    /// <summary>
    /// Session tasks are cached per view Key, so callers share one open. A failed task stays
    /// cached, and later TrySession calls for that key also get null.
    /// </summary>
    sealed class FavoriteSessions(Shell shell, HttpClient main, long content, ImageSession local, CancellationToken cancellation)
    {
        readonly Dictionary<string, Task<ImageSession>> clients = [];
        public readonly Dictionary<CardRow, LibraryRow> ByCard = [];

        public Task<ImageSession> Session(LibraryRow view)
        {
            if (!clients.TryGetValue(view.Key, out Task<ImageSession>? task))
                clients[view.Key] = task = shell.OpenPeopleSession(main, view, cancellation);
            return task;
        }

        public async Task<PeopleHit> Person(VaultFavorite item)
        {
            // With no session, the photo path is null and the card falls back to the local
            // session.
            ImageSession? images = await TrySession(item.View);
            CardRow card = new(item.Title, "", item.Title, images is null ? null : PersonPhotos.Path(images.Origin, item.Thumb, false),
                item.View.Id, 0, images ?? local, content, null, 0, 0, "", "", "", 0, 0, 0, 0, false);
            return new PeopleHit(item.Key, item.Title, item.Subtitle ?? "", "", item.Thumb, card, 0, new[] { item.View }, true);
        }

        /// <summary>
        /// A card missing from ByCard is opened with the default LibraryRow.
        /// </summary>
        public Task Open(CardRow card) => shell.OpenFavoriteWork(card, ByCard.GetValueOrDefault(card));

        public async Task<ImageSession?> TrySession(LibraryRow view)
        {
            // Only HTTP, IO and JSON errors become null. Cancellation and other errors still
            // propagate.
            try { return await Session(view); }
            catch (Exception error) when (error is HttpRequestException or IOException or JsonException) { return null; }
        }
    }
}
