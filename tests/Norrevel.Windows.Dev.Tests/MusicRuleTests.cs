/*
 * Tests music rules against a stub HttpMessageHandler that records each request as method plus
 * path and query and answers from a lambda. The cases cover lyrics loading with its lrc-first
 * choice, LRC parsing and current-line lookup, the saved-items store's immediate toggle and its
 * rollback, search ranking across libraries, and the playback journal's final report.
 */
using System.Net;
using System.Text;
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class MusicRuleTests
{
    /// <summary>
    /// Every request is logged to Sent before the answer function builds its response, so tests can
    /// assert both what was asked and in what order.
    /// </summary>
    sealed class Node(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        internal readonly List<string> Sent = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Sent.Add($"{request.Method} {request.RequestUri!.PathAndQuery}");
            return Task.FromResult(answer(request));
        }
    }

    static HttpResponseMessage Json(string body) =>
        new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    static HttpClient Client(Node node) => new(node) { BaseAddress = new Uri("https://node.invalid/") };

    [Fact]
    public async Task LyricsReadTheFirstAvailableLrcAndFallBackToTextOnlyWhenItIsMissing()
    {
        // The handler reads this status on every call, so changing it between loads changes only
        // the lrc body route.
        var lrc = HttpStatusCode.NotFound;
        using var client = Client(new Node(request => request.RequestUri!.AbsolutePath switch
        {
            "/libraries/5/tracks/77/lyrics" => Json("""{"track_id":77,"lyrics":[{"id":1,"format":"lrc","source":"s","available":false},{"id":2,"format":"lrc","source":"s","available":true},{"id":3,"format":"txt","source":"s","available":true}]}"""),
            "/libraries/5/tracks/77/lyrics/2" when lrc == HttpStatusCode.OK => Json("""{"track_id":77,"format":"lrc","source":"s","data":"[offset:500]\n[00:01.00]가"}"""),
            "/libraries/5/tracks/77/lyrics/2" => new HttpResponseMessage(lrc),
            "/libraries/5/tracks/77/lyrics/3" => Json("""{"track_id":77,"format":"txt","source":"s","data":"가사"}"""),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        }));
        var part = new MusicPart(5, 77, 900);
        // Entry 1 is unavailable and entry 2 answers 404, so the loader falls back to the txt
        // entry 3.
        Assert.Equal(new MusicLyricsResult(MusicLyricsLoad.Ready, Text: "가사"), await MusicLyricsRequest.Load(client, part, default));
        lrc = HttpStatusCode.OK;
        var synced = await MusicLyricsRequest.Load(client, part, default);
        Assert.True(synced.Synced);
        // The offset tag of 500 moves the 00:01.00 line from 1000 ms to 1000 − 500 = 500 ms.
        Assert.Equal([new MusicLrcLine(500, "가")], synced.Lines);
        // A failed lrc read is the answer: the text is not tried.
        lrc = HttpStatusCode.InternalServerError;
        // A 500 on the lrc body makes the whole load Failed, rather than falling back to the text.
        Assert.Equal(MusicLyricsLoad.Failed, (await MusicLyricsRequest.Load(client, part, default)).Load);
    }

    [Fact]
    public void LrcKeepsBracketsInTextIgnoresABadOffsetAndFindsTheCurrentLine()
    {
        var lines = MusicLrc.Parse("[ar:가수]\n[offset:99999999999]\n[00:05.123]첫 [00:09.00] 줄\n[00:05.123]둘\n[01:00.00]끝");
        // The huge offset is ignored, so times stay as written: 00:05.123 is 5123 ms and 01:00.00
        // is 60000 ms. The ar tag gives no line, a timestamp inside the text stays text, and the
        // two lines at 5123 keep their order.
        Assert.Equal([new MusicLrcLine(5123, "첫 [00:09.00] 줄"), new MusicLrcLine(5123, "둘"), new MusicLrcLine(60_000, "끝")], lines);
        Assert.Equal(-1, MusicLrc.CurrentIndex([], 0));
        // An empty list gives -1. At 59,999 ms the last line at or before it is index 1, the later
        // of the two at 5123.
        Assert.Equal(1, MusicLrc.CurrentIndex(lines, 59_999));
        // Past the end, the last line stays current.
        Assert.Equal(2, MusicLrc.CurrentIndex(lines, 3_600_000));
    }

    [Fact]
    public async Task SavedToggleShowsAtOnceAndGoesBackToItsPlaceWhenRefused()
    {
        var status = HttpStatusCode.OK;
        // Declared before the handler so that the handler can read the store's shortcuts while a
        // write is in flight.
        MusicSavedStore store = null;
        string Titles() => string.Concat(store.Shortcuts().Select(x => x.Title));
        var during = new List<string>();
        var node = new Node(request =>
        {
            if (request.Method == HttpMethod.Get)
                return Json("""{"items":[{"kind":"album","library_view_id":5,"item_id":1,"title":"A"},{"kind":"artist","library_view_id":5,"item_id":2,"title":"B"},{"kind":"album","library_view_id":5,"item_id":3,"title":"C"}]}""");
            // Records the titles shown when each non-GET request arrives, which shows the change
            // is visible before the server answers.
            during.Add(Titles());
            return new HttpResponseMessage(status);
        });
        using var client = Client(node);
        store = new MusicSavedStore(() => client);
        var d = new MusicSavedItem(new MusicSavedKey(MusicSavedKind.Album, 5, null, 4), "D", null, null, true);
        Assert.Null(await store.Toggle(d));
        // Toggling before any Refresh returns null and sends no request.
        Assert.Empty(node.Sent);
        await store.Refresh();
        Assert.Equal("ABC", Titles());

        status = HttpStatusCode.InternalServerError;
        // Deleting artist B fails with 500. While the call was pending the store showed AC; after
        // the failure B is back in its place, giving ABC.
        Assert.Equal("처리하지 못했습니다. 잠시 뒤 다시 해 주세요.", await store.Toggle(store.Items(MusicSavedKind.Artist)[0]));
        Assert.Equal("ABC", Titles());
        status = HttpStatusCode.Conflict;
        // 409 Conflict maps to the FullText message. D was shown while the request was pending and
        // is gone again afterwards.
        Assert.Equal(MusicSavedApi.FullText, await store.Toggle(d));
        Assert.Equal("ABC", Titles());
        status = HttpStatusCode.OK;
        Assert.Null(await store.Toggle(d));
        Assert.Equal("DABC", Titles());
        // One entry per write: AC during B's delete, then DABC during each of the two adds of D.
        Assert.Equal(["AC", "DABC", "DABC"], during);
        // Sent[0] is the Refresh GET, so Sent[1] is the artist delete, naming kind, view and item
        // id in its query.
        Assert.Equal("DELETE /auth/norrevel/music/favorites?kind=artist&library_view_id=5&item_id=2", node.Sent[1]);

        // A first item goes back before its old next neighbour; with its old previous neighbour
        // gone, an item goes to the end.
        var (a, b, c) = (store.Items(MusicSavedKind.Album)[1], store.Items(MusicSavedKind.Artist)[0], store.Items(MusicSavedKind.Album)[2]);
        // a was first, with b as its next neighbour, so it goes back before b.
        Assert.Equal([a, b, c], MusicSavedApi.Reverted([b, c], [a, b, c], a.Key));
        // b's old previous neighbour a is missing from [c], so b is appended at the end.
        Assert.Equal([c, b], MusicSavedApi.Reverted([c], [a, b, c], b.Key));
    }

    static MusicSearchHit Hit(LibraryRow view, MusicSearchKind kind, long id, string title, string original = null) =>
        new(view, kind, id, title, original, null, null);

    [Fact]
    public void SearchBestTakesTheClosestTitleOrOriginalAndUnlistedLibrariesSortLast()
    {
        var view = new LibraryRow("node/fed-1", "음악", "music", 5, null, "node");
        var other = view with { Key = "node/fed-2", Id = 6 };
        var track = Hit(view, MusicSearchKind.Track, 1, "사랑 노래");
        var artist = Hit(view, MusicSearchKind.Artist, 21, "사랑 노래");
        var album = Hit(view, MusicSearchKind.Album, 31, "Love", "사랑");
        // The album's original title equals the query exactly, so it beats the track and the
        // artist, whose titles only contain it.
        Assert.Equal(31, MusicSearch.Build("사랑", [view], [track, artist, album]).Best.Id);
        // Equal scores keep the earlier kind: tracks come before artists.
        Assert.Equal(1, MusicSearch.Build("사랑", [view], [artist, track]).Best.Id);
        var merged = MusicSearch.Build("사랑", [view], [Hit(other, MusicSearchKind.Track, 7, "a"), Hit(view, MusicSearchKind.Track, 8, "b")]);
        // Hits from view, which is listed, come before hits from other, which is not, whatever
        // their input order.
        Assert.Equal([8L, 7L], merged.Groups[MusicSearchKind.Track].Select(x => x.Id));
    }

    [Fact]
    public void TheEndOfAPassIsReportedEvenRightAfterTheRecentReport()
    {
        long clock = 0;
        var sent = new List<long>();
        // A settable clock and a sink that records each reported position stand in for time and
        // the server.
        var journal = new MusicJournal(() => clock, (state, _) => sent.Add(state.PositionMs));
        var state = new MusicPlaybackState(new MusicPart(5, 77, 900), null, "", 200_000, 0, false, "off");
        journal.Reset();
        clock = 1_000;
        journal.Report(state with { PositionMs = 180_000 });
        clock = 21_000;
        journal.Finished(200_000);
        // Finished comes at 21 s, only 20 s after the 180,000 ms report made at 1 s, yet it is
        // still sent, so the last value is 200,000.
        Assert.Equal([180_000L, 200_000L], sent);
    }
}
