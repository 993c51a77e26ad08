/*
 * Checks the shared Korean title search without a UI: initial-consonant (choseong) extraction,
 * match scores, query normalization, ranking, duplicate handling, the result cap, and the caching
 * and invalidation of TitleSearchIndex. Core appends each passing check name to the caller's list
 * and throws InvalidDataException on the first failure. The Api handler serves the same Fixture
 * list for library 1, answers the two semantic search routes with 404, and counts list requests in
 * Lists.
 */
namespace Norrevel.Windows.Dev;

using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;

/// <summary>Checks shared choseong matching and that title-index queries keep to the account generation.</summary>
internal static class InitialSearchChecks {
    internal sealed class Api : HttpMessageHandler {
        internal int Lists;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) {
            // The semantic search routes get 404. Any path other than the library 1 show list
            // throws, so an unexpected request fails the run.
            var semanticRoute = request.RequestUri!.AbsolutePath is "/auth/norrevel/initial-search" or "/auth/norrevel/people/search";
            if (semanticRoute) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            if (request.RequestUri!.AbsolutePath != "/libraries/1/shows") throw new InvalidDataException();
            Lists++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Fixture) });
        }
    }

    /// <summary>
    /// Items 1 and 2 share a title prefix. Item 3 has an English card title with a Korean
    /// original_title. Items 4 and 5 differ only by ㅉ versus ㅈ.
    /// </summary>
    internal static readonly string Fixture = "[{\"card_title\":\"메이드 인 코리아\",\"year\":2025,\"view_item_id\":1},\n" +
        " {\"card_title\":\"메이드 인 코리아 특별편\",\"year\":2026,\"view_item_id\":2},\n" +
        " {\"card_title\":\"Made in Korea\",\"original_title\":\"메이드 인 코리아\",\"year\":2024,\"view_item_id\":3},\n" +
        " {\"card_title\":\"타짜\",\"year\":2006,\"view_item_id\":4},\n" +
        " {\"card_title\":\"타자\",\"year\":2020,\"view_item_id\":5}]";

    internal static async Task Core(List<string> checks) {
        void Require(bool ok, string name) { if (!ok) throw new InvalidDataException(name); checks.Add(name); }
        // Spaces are dropped, and the double consonant ㅉ stays distinct from ㅈ.
        Require(KoreanSearch.Choseong("메이드 인 코리아") == "ㅁㅇㄷㅇㅋㄹㅇ" && KoreanSearch.Choseong("타짜") == "ㅌㅉ",
                "existing-choseong-mapping-preserves-double-consonants");
        // Scores are 0 for an exact choseong match, 1 for a prefix, 2 for a substring, and null
        // for no match. 타자 gives ㅌㅈ, so ㅌㅉ does not match it.
        Require(KoreanSearch.Score("메이드 인 코리아", "ㅁㅇㄷ") == 1 && KoreanSearch.Score("메이드 인 코리아", "ㅋㄹㅇ") == 2 &&
                KoreanSearch.Score("타짜", "ㅌㅉ") == 0 && KoreanSearch.Score("타자", "ㅌㅉ") == null,
                "exact-prefix-substring-scores-match-existing-Windows");
        // Spaces and case are ignored on both sides. 인코리 is a substring (2), 메이드인 and doctor are
        // prefixes (1), and ㄱㄴ misses (null).
        Require(KoreanSearch.Score("메이드 인 코리아", "인코리") == 2 && KoreanSearch.Score("메이드 인 코리아", "메이드인") == 1 &&
                KoreanSearch.Score("Doctor X", "doctor") == 1 && KoreanSearch.Score("타짜", "ㄱㄴ") == null,
                "existing-normalized-title-semantics");
        // Surrounding spaces and the exclamation mark do not stop detection, but a blank query or
        // composed syllables are not initial-consonant queries.
        Require(KoreanSearch.IsInitial(" ㅁㅇㄷ! ") && !KoreanSearch.IsInitial(" ") && !KoreanSearch.IsInitial("메이드") &&
                KoreanSearch.Score("메이드 인 코리아", "ㅁㅇㄷ") == 1, "initial-query-detection-and-composed-Hangul");

        var view = new LibraryRow("local:1", "합성", "tv", 1, null, "local", null, false);
        using var json = JsonDocument.Parse(Fixture);
        var rows = TitleSearchIndex.Parse(view, json.RootElement);
        // Items 1, 2 and 3 all score 1, item 3 through its original title, and 4 and 5 miss. The
        // tie is broken by newer year first: 2026, 2025, 2024 gives 2, 1, 3.
        var ranked = KoreanSearch.Match(rows, "ㅁㅇㄷ");
        Require(ranked.Select(x => x.Item).SequenceEqual(new long[] { 2, 1, 3 }),
                "display-and-original-title-ranked-by-score-then-year");
        var first = new SearchTitle(view, "나루토", "", "", 2002, null, 1, 0);
        // Same title and year, but one copy is on another source and one is in another view.
        var alternate = first with { Library = view with { Key = "peer:1", Peer = 2, SourceId = "peer" } };
        var secondView = first with { Library = view with { Key = "local:2", Id = 2 } };
        SearchTitle[] versions = [first, alternate, secondView];
        // Both matchers keep all three copies in input order, because they differ by source or
        // view.
        Require(KoreanSearch.Match(versions, "ㄴㄹㅌ").SequenceEqual(versions) &&
                KoreanSearch.MatchMeili(versions, "나루토").SequenceEqual(versions),
                "same-title-and-year-kept-across-sources-and-Views");
        // Within one library, 나루토! normalizes to the same title with the same year, so only the
        // first entry survives despite its different Item.
        var duplicate = new SearchTitle[] { first, first with { Title = "나루토!", Item = 9 } };
        Require(KoreanSearch.Match(duplicate, "ㄴㄹㅌ").SequenceEqual(new List<SearchTitle> { first }) &&
                KoreanSearch.MatchMeili(duplicate, "나루토").SequenceEqual(new List<SearchTitle> { first }),
                "same-library-keeps-first-title-year-kind-match");
        // 100 matching rows are trimmed to 80.
        Require(KoreanSearch.Match(Enumerable.Range(0, 100).Select(i => rows[0] with { Title = "메이드" + i, Year = i }), "ㅁㅇㄷ").Count == 80,
                "existing-80-result-cap");

        var index = new TitleSearchIndex();
        var calls = 0;
        // Both loaders yield and check the token before returning. The second Get for the same
        // view must reuse the cached rows without calling its loader.
        await index.Get(view, async ct => { calls++; await Task.Yield(); ct.ThrowIfCancellationRequested(); return json.RootElement; }, CancellationToken.None);
        await index.Get(view, async ct => { calls++; await Task.Yield(); ct.ThrowIfCancellationRequested(); return json.RootElement; }, CancellationToken.None);
        Require(calls == 1 && index.Count == 1, "title-index-reused-between-queries-without-repeat-list-request");
        var pending = new TaskCompletionSource<System.Text.Json.JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        var other = view with { Key = "local:2", Id = 2 };
        // The loader for view 2 stays pending until after Clear, so its late result must be
        // rejected rather than cached.
        var load = index.Get(other, _ => pending.Task, CancellationToken.None);
        index.Clear(); pending.SetResult(json.RootElement);
        // A load that succeeds reaches the InvalidDataException, which this catch does not handle,
        // so the check fails.
        try { await load; throw new InvalidDataException(); } catch (OperationCanceledException) { }
        Require(index.Count == 0, "account-clear-rejects-old-index-completion");
        index.Remember(view, json.RootElement);
        // Reconciling against the same view with a changed BaseUrl must drop its cached index.
        index.Reconcile([view with { BaseUrl = "https://changed.invalid/" }]);
        Require(index.Count == 0, "source-or-allowed-View-change-invalidates-title-cache");
    }
}
