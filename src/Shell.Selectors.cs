/*
 * Small static helpers act as selectors and predicates over library rows, cards, home rows, live
 * channels, subtitle tracks and playback history. Fetch_source loads one source's data, either
 * home sections plus continue-watching or a search. It holds a slot from a shared semaphore for
 * its whole run and, for non-local jobs, opens a per-source client that it keeps in
 * contentClients. Any failure becomes a SourceReply flagged as failed instead of an exception, so
 * one bad source does not abort the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

sealed partial class Shell
{
    static string Button_label(Button x) => (string)x.Content;

    static bool Button_visible(Button x) => x.Visibility == Visibility.Visible;

    static void Prewarm_engine(Task _) =>
        VodNative.Prewarm(Path.Combine(AppContext.BaseDirectory, "engine"));

    static string Tuple_key<T>((string, T) x) => x.Item1;

    static bool Is_spoiler(LibraryRow x) => x.Spoiler;

    /// <summary>
    /// A row qualifies only when it is not a spoiler, has no Peer value and has Kind tv or movie;
    /// every other kind is excluded.
    /// </summary>
    static bool Searchable_own_view(LibraryRow x) =>
        !x.Spoiler && !x.Peer.HasValue && (x.Kind == "tv" || x.Kind == "movie");

    static string Source_of(LibraryRow x) => x.SourceId;

    static long View_id(LibraryRow view) => view.Id;

    /// <summary>
    /// A history row with a zero or negative ItemId or MetadataId counts as unplayable.
    /// </summary>
    static bool Playable_history((CardRow, DateTimeOffset) row) =>
        row.Item1.ItemId > 0 && row.Item1.MetadataId > 0;

    /// <summary>
    /// The key pairs ViewId with ItemId, so the same item id in two views stays as two distinct
    /// entries.
    /// </summary>
    static (long, long) History_key((CardRow, DateTimeOffset) row) =>
        (row.Item1.ViewId, row.Item1.ItemId);

    static string Home_kind(HomeRow x) => x.Kind;

    static bool Ranking_row(HomeRow x) => x.Kind == "ranking";

    static int Home_count(HomeRow x) => x.Items.Count;

    static IEnumerable<CardRow> Home_items(HomeRow x) => x.Items;

    /// <summary>
    /// A card qualifies only with a positive ViewId, an initials-only Choseong result and at least
    /// three initials, so a title yielding two initials is skipped.
    /// </summary>
    static bool Initial_searchable(CardRow x) =>
        x.ViewId > 0 && KoreanSearch.IsInitial(KoreanSearch.Choseong(x.Title)) &&
        KoreanSearch.Choseong(x.Title).Length >= 3;

    static bool Own_series(LibraryRow x) => !x.Peer.HasValue && x.Kind == "tv";

    static bool Peer_movie(LibraryRow x) => x.Peer.HasValue && x.Kind == "movie";

    /// <summary>
    /// Every fourth index starting at 2 (2, 6, 10, ...) gets isInTheaters set to true.
    /// </summary>
    static object Sample_title(int i) => new
    {
        content = new
        {
            id = i.ToString(),
            titleKr = "검사 작품 " + i.ToString(),
            contentTypes = new[] { "영화" },
            isInTheaters = i % 4 == 2,
            posterImage = new { path = "/poster" },
        },
    };

    static long Rank_of(RankedEntry x) => x.Rank;

    static long Long_of(int x) => x;

    static long Source_rank_of(RankedEntry x) => x.SourceRank;

    static long Card_item_id(CardRow x) => x.ItemId;

    static bool Listed_channel(LiveChannel x) => x.Id != 97741;

    static bool Kbs1_channel(LiveChannel x) => x.Name.Contains("KBS1", StringComparison.OrdinalIgnoreCase);

    static bool Sbs_channel(LiveChannel x) => x.Name.Contains("SBS", StringComparison.OrdinalIgnoreCase);

    static bool Foreign_language(string language) => !SubtitlePolicy.Korean(language);
    static bool Downloadable_subtitle(VodTrack track) => track.Type == "sub" && SubtitlePolicy.Korean(track.Language);
    static bool Reserved_subtitle(VodTrack track) => track.SubtitleId is 93 or 94 or 95;
    /// <summary>
    /// A track with Id 0 is accepted whatever its language; any other track must pass the Korean
    /// check.
    /// </summary>
    static bool Accepted_subtitle(VodTrack track) => track.Id == 0 || SubtitlePolicy.Korean(track.Language);
    static bool Generated_subtitle(VodTrack track) => track.SubtitleId == 92;
    static bool Simple_embedded(VodTrack track) => track.Type == "sub" && track.Language == "eng";
    static bool Image_subtitle(VodTrack track) => track.Type == "sub" && track.Codec is "pgs" or "hdmv_pgs_subtitle" or "dvd_subtitle" or "dvb_subtitle" or "vobsub";
    static bool External_subtitle(VodTrack track) => track.Type == "sub" && track.External;

    static long Episode_id(EpisodeRow x) => x.Id;

    /// <summary>
    /// An entry is unfinished when position_ms is positive and completed is absent or anything but
    /// JSON true. A missing position defaults to 0 and excludes the entry, so position_ms 1200 with
    /// completed false qualifies, but not with completed true.
    /// </summary>
    static bool Unfinished_history(JsonElement h) =>
        CatalogRules.Number(h, "position_ms").GetValueOrDefault() > 0 &&
        (!h.TryGetProperty("completed", out var completed) || completed.ValueKind != JsonValueKind.True);

    static string Last_played(JsonElement h) => CatalogRules.String(h, "last_played_at");

    static long? History_metadata_id(JsonElement h) => CatalogRules.Number(h, "metadata_item_id");

    static bool Series_view(LibraryRow x) => x.Kind == "tv";

    /// <summary>
    /// Images.Origin is part of the identity, so equal view and item ids from different hosts are
    /// not merged. First_card keeps the first card of each group.
    /// </summary>
    static (Uri, long, long) Card_identity(CardRow x) => (x.Images.Origin, x.ViewId, x.ItemId);

    static CardRow First_card(IGrouping<(Uri, long, long), CardRow> x) => x.First();

    static string Card_title(CardRow x) => x.Title;

    static string Trimmed(string x) => x.Trim();

    /// <summary>
    /// The newline after the key stops prefix collisions: key "a" matches "a\n..." but not
    /// "ab\n...".
    /// </summary>
    static Func<string, bool> Keyed_by(LibraryRow row) =>
        x => x.StartsWith(row.Key + "\n", StringComparison.Ordinal);

    /// <summary>
    /// The set is captured by reference, so sources added to it later change what this predicate
    /// accepts.
    /// </summary>
    static Func<LibraryRow, bool> Unseen_peer(HashSet<string> sources) =>
        x => !x.Spoiler && x.Peer.HasValue && !sources.Contains(x.SourceId);

    /// <summary>
    /// Each call scans received linearly by Key.
    /// </summary>
    static Func<LibraryRow, bool> New_row(List<LibraryRow> received) =>
        x => !x.Spoiler && !received.Any(y => y.Key == x.Key);

    static Func<CardRow, LibraryRow?> Row_for_card(LibraryRow row) =>
        card => card.ViewId != row.Id ? null : row;

    void Refresh_badges() => catalog.RefreshGridBadges(false);

    int Poster_requests() => posters.Requests;

    /// <summary>
    /// Both the stamp and the content generation must still be current.
    /// </summary>
    bool Current_content(long stamp, long content) => Current(stamp) && content == contentGeneration;

    Task<HttpClient> Open_view(HttpClient mainApi, LibraryRow row, CancellationToken cancellation) =>
        SourceAccess.Open(mainApi, row, false, Client, cancellation);

    async Task<SourceReply> Fetch_source(SourceJob job, HttpClient main, SemaphoreSlim slots, long content,
        bool home, string query, CancellationToken cancellation)
    {
        // Release in finally runs only when WaitAsync succeeded, so a cancelled wait never
        // releases a slot it did not take.
        bool entered = false;
        var client = main;
        try
        {
            await slots.WaitAsync(cancellation);
            entered = true;
            if (!job.Local)
            {
                var opened = await SourceAccess.Open(main, job.Views[0], isAdmin, Client, cancellation);
                // The shell may have closed or a newer load may have started during the await. In
                // that case the fresh client is disposed and a failed reply is returned.
                if (closed || content != contentGeneration)
                {
                    opened.Dispose();
                    return new SourceReply(job, null, Array.Empty<JsonElement>(), true, null, false);
                }
                // The client is not disposed here; it stays in contentClients and is the one the
                // ImageSession below receives.
                contentClients.Add(opened);
                client = opened;
            }
            if (home)
            {
                // Both requests run concurrently. Rows never throws, so WhenAll always completes
                // and each part carries its own failed flag.
                var home_rows = Rows("home/sections", "sections");
                var continued = Rows("continue-watching?limit=30", "items");
                await Task.WhenAll(home_rows, continued);
                return new SourceReply(job, new ImageSession(client, client.BaseAddress),
                    home_rows.Result.Item1, home_rows.Result.Item2, continued.Result.Item1, continued.Result.Item2);
            }
            // Local jobs and admins use the global search. Others search the first view's library
            // with metadata_type 2 for tv and 1 otherwise, and a query "a b" is sent as "a%20b".
            string path = job.Local || isAdmin
                ? "search?q=" + Uri.EscapeDataString(query) + "&types=movie,tv&limit=40"
                : "libraries/" + job.Views[0].Id.ToString() + "/search?q=" + Uri.EscapeDataString(query) +
                  "&metadata_type=" + (job.Views[0].Kind == "tv" ? "2" : "1") + "&limit=40";
            using var response = await client.GetAsync(path, cancellation);
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
            var values = document.RootElement;
            // Any non-array root throws and is turned into a failed reply by the catch below.
            if (values.ValueKind != JsonValueKind.Array) throw new InvalidDataException();
            // Elements are cloned because the document is disposed when the method returns.
            return new SourceReply(job, new ImageSession(client, client.BaseAddress),
                values.EnumerateArray().Select(x => x.Clone()).ToArray(), false, null, false);
        }
        catch
        {
            // Cancellation also ends here, so the caller receives a failed reply, not an
            // exception.
            return new SourceReply(job, null, Array.Empty<JsonElement>(), true, null, false);
        }
        finally
        {
            if (entered) slots.Release();
        }

        async Task<(JsonElement[], bool)> Rows(string route_path, string field)
        {
            try
            {
                using var response = await client.GetAsync(route_path, cancellation);
                response.EnsureSuccessStatusCode();
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
                // A missing field makes GetProperty throw, which the catch turns into an empty,
                // failed result.
                var values = document.RootElement.GetProperty(field);
                if (values.ValueKind != JsonValueKind.Array) throw new InvalidDataException();
                return (values.EnumerateArray().Select(x => x.Clone()).ToArray(), false);
            }
            catch
            {
                return (Array.Empty<JsonElement>(), true);
            }
        }
    }
}
