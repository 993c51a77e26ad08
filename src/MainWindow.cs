/*
 * Holds helpers for the home and vault screens, plus self-checks for home ranking, feed caching
 * and sign-in rejection rules. ShowStats builds the request body for per-item episode counts and
 * reads the reply into a map, which Label turns into tile text. VaultResultRows swaps its whole
 * contents with one reset notification, and VaultResumeRemove adds one hover-revealed remove
 * button to each recycled tile container. ApprovedHomeChecks and AuthChecks run fixed cases
 * through PopularityRules, PopularityFeed and AuthRules, recording or reporting which named checks
 * pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Norrevel.Windows.Dev;

static class ShowStats
{
    /// <summary>
    /// Upper bound on ids per request; extra ids are dropped, not sent in a second request.
    /// </summary>
    internal const int MaxIds = 200;
    internal const string NewEpisode = "새 회차";
    const string EpisodeSuffix = "화";

    /// <summary>
    /// Drops non-positive ids, removes duplicates keeping first-seen order, then truncates to
    /// MaxIds, e.g. [5, 0, 5, 7] serializes as {"view_item_ids":[5,7]}.
    /// </summary>
    internal static string Request(IEnumerable<long> ids) =>
        JsonSerializer.Serialize(new { view_item_ids = ids.Where(id => id > 0).Distinct().Take(MaxIds).ToArray() });

    /// <summary>
    /// Returns an empty map for any non-array body; a row is skipped unless it is an object with a
    /// positive view_item_id and an episode_count, and a repeated id keeps the last row's count.
    /// </summary>
    internal static Dictionary<long, long> Parse(JsonElement body)
    {
        var values = new Dictionary<long, long>();
        if (body.ValueKind != JsonValueKind.Array) return values;
        foreach (var row in body.EnumerateArray())
            if (row.ValueKind == JsonValueKind.Object && CatalogRules.Number(row, "view_item_id") is { } id && id > 0 &&
                CatalogRules.Number(row, "episode_count") is { } count)
                values[id] = count;
        return values;
    }

    /// <summary>
    /// Unread wins over the count: (3, true) gives NewEpisode, (12, false) gives "12화", and (0,
    /// false) gives null so no label is shown.
    /// </summary>
    internal static string? Label(long episodeCount, bool unread) =>
        unread ? NewEpisode : episodeCount > 0 ? episodeCount + EpisodeSuffix : null;
}

/// <summary>
/// Replace writes to Items directly so the view gets one Reset instead of one Add event per row.
/// </summary>
sealed class VaultResultRows<T> : System.Collections.ObjectModel.ObservableCollection<T>
{
    internal void Replace(T[] rows)
    {
        // Skips the reset when it would change nothing, so an empty list stays quiet on repeated
        // empty results.
        if (Count == 0 && rows.Length == 0) return;
        Items.Clear();
        foreach (var row in rows) Items.Add(row);
        // Count, the indexer and a Reset are the same notifications Clear raises, so bindings
        // re-read every row once.
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}

// Hidden at rest; shown while the pointer is over the tile.
static class VaultResumeRemove
{
    /// <summary>
    /// Weak keys let a container be collected without this table keeping it or its button alive;
    /// each container gets at most one button.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Microsoft.UI.Xaml.Controls.ContentControl, Microsoft.UI.Xaml.Controls.Button>
        buttons = new();

    internal static void Attach(Microsoft.UI.Xaml.Controls.ContentControl container, Func<CardRow, Task> remove)
    {
        // Containers are recycled, so a container seen before only has its button hidden again;
        // returning here also avoids stacking a second set of pointer handlers.
        if (buttons.TryGetValue(container, out var existing))
        {
            existing.Visibility = Visibility.Collapsed;
            return;
        }
        // Only containers whose template root is a HomeTile with a Grid inside ArtworkFrame get a
        // button; others are left untouched and not recorded.
        var frame = (container.ContentTemplateRoot as HomeTile)?.ArtworkFrame.Child as Grid;
        if (frame is null) return;
        var button = new Button
        {
            Content = new FontIcon { Glyph = "\uE711", FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = 11 },
            Width = 26, Height = 26, Padding = new Thickness(0), Margin = new Thickness(0, 6, 6, 0),
            CornerRadius = new CornerRadius(13), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Background = Theme.B(0xCC000000), Foreground = Theme.Ink,
            BorderThickness = new Thickness(0), Visibility = Visibility.Collapsed
        };
        AutomationProperties.SetName(button, "이어보기에서 제거");
        ToolTipService.SetToolTip(button, "이어보기에서 제거");
        button.Click += async (_, _) =>
        {
            // Content is read at click time, so a recycled container removes the row it currently
            // shows rather than the one it held when attached.
            if (container.Content is CardRow row) await remove(row);
        };
        frame.Children.Add(button);
        buttons.Add(container, button);
        // Canceled pointers hide the button as exited ones do, so it does not stay shown after a
        // lost pointer capture.
        container.PointerEntered += (_, _) => button.Visibility = Visibility.Visible;
        container.PointerExited  += (_, _) => button.Visibility = Visibility.Collapsed;
        container.PointerCanceled += (_, _) => button.Visibility = Visibility.Collapsed;
    }
}

static class ApprovedHomeChecks
{
    internal static string Feed(int version) =>
        """{"fetched_at":"2026-10-23T05:30:00+00:00","matched_at":"2026-10-23T05:3""" + version +
        "\":00+00:00\",\"boards\":{\"overall\":[{\"content\":{\"id\":\"1\",\"titleKr\":\"합성 첫 작품\",\"openYear\":2026,\"contentTypes\":[\"드라마\"]}},{\"content\":{\"id\":\"2\",\"titleKr\":\"극장 제외\",\"contentTypes\":[\"영화\"],\"isInTheaters\":true}},{\"content\":{\"id\":\"3\",\"titleKr\":\"합성 세 작품\",\"contentTypes\":[\"드라마\"]}}]},\"matches\":{\"overall\":{\"1\":{\"library\":{\"server_id\":\"local\",\"id\":1},\"card\":{\"card_title\":\"합성 첫 작품\",\"view_item_id\":1}}}}}";

    /// <summary>
    /// Require throws InvalidDataException carrying the check name on the first failure; otherwise
    /// it appends the name, so checks lists passed checks in run order.
    /// </summary>
    internal static async Task Core(List<string> checks, string directory)
    {
        void Require(bool ok, string name)
        {
            if (!ok) throw new InvalidDataException(name);
            checks.Add(name);
        }

        using var json = JsonDocument.Parse(Feed(1));
        var library = new LibraryRow("local:1", "합성", "tv", 1, null, "local", null, false);
        // The feed has three overall entries and the second is in theaters, so the expected
        // display ranks are 1, 2 while source ranks stay 1, 3.
        var ranked = PopularityRules.Parse(json.RootElement, new[] { library }, "overall");
        Require(ranked.Select(x => x.Rank).SequenceEqual(new long[] { 1, 2 }) &&
                ranked.Select(x => x.SourceRank).SequenceEqual(new long[] { 1, 3 }),
            "display-rank-is-contiguous-and-source-order-is-preserved");
        // With no library rows none of the entries gets a Library, so matches only count against
        // the catalogue passed in.
        Require(ranked[0].Library == library && PopularityRules.Parse(json.RootElement, Array.Empty<LibraryRow>(), "overall").All(x => x.Library is null),
            "admin-server-matches-intersect-current-allowed-catalogue");
        CategoryBoards(Require);

        // Requests go to the in-process Api handler, so the base address is never resolved.
        using var handler = new Api();
        using var http = new HttpClient(handler) { BaseAddress = new Uri("https://fixture.invalid/") };
        var cache = new PopularityFeed();
        var device = Guid.NewGuid().ToString("N");
        // The first call gets a full body and the second sends the stored revision and gets 304.
        await cache.Get(http, directory, device, "fixture", CancellationToken.None);
        await cache.Get(http, directory, device, "fixture", CancellationToken.None);
        Require(handler.Full == 1 && handler.Unchanged == 1, "same-server-revision-uses-304-without-body");
        // A fresh PopularityFeed still gets 304, so the revision must come from what the earlier
        // instance stored under directory for this device.
        cache = new PopularityFeed();
        await cache.Get(http, directory, device, "fixture", CancellationToken.None);
        Require(handler.Full == 1 && handler.Unchanged == 2, "protected-cache-restores-revision-across-client-instance");
        // Version is written into matched_at, so bumping it changes the revision the handler
        // compares and forces a full body.
        handler.Version = 2;
        var changed = await cache.Get(http, directory, device, "fixture", CancellationToken.None);
        Require(handler.Full == 2 && PopularityFeed.Revision(changed!.Value) != PopularityFeed.Revision(json.RootElement),
            "changed-server-match-revision-fetches-new-body");
    }

    /// <summary>
    /// Each category board starts with an empty-titled theater row and an empty row before 11 named
    /// rows, so the expected result is the first ten named rows ranked 1 to 10 with source ranks 3
    /// to 12.
    /// </summary>
    static void CategoryBoards(Action<bool, string> require)
    {
        string[] names = { "movie", "drama", "anime", "variety" };
        var boards = names.ToDictionary(name => name, name => new object[] { Row("", true), Row("") }
            .Concat(Enumerable.Range(1, 11).Select(i => Row($"{name}-{i}"))).ToArray());
        // The overall board holds only one empty-titled row, yet the check below expects the title
        // "종합".
        boards["overall"] = new object[] { Row("") };
        var matches = names.ToDictionary(name => name, _ => new object());
        var body = JsonSerializer.SerializeToElement(new { fetched_at = "t2", boards, matches });
        foreach (var name in names)
        {
            var ranked = PopularityRules.Parse(body, Array.Empty<LibraryRow>(), name);
            require(ranked.Select(x => x.Title).SequenceEqual(Enumerable.Range(1, 10).Select(i => $"{name}-{i}")) &&
                    ranked.Select(x => x.Rank).SequenceEqual(Enumerable.Range(1, 10).Select(i => (long)i)) &&
                    ranked.Select(x => x.SourceRank).SequenceEqual(Enumerable.Range(3, 10).Select(i => (long)i)),
                $"category-{name}-filters-then-renumbers");
        }
        require(PopularityRules.Parse(body, Array.Empty<LibraryRow>(), "overall").Single().Title == "종합",
            "default-board-is-overall");
        require(PopularityRules.Parse(body, Array.Empty<LibraryRow>(), "missing").Count == 0,
            "missing-category-board-is-hidden");

        // An eligible but non-full board remains a setup/backfill failure,
        // rather than being interpreted as an empty fresh result.
        boards["movie"] = boards["movie"].Take(11).ToArray();
        // Keeping 11 rows leaves two unusable rows and nine named ones, one short of the ten a
        // category needs to be shown.
        var sparse = JsonSerializer.SerializeToElement(new { fetched_at = "t2", boards, matches });
        require(PopularityRules.Parse(sparse, Array.Empty<LibraryRow>(), "movie").Count == 0,
            "fewer-than-ten-eligible-entries-hides-category");

        // A full board without a complete allowed-server matched snapshot is
        // also hidden, rather than being shown as an empty-material tile.
        matches.Remove("drama");
        // Drama keeps a full board but loses its match snapshot, so the check expects it hidden.
        var missingMatch = JsonSerializer.SerializeToElement(new { fetched_at = "t2", boards, matches });
        require(PopularityRules.Parse(missingMatch, Array.Empty<LibraryRow>(), "drama").Count == 0,
            "missing-category-match-is-hidden");
        // This body omits fetched_at while keeping boards and matches, so only the missing
        // timestamp hides anime.
        var legacy = JsonSerializer.SerializeToElement(new { boards, matches });
        require(PopularityRules.Parse(legacy, Array.Empty<LibraryRow>(), "anime").Count == 0,
            "missing-match-timestamp-hides-category");
    }

    /// <summary>
    /// Every row uses the same content type, so only the title and theater flag decide whether a
    /// row counts.
    /// </summary>
    internal static object Row(string title, bool theater = false) =>
        new { content = new { titleKr = title, contentTypes = new[] { "영화" }, isInTheaters = theater } };

    /// <summary>
    /// Counts full and 304 responses so the checks can tell whether a body was sent; the ETag is
    /// PopularityFeed.Revision of the current feed.
    /// </summary>
    internal sealed class Api : HttpMessageHandler
    {
        internal int Version = 1, Full, Unchanged;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            // The feed is rebuilt per request, so a change to Version takes effect on the next
            // call.
            using var current = JsonDocument.Parse(Feed(Version));
            var tag = PopularityFeed.Revision(current.RootElement);
            if (request.Headers.IfNoneMatch.Any(x => x.ToString() == tag))
            {
                Unchanged++;
                return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.NotModified));
            }
            Full++;
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(Feed(Version)) };
            response.Headers.TryAddWithoutValidation("ETag", tag);
            return Task.FromResult(response);
        }
    }
}

static class AuthChecks
{
    internal static int Run(string path)
    {
        // Per these cases a rejection needs a JSON object whose detail is a string, even an empty
        // one; HTML, plain text, an empty body, arrays, non-string or missing detail and malformed
        // JSON are not rejections.
        var cases = new[]
        {
            (name: "unauthorized-with-detail", status: HttpStatusCode.Unauthorized, body: """{"detail":"Invalid token"}""", rejected: true),
            (name: "forbidden-with-detail", status: HttpStatusCode.Forbidden, body: """{"detail":"NORREVEL 앱에서만 로그인할 수 있어요 (NORREVEL_APP_ONLY)"}""", rejected: true),
            (name: "forbidden-with-html", status: HttpStatusCode.Forbidden, body: "<html>Access denied</html>", rejected: false),
            (name: "forbidden-with-plain-text", status: HttpStatusCode.Forbidden, body: "error code: 1020", rejected: false),
            (name: "unauthorized-with-empty-body", status: HttpStatusCode.Unauthorized, body: "", rejected: false),
            (name: "forbidden-without-detail", status: HttpStatusCode.Forbidden, body: "{}", rejected: false),
            (name: "forbidden-with-numeric-detail", status: HttpStatusCode.Forbidden, body: """{"detail":1020}""", rejected: false),
            (name: "forbidden-with-null-detail", status: HttpStatusCode.Forbidden, body: """{"detail":null}""", rejected: false),
            (name: "forbidden-with-array-body", status: HttpStatusCode.Forbidden, body: """[{"detail":"Forbidden"}]""", rejected: false),
            (name: "forbidden-with-malformed-json", status: HttpStatusCode.Forbidden, body: """{"detail":"Forbidden" """, rejected: false),
            (name: "forbidden-with-empty-detail", status: HttpStatusCode.Forbidden, body: """{"detail":""}""", rejected: true)
        };
        // A failure is any case whose classification differs from its expected value, named by its
        // case name.
        string[] failures = cases
            .Where(check => AuthRules.IsMeRejection(check.status, check.body) != check.rejected)
            .Select(check => check.name)
            .ToArray();
        // Overwrites path with a one-line JSON summary of the pass and fail counts and the failed
        // case names.
        File.WriteAllText(path, JsonSerializer.Serialize(
            new { performed_by = "Codex", success = failures.Length == 0, passed = cases.Length - failures.Length, failed = failures }) + "\n");
        // Returns 0 when every case matches and 1 otherwise, usable as a process exit code.
        return failures.Length == 0 ? 0 : 1;
    }
}
