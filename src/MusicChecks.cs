/*
 * Runs a sequence of self-checks over the music code. Each check feeds canned JSON or a recording
 * HTTP handler into the parser, playback, search and playlist helpers and stores a named pass
 * flag. Run drives the top-level checks, then passes the shared Check callback and the single
 * library row list to Record, Search and Playlists in that order. Record also receives the ticket
 * HttpClient and FakeNode, and Playlists finishes through MoveRetry. Many checks move a captured
 * clock by hand so that each timing boundary is hit to the millisecond. At the end Run sets a
 * failing exit code if any flag is false and writes a JSON summary to the given path.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;

namespace Norrevel.Windows.Dev;

/// <summary>Network-free music checks.</summary>
internal static class MusicChecks
{
    /// <summary>A canned response without a network.</summary>
    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>Run all checks and record the result as matching JSON.</summary>
    internal static async Task Run(string output)
    {
        // Keyed by check name, so a repeated name overwrites the earlier flag rather than adding
        // an entry; the final counts are per distinct name.
        var results = new Dictionary<string, bool>();
        // Check only records a flag and never throws, so every later check still runs after a
        // failure.
        void Check(string name, bool ok) => results[name] = ok;

        // The album page: rows without an id or title drop, unsafe covers drop.
        using (var doc = JsonDocument.Parse(
            """
            {"items":[
             {"id":7,"title":"B앨범","year":2021,"artist_id":3,"artist_title":"가수","thumb_url":"/media-assets/a.jpg?w=300"},
             {"id":5,"title":"A앨범","thumb_url":"https://image.genie.co.kr/x.jpg"},
             {"id":6,"title":"나쁜 표지","thumb_url":"http://other.invalid/x.jpg"},
             {"id":8,"title":"자격 표지","thumb_url":"https://user:pw@x.invalid/x.jpg"},
             {"id":9,"title":"모르는 값","thumb_url":"/media-assets/a.jpg?token=1"},
             {"id":0,"title":"버림"},{"title":"id 없음"},{"id":4}
            ],"next_offset":60}
            """))
        {
            // Of the eight fixture rows, five are expected to survive: ids 7, 5, 6, 8 and 9. The
            // row with id 0, the row without an id and the row without a title are dropped, and
            // next_offset 60 comes back as a long.
            var page = MusicParser.Page(doc.RootElement);
            Check("album_rows", page.Albums.Count == 5 && page.NextOffset == 60L);
            // Row 0 is id 7, so input order is kept rather than sorted; Caption is expected to
            // join the artist title and the year with " · ".
            Check("album_fields", page.Albums[0] is { Id: 7L, Year: 2021, ArtistId: 3L,
                ArtistTitle: "가수", Caption: "가수 · 2021" });
            // A relative /media-assets path with a query and an absolute HTTPS URL are both kept
            // verbatim.
            Check("cover_relative_and_https", page.Albums[0].Thumb == "/media-assets/a.jpg?w=300"
                && page.Albums[1].Thumb == "https://image.genie.co.kr/x.jpg");
            // Rows 2 to 4 have a plain-HTTP cover, an HTTPS cover with user info, and a relative
            // path whose query key is not w. All three covers are expected to become null while
            // the rows themselves stay.
            Check("cover_rejected", page.Albums[2].Thumb == null && page.Albums[3].Thumb == null
                && page.Albums[4].Thumb == null);
        }

        // The last page comes with null next_offset; nothing after it.
        using (var doc = JsonDocument.Parse("""{"items":[],"next_offset":null}"""))
        {
            var page = MusicParser.Page(doc.RootElement);
            // A null next_offset must give a null NextOffset and an empty, non-null album list.
            Check("album_last_page", page != null && page.Albums is { Count: 0 }
                && page.NextOffset == null);
        }

        // Tracks: order is (disc, number, id), absence stays absence, code verbatim.
        using (var doc = JsonDocument.Parse(
            """
            [{"id":30,"title":"셋","disc_number":2,"track_number":1,"part_id":300,"duration_sec":61.5},
             {"id":10,"title":"하나","disc_number":1,"track_number":1,"part_id":100,"duration_sec":200,"track_code":"YTG1","artist_title":"피처링"},
             {"id":20,"title":"둘","disc_number":1,"track_number":2,"part_id":0},
             {"id":40,"title":"번호 없음","disc_number":1}]
            """))
        {
            var tracks = MusicParser.Tracks(doc.RootElement);
            // Worked order: id 10 is disc 1 track 1 and id 20 is disc 1 track 2. Id 40 is on disc
            // 1 with no track number and sorts after the numbered rows of its disc. Id 30 on disc
            // 2 comes last, giving 10,20,40,30.
            Check("track_order", string.Join(",", tracks.Select(x => x.Id)) == "10,20,40,30");
            // 200 seconds formats as 3:20. A part_id of 0 is expected to read as null, and the
            // 61.5-second duration of id 30 survives unrounded.
            Check("track_fields", tracks[0] is { PartId: 100L, DurationSec: 200, Code: "YTG1",
                Artist: "피처링", DurationText: "3:20" } && tracks[1].PartId == null
                && tracks[3].DurationSec == 61.5);
        }

        // Quality labels: FLAC by kHz and MP3/AAC by bitrate; unknown stays unknown.
        Check("quality", MusicParser.Quality("flac", 96000, 0) == "FLAC 96kHz"
            && MusicParser.Quality("flac", 44100, 0) == "FLAC 44.1kHz"
            && MusicParser.Quality("mp3float", 44100, 320000) == "MP3 320kbps"
            && MusicParser.Quality("aac", 44100, 256000) == "M4A 256kbps"
            && MusicParser.Quality("aac", 48000, 0) == "AAC 48kHz"
            && MusicParser.Quality("vp9", 44100, 0) == null);

        // The player slot: a 20-second reservation, 5-second progress pacing and a 40-second idle limit.
        long now = 0;
        // The lease reads time only through this lambda, so setting the captured now lets each
        // step land exactly on a boundary.
        var lease = new MusicSlotLease(() => now);
        // The three numbers are view id, track id and part id; the ticket path checked later,
        // /stream-ticket/100?library_view_id=1, uses part 100 and view 1.
        var part = new MusicPart(1, 10, 100);
        var other = new MusicPart(1, 20, 200);
        // A fresh lease holds no reservation, so the first play of any part needs a ticket.
        Check("lease_needs_ticket_first", lease.NeedsTicket(part));
        lease.TicketChecked(part);
        // TicketChecked ran at 0, so part is reserved through 19_999 but not at 20_000; the other
        // part is never covered by that reservation.
        now = 19_999;
        var reserved = !lease.NeedsTicket(part) && lease.NeedsTicket(other);
        now = 20_000;
        Check("reservation_20s", reserved && lease.NeedsTicket(part));
        // Reporting at 20_000 starts both the 5-second progress pacing and the 40-second idle
        // window from this moment.
        lease.Reported(part);
        // Progress is due 5_000 ms after the report: not at 24_999, but yes at 25_000.
        now = 24_999;
        var waiting = !lease.ProgressDue();
        now = 25_000;
        var due = lease.ProgressDue();
        // The idle limit counts from the report at 20_000, so the part is still held at 59_999 and
        // needs a new ticket at 60_000.
        now = 59_999;
        var kept = !lease.NeedsTicket(part);
        now = 60_000;
        Check("progress_5s", waiting & due);
        Check("lease_40s", kept && lease.NeedsTicket(part));
        // Release drops the hold at once, whatever time is left.
        lease.Release();
        Check("release_needs_ticket", lease.NeedsTicket(part));

        // Tickets: the request carries the view id; a later ticket moves the claim.
        var status = HttpStatusCode.OK;
        // The answer reads the captured status on every call, so the Fail helper can change the
        // reply code between issues. Any path other than /stream-ticket/ gets a 404, and the
        // playback-state write in Record relies on that.
        var node = new FakeNode(request => request.RequestUri!.AbsolutePath
            .StartsWith("/stream-ticket/") ? Json(status,
                status == HttpStatusCode.OK ? """{"ticket":"t-1"}""" : "{}")
            : Json(HttpStatusCode.NotFound, "{}"));
        // Record and the session restore reuse this client and read node.Paths after their own
        // calls.
        using var client = new HttpClient(node) { BaseAddress = new Uri("https://node.invalid/") };
        // The stream_source check expects this header to be copied into the source headers, and
        // the resume check expects the Bearer text never to reach the saved file.
        client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer fixture");

        // Uses the same clock as the lease, so both follow the manual time steps.
        var tickets = new MusicTickets(() => now);
        var issued = await tickets.Issue(client, part, CancellationToken.None);
        // The request is a POST with the part id in the path and the view id in the query.
        // ToString is expected to return only the type name, without the ticket value.
        Check("ticket_request", node.Paths.Last() == "POST /stream-ticket/100?library_view_id=1"
            && issued.Value == "t-1" && issued.ToString() == "MusicTicket");
        await tickets.Issue(client, other, CancellationToken.None);
        // Issuing for other moves the claim: part is now reported as replaced on this client, and
        // other is not.
        Check("next_ticket_moves_claim", tickets.ClaimReplaced(client, part)
            && !tickets.ClaimReplaced(client, other));

        // The stream URI uses the part id of the part passed in (200) with the ticket value as the
        // query, even though the ticket was issued for part.
        var source = MusicTickets.Source(client, other, issued);
        Check("stream_source", source.Uri.PathAndQuery == "/stream/200?ticket=t-1"
            && source.Headers.ContainsKey("Authorization"));

        // Sets the shared status first so the next Issue gets that code, then maps whatever is
        // thrown through Of and Message; "ok" means Issue did not throw.
        async Task<string> Fail(HttpStatusCode code)
        {
            status = code;
            try { await tickets.Issue(client, part, CancellationToken.None); return "ok"; }
            catch (Exception error) { return MusicFailures.Message(MusicFailures.Of(error)); }
        }
        // 403 is expected to give the stream-limit text, 502 the connection text and 500 the
        // general failure text.
        Check("forbidden_is_stream_limit", await Fail(HttpStatusCode.Forbidden)
            == "다른 재생을 끝낸 뒤 다시 눌러 주세요.");
        Check("bad_gateway_is_connection", await Fail(HttpStatusCode.BadGateway)
            == "연결을 확인해 주세요.");
        Check("server_error_is_failed", await Fail(HttpStatusCode.InternalServerError)
            == "음악을 재생하지 못했습니다.");
        // A transport error with no status code gives the same connection text as 502.
        Check("transport_is_connection", MusicFailures.Message(
            MusicFailures.Of(new HttpRequestException("down"))) == "연결을 확인해 주세요.");
        // A 404 is expected to skip the track; no status with the flag set is classed as a
        // connection failure.
        Check("missing_track_skips", MusicFailures.Classify(404, false) == MusicFailure.Skip
            && MusicFailures.Classify(null, true) == MusicFailure.Connection);

        // The next item is prepared 30 seconds before the end.
        Check("prepare_next_30s", !MusicFrames.PrepareNext(109.9, 140, true, false)
            && MusicFrames.PrepareNext(110, 140, true, false)
            && !MusicFrames.PrepareNext(130, 140, false, false)
            && !MusicFrames.PrepareNext(130, 140, true, true)
            && !MusicFrames.PrepareNext(0, 0, true, false)
            && MusicFrames.PrepareNext(0, 20, true, false));

        // Frames are the web body shape, without a session id.
        var start = MusicFrames.Frame("start", part,
            new MusicSlotSample(part, 1500, 200_000), "PC").ToJsonString();
        // Built without a sample, so the expected stop JSON has no position or duration fields.
        var stop = MusicFrames.Frame("stop", part, null, "PC").ToJsonString();
        // The start frame must carry the sample position of 1500 ms plus the fixed music kind and
        // direct_stream decision, and must not contain client_session_id.
        Check("frame_start", start.Contains("\"media_kind\":\"music\"")
            && start.Contains("\"decision\":\"direct_stream\"")
            && start.Contains("\"position_ms\":1500") && !start.Contains("client_session_id"));
        // This is an exact text comparison, so the field order type, part_id, library_view_id,
        // media_kind is part of what is checked.
        Check("frame_stop", stop == """{"type":"stop","part_id":100,"library_view_id":1,"media_kind":"music"}""");

        // Only a 426 whose body sets norrevel_update_required gives a result, with min_version as
        // Item1. A 426 without the flag and a 403 with it both give null. Message is checked only
        // up to its prefix because the current version follows.
        Check("update_gate_426", UpdateGate.Parse(426,
            """{"detail":"x","norrevel_update_required":true,"min_version":"2.1.0"}""")?.Item1
            == "2.1.0" && UpdateGate.Parse(426, """{"detail":"x"}""") == null
            && UpdateGate.Parse(403, """{"norrevel_update_required":true}""") == null
            && UpdateGate.Message("2.1.0").StartsWith("업데이트가 필요합니다 (최소 2.1.0, 지금 "));

        // Remote frame status belongs only to `force_stop`; unknown frames stay ignored.
        Check("force_stop_reason", MusicFrames.StopReason("""{"type":"force_stop","message":"관리자가 중지"}""", "재생이 중지되었습니다.") == "관리자가 중지"
            && MusicFrames.StopReason("""{"type":"force_stop"}""", "재생이 중지되었습니다.") == "재생이 중지되었습니다."
            && MusicFrames.StopReason("""{"type":"other"}""", "재생이 중지되었습니다.") == null
            && MusicFrames.StopReason("not json", "재생이 중지되었습니다.") == null);

        // Backoff(5) doubles to 10 while Backoff(40) is held at 60; close code 4403 counts as
        // denied and 1006 does not.
        Check("ws_backoff", MusicFrames.Backoff(5) == 10 && MusicFrames.Backoff(40) == 60
            && MusicFrames.Denied(4403) && !MusicFrames.Denied(1006));

        // TOP 200 and recently played: batch tracks -> entries, order kept.
        var views = new List<LibraryRow> { new("node-a/fed-1", "음악|국내", "music", 5,
            3, "node-a", "https://node.invalid/", false) };
        // The only library row carries view id 5, a key ending in fed-1 and the value 3, matching
        // source server_id 3. Only rows naming server 3 can therefore map to a part.
        using (var doc = JsonDocument.Parse(
            """
            {"tracks":[
             {"position":1,"title":"하나","artist_title":"가수","album_title":"앨범","album_thumb_url":"https://image.genie.co.kr/a.jpg","available":true,"part_id":900,
              "source":{"server_id":3,"federated_id":"fed-1","track_id":77}},
             {"position":2,"title":"없는 곡","available":false,"source":{"server_id":3,"federated_id":"fed-1"}},
             {"position":3,"title":"다른 서버","available":true,"part_id":5,"source":{"server_id":9,"federated_id":"fed-1","track_id":1}}
            ]}
            """))
        {
            var all = MusicTop.Parse(doc.RootElement, views, playableOnly: false);
            // playableOnly keeps only playable rows: row 2 is unavailable and row 3 names server 9,
            // which no row matches.
            var recent = MusicTop.Parse(doc.RootElement, views, playableOnly: true);
            // Row 1 maps to MusicPart(5, 77, 900): the view id comes from the matched row, 77 from
            // source.track_id and 900 from part_id. Its rank text is the position as a string.
            Check("top200_rows", all.Count == 3
                && all[0].Part == new MusicPart(5, 77, 900) && all[0].RankText == "1"
                && !all[1].Playable && !all[2].Playable);
            // A playable row queues with its album and cover.
            Check("top200_queue_item", all[0].QueueItem() is { Track.Title: "하나",
                Album.Title: "앨범", Album.Thumb: "https://image.genie.co.kr/a.jpg" }
                && all[1].QueueItem() == null);
            Check("recently_played_playable_only", recent.Count == 1);
        }
        // Expected to ask for twenty albums of view 5, sorted by date added, with chart albums
        // excluded, starting at offset 0.
        Check("recent_album_path", MusicRepository.AlbumPath(5, 0, true) ==
            "auth/norrevel/music/albums?view=5&sort=added&limit=20&chart=exclude&offset=0");

        // The detail tint follows the cover but is toned down; a grey cover gets the surface colour.
        var tinted = MusicCoverColor.FromPixels(Enumerable.Range(0, 16)
            .SelectMany(_ => new byte[] { 40, 40, 220, 255 }).ToArray());
        // 64 bytes of 128 make sixteen grey four-byte pixels.
        var muted = MusicCoverColor.FromPixels(Enumerable.Repeat(
            (byte)128, 64).ToArray());
        // Each tinted pixel is 40, 40, 220, 255, and the check reads the 220 channel as red. Red
        // must stay dominant but end below 220, and the grey cover must map exactly to Surface.
        Check("cover_tint", tinted.R > tinted.G && tinted.R > tinted.B && tinted.R < 220
            && muted == MusicCoverColor.Surface);

        // Runs first among the helpers because it reuses the ticket client and reads
        // node.Paths.Last() after its own write.
        await Record(Check, views, client, node);
        await Search(Check, views);
        // Search and Playlists build their own handlers; only the views list is shared with them.
        await Playlists(Check, views);

        // All over an empty dictionary is true, so a run with no recorded checks would count as
        // passed.
        var passed = results.Values.All(x => x);
        if (!passed)
        {
            // Only the exit code changes; the summary below is still written, so callers can read
            // which names failed.
            Environment.ExitCode = 1;
        }
        var failed = results.Where(x => !x.Value).Select(x => x.Key).ToArray();
        // The file holds the success flag, the passed and total counts and the failed names,
        // followed by a newline, and replaces any earlier file at output.
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(
            new { performed_by = "Claude", success = passed, passed = results.Count(x => x.Value),
                  total = results.Count, failed }) + "\n");
    }

    /// <summary>Search: request order, part fill, ranking, best hit and album order.</summary>
    private static async Task Search(Action<string, bool> Check, List<LibraryRow> views)
    {
        var view = views[0];
        // Differs from view only in Key, Name and Id 6; it is used to test ranking across two
        // libraries and to test library names.
        var other = views[0] with { Key = "node-a/fed-2", Name = "음악", Id = 6 };

        // The node answers each search kind and the album's tracks with a fixed body.
        var node = new FakeNode(request =>
        {
            // The album-tracks URL is matched first; search kinds are told apart by metadata_type
            // 10 or 8, and anything else gets the kind-9 reply.
            var path = request.RequestUri!.PathAndQuery;
            // The track reply has hit 11 with album_id 41 and no part_id, hit 12 with part 120,
            // and a kind-9 row. The album-tracks reply supplies part 901 for hit 11.
            string body = path.Contains("/albums/41/tracks")
                ? "[{\"id\":90,\"title\":\"사랑 노래\",\"part_id\":901,\"track_code\":\"ytg9\"}]"
                : path.Contains("metadata_type=10") ? "[{\"id\":11,\"metadata_type\":10,\"title\":\"사랑 노래\",\"album_id\":41,\"album\":\"앨범\",\"metadata_code\":\"YTG9\",\"music_sort_rank\":3},{\"id\":12,\"metadata_type\":10,\"title\":\"둘\",\"part_id\":120,\"duration_sec\":61.5},{\"id\":13,\"metadata_type\":9,\"title\":\"다른 종류\"}]"
                : path.Contains("metadata_type=8") ? "[{\"id\":21,\"metadata_type\":8,\"title\":\"사랑\",\"music_sort_rank\":0}]"
                : "[{\"id\":31,\"metadata_type\":9,\"title\":\"앨범\",\"artist\":\"가수\",\"year\":2020}]";
            return Json(HttpStatusCode.OK, body);
        });
        using var client = new HttpClient(node) { BaseAddress = new Uri("https://node.invalid/") };
        var live = new List<MusicSearchHit>();
        // The query is passed with surrounding spaces. The next check takes the two characters
        // after metadata_type= and trims '&', so "8&" becomes 8, and expects the order 10, 8, 9.
        // The first path must show the trimmed, percent-encoded query with limit 30, music_expand
        // and popular sort.
        await foreach (var reply in MusicSearch.Run(" 사랑 ",
            [view], new MusicRepository(
                (_, _) => Task.FromResult(client), () => client), CancellationToken.None)) live.AddRange(reply.Hits);

        // Paths: music scope, tracks first, then artists and albums.
        Check("search_track_first_expand", string.Join(",", node.Paths
            .Where(x => x.Contains("/search?")).Select(x => x.Substring(x.IndexOf("metadata_type=") + 14, 2).TrimEnd('&'))) == "10,8,9"
            && node.Paths[0] == "GET /libraries/5/search?q=%EC%82%AC%EB%9E%91&metadata_type=10&limit=30&music_expand=true&music_sort=popular"
            && MusicSearch.Path(5, "a b&c", MusicSearchKind.Album)
            .Contains("q=a%20b%26c&metadata_type=9&"));

        var built = MusicSearch.Build("사랑", [view], live);
        // Hit 11 is expected to come back as id 90 with part 901 from the album fetch while
        // keeping its rank 3. Hit 12 keeps its own part and 61.5 seconds, and live holds four hits
        // in total.
        Check("search_part_fill", built.Groups[MusicSearchKind.Track] is { Count: 2 } tracks
            && tracks[0] is { Id: 90, Track.PartId: 901, Rank: 3 }
            && tracks[1] is { Id: 12, Track.PartId: 120, Track.DurationSec: 61.5 }
            && live.Count == 4);
        // The artist hit 21 with rank 0 becomes Best. Section with true then leaves it out of the
        // artist list, while false keeps it. Query zzz over artist-only hits still picks 21, and
        // no hits give no Best.
        Check("search_best", built.Best is { Kind: MusicSearchKind.Artist, Id: 21 } && built.Section(MusicSearchKind.Artist, true).Count == 0
            && built.Section(MusicSearchKind.Artist, false).Count == 1
            && string.Join(",", built.Tracks(true).Select(x => x.Id)) == "90,12"
            && built.Tracks(true)[0].QueueItem() is { Part: { ViewId: 5, TrackId: 90, PartId: 901 },
            Album.Title: "앨범" }
            && MusicSearch.Build("zzz", [view], live.Where(x =>
                x.Kind == MusicSearchKind.Artist)).Best?.Id == 21
            && MusicSearch.Build("zzz", [view], Array.Empty<MusicSearchHit>()).Best == null);

        // Hits 4 and 5 are duplicates of the same view and id pair with ranks 5 and 0, and ranks 1
        // and null appear in both libraries.
        var unified = MusicSearch.Build("x", [view, other], [
            Hit(other, 1, null),
            Hit(view, 2, null),
            Hit(other, 3, 1),
            Hit(view, 4, 5),
            Hit(view, 5, 1),
            Hit(view, 4, 0)]);
        // Worked merge: ranked hits come first, 5 and 3 (both rank 1) then 4 (rank 5), followed by
        // the unranked 2 and 1. The two view/4 hits collapse into one that keeps rank 5, and query
        // x gives no Best.
        Check("search_rank_merge", string.Join(",", unified.Groups[MusicSearchKind.Track]
            .Select(x => x.Id)) == "5,3,4,2,1"
            && unified.Groups[MusicSearchKind.Track][2].Rank == 5 && unified.Best == null);
        // Expected true for a string of bare initial consonant jamo and false for composed
        // syllables.
        Check("search_initials", KoreanSearch.IsInitial("ㅇㄷ") && !KoreanSearch.IsInitial("아델"));

        using var json = JsonDocument.Parse("[{\"id\":1,\"title\":\"옛\",\"year\":2001},{\"id\":2,\"title\":\"새\",\"released_at\":\"2023-05-01\"},{\"id\":3,\"title\":\"중간\",\"year\":2015,\"released_at\":\" \"}]");
        // Newest first: id 2 by its released_at date, id 3 by year 2015 because its released_at is
        // blank, then id 1 from 2001. LibraryName takes the text after the pipe if there is one,
        // otherwise the whole name.
        Check("artist_albums_newest", string.Join(",", MusicParser.Albums(json.RootElement)
            .Select(x => x.Id)) == "2,3,1"
            && MusicSearch.LibraryName(view) == "국내" && MusicSearch.LibraryName(other) == "음악");
    }

    /// <summary>Personal playlists: requests, move retry and menus.</summary>
    private static async Task Playlists(Action<string, bool> Check, List<LibraryRow> views)
    {
        var view = views[0];
        // Each request is logged as method, path and compact body, so the sequence check compares
        // exact text.
        var sent = new List<string>();
        async Task<string> Body(HttpRequestMessage request)
        {
            var path = request.RequestUri!.PathAndQuery;
            // Reparsing and reserialising with relaxed escaping drops whitespace and keeps Hangul
            // and emoji as literal characters, so the expected strings can be written plainly.
            var payload = request.Content == null ? ""
                : " " + JsonNode.Parse(await request.Content.ReadAsStringAsync())!
                    .ToJsonString(new JsonSerializerOptions { Encoder =
                        System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            sent.Add($"{request.Method} {path}{payload}");
            // Listing returns two writable user playlists, a preset and a read-only import.
            // Reading list 9 returns one available and one unavailable item, and creating returns
            // playlist 12. Every other call gets an empty object.
            return request.Method.Method switch
            {
                "GET" when path == "/music-playlists" => "[{\"id\":9,\"name\":\"❤️ 내 애창곡\","
                    + "\"playlist_type\":\"user_playlist\",\"accepts_manual_additions\":true,"
                    + "\"track_count\":2},{\"id\":7,\"name\":\"드라이브\","
                    + "\"playlist_type\":\"user_playlist\",\"accepts_manual_additions\":true,"
                    + "\"track_count\":5},{\"id\":3,\"name\":\"TOP\","
                    + "\"playlist_type\":\"preset\",\"accepts_manual_additions\":false},"
                    + "{\"id\":4,\"name\":\"가져옴\",\"playlist_type\":\"user_playlist\","
                    + "\"accepts_manual_additions\":true,\"read_only\":true}]",
                "GET" when path == "/music-playlists/9" => "{\"tracks\":[{\"item_id\":31,"
                    + "\"title\":\"하나\",\"available\":true,\"part_id\":900,\"source\":{"
                    + "\"server_id\":3,\"federated_id\":\"fed-1\",\"track_id\":77}},"
                    + "{\"item_id\":32,\"title\":\"없음\",\"available\":false}]}",
                "POST" when path == "/music-playlists" => "{\"id\":12,\"name\":\"새 플리\"}",
                _ => "{}",
            };
        }
        // FakeNode takes a synchronous function, so Body is waited on directly here.
        using var main = new HttpClient(new FakeNode(request => Json(HttpStatusCode.OK,
            Body(request).GetAwaiter().GetResult()))) { BaseAddress = new Uri(
            "https://main.invalid/") };
        // The name is sent with surrounding spaces, and the expected POST body has it trimmed, as
        // with the rename below.
        var created = await MusicPlaylistApi.Create(main, "  새 플리 ");
        await MusicPlaylistApi.RenameTo(main, 7, " 이름 ");
        // The expected add body carries track 77 twice, along with view 5 and source server 3
        // taken from the row.
        await MusicPlaylistApi.AddTrack(main, 7, view, 77);
        await MusicPlaylistApi.RemoveItem(main, 7, 31);
        await MusicPlaylistApi.Reorder(main, 7, [2, 1, 3]);
        await MusicPlaylistApi.DeleteList(main, 7);
        // SequenceEqual also fixes the call order: create, rename, add, remove, reorder, delete.
        Check("playlist_requests", created is { Id: 12, Name: "새 플리" }
            && sent.SequenceEqual([
                "POST /music-playlists {\"name\":\"새 플리\"}",
                "PATCH /music-playlists/7 {\"name\":\"이름\"}",
                "POST /music-playlists/7/items {\"kind\":\"track\","
                    + "\"metadata_item_id\":77,\"library_view_id\":5,"
                    + "\"source_server_id\":3,\"source_track_ids\":[77]}",
                "DELETE /music-playlists/7/items/31",
                "PUT /music-playlists/7/items/order {\"item_ids\":[2,1,3]}",
                "DELETE /music-playlists/7"]));

        using (var doc = JsonDocument.Parse("[{\"id\":9,\"name\":\"❤️ 내 애창곡\","
            + "\"playlist_type\":\"user_playlist\",\"accepts_manual_additions\":true,"
            + "\"track_count\":2},{\"id\":7,\"name\":\"드라이브\","
            + "\"playlist_type\":\"user_playlist\",\"accepts_manual_additions\":true,"
            + "\"track_count\":5},{\"id\":3,\"name\":\"TOP\","
            + "\"playlist_type\":\"preset\",\"accepts_manual_additions\":false},"
            + "{\"id\":4,\"name\":\"가져옴\",\"playlist_type\":\"user_playlist\","
            + "\"accepts_manual_additions\":true,\"read_only\":true}]"))
        {
            // Keeps only user playlists that accept manual additions and are not read-only: 9 and
            // 7 in input order. Preset 3 and read-only 4 are dropped.
            var list = MusicPlaylistApi.List(doc.RootElement);
            Check("playlist_list", list != null && list.Count == 2 && list[0] is
                { Id: 9, TrackCount: 2 } && list[1] is
                { Id: 7, Name: "드라이브", TrackCount: 5 }
                && MusicFavorites.FindFavorites(doc.RootElement) == 9);
        }
        var favorites = new MusicFavorites(() => main, () => views);
        // Expected to load both the lists and the favorites list's items through main, as the next
        // check reads both.
        await favorites.Refresh();
        // The part matches the first favorite item (view 5, track 77, part 900), so Contains must
        // find it.
        var item = new MusicQueueItem(view, new MusicAlbum(0, "", null, null, null, null, null, null),
            new MusicTrack(77, "하나", null, null, null, 900, null, null), new MusicPart(view.Id, 77, 900));
        // Playlists leaves out the favorites list itself, leaving only 7. The unavailable favorite
        // is kept as a row but gives no queue item.
        Check("favorites_count", favorites.Loaded && favorites.FavoritesList?.Id == 9
            && favorites.FavoriteTracks.Count == 2 && favorites.Contains(item)
            && favorites.Playlists is [{ Id: 7 }] && favorites.FavoriteTracks[0].Entry
                .QueueItem() is { Part.TrackId: 77 } && favorites.FavoriteTracks[1].Entry
                .QueueItem() == null);
        // Cleared so the next check sees only the requests made by AddTo.
        sent.Clear();
        // With no target list, AddTo creates the named playlist and then adds to it, so two POSTs
        // are expected and the second goes to the new id 12.
        var createdAdd = await favorites.AddTo(null, "새 플리", item);
        Check("add_to_new", createdAdd == "「새 플리」에 담았습니다."
            && sent.Count(x => x.StartsWith("POST")) == 2
            && sent.Any(x => x.StartsWith("POST /music-playlists/12/items ")));

        var move = new long[] { 1, 2, 3 };
        // Moved takes an item id and a direction. Moving the first item up, the last item down or
        // an unknown id gives null; item 2 up gives 2,1,3 and item 2 down gives 1,3,2.
        Check("move_bounds", MusicPlaylistApi.Moved(move, 1, -1) == null
            && MusicPlaylistApi.Moved(move, 3, 1) == null && MusicPlaylistApi.Moved(move, 9, 1) == null
            && MusicPlaylistApi.Moved(move, 2, -1) is [2, 1, 3] && MusicPlaylistApi.Moved(move, 2, 1)
            is [1, 3, 2]);
        // RowMenu(index, count) omits the up entry on the first row and the down entry on the
        // last; a lone row offers only removal.
        Check("row_menu", string.Join(",", MusicPlaylistApi.RowMenu(0, 3)) == "아래로,빼기"
            && string.Join(",", MusicPlaylistApi.RowMenu(1, 3)) == "위로,아래로,빼기"
            && string.Join(",", MusicPlaylistApi.RowMenu(2, 3)) == "위로,빼기"
            && string.Join(",", MusicPlaylistApi.RowMenu(0, 1)) == "빼기");
        // The favorites page has no page menu, and a normal playlist offers rename and delete. The
        // second track-menu entry depends on whether the track is already a favorite.
        Check("page_and_track_menu", MusicPlaylistApi.PageMenu("❤️ 내 애창곡").Length == 0
            && string.Join(",", MusicPlaylistApi.PageMenu("드라이브")) == "이름 바꾸기,플리 지우기"
            && string.Join(",", MusicPlaylistApi.TrackMenu(false)) == "플리에 추가,애창곡에 담기"
            && MusicPlaylistApi.TrackMenu(true)[1] == "애창곡에서 빼기");
        await MoveRetry(Check, views);
    }

    /// <summary>A 409 on a move re-reads the list and retries once.</summary>
    private static async Task MoveRetry(Action<string, bool> Check, List<LibraryRow> views)
    {
        // Each call gets a fresh handler and log. PUTs answer from puts in turn, with Math.Min
        // repeating the last code, and every GET returns fresh.
        async Task<(bool, List<string>)> Move(string fresh, params HttpStatusCode[] puts)
        {
            var sent = new List<string>();
            var put = 0;
            using var client = new HttpClient(new FakeNode(request =>
            {
                var payload = request.Content == null ? ""
                    : " " + request.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                sent.Add($"{request.Method} {request.RequestUri!.PathAndQuery}{payload}");
                return request.Method == HttpMethod.Put
                    ? Json(puts[Math.Min(put++, puts.Length - 1)], "{}")
                    : Json(HttpStatusCode.OK, fresh);
            })) { BaseAddress = new Uri("https://main.invalid/") };
            // Always asks to move item 2 up in list 7 from a local order of 1, 2, 3.
            return (await MusicPlaylistApi.Move(client, 7, [1, 2, 3], 2, -1, views), sent);
        }

        // The first PUT gets 409 and the re-read order is 5, 1, 2, 3. Moving 2 up within that
        // order gives 5, 2, 1, 3, which the second PUT accepts.
        var (retried, retryRequests) = await Move(TwoRowsBody([5, 1, 2, 3]), HttpStatusCode.Conflict,
            HttpStatusCode.OK);
        Check("move_409_retry", retried && retryRequests.SequenceEqual([
            "PUT /music-playlists/7/items/order {\"item_ids\":[2,1,3]}",
            "GET /music-playlists/7",
            "PUT /music-playlists/7/items/order {\"item_ids\":[5,2,1,3]}"]));
        var (movedAfterTwoConflicts, conflictRequests) = await Move(TwoRowsBody([1, 2, 3]), HttpStatusCode.Conflict);
        // With 409 on both PUTs the move fails after exactly one re-read and one retry: three
        // requests.
        Check("move_409_twice", !movedAfterTwoConflicts && conflictRequests.Count == 3
            && conflictRequests.Count(x => x.StartsWith("PUT")) == 2);
        // The re-read list no longer holds item 2, so no second PUT is sent and the move fails
        // right after the GET.
        var (movedGone, goneRequests) = await Move(TwoRowsBody([1, 3]), HttpStatusCode.Conflict,
            HttpStatusCode.OK);
        Check("move_409_gone", !movedGone && goneRequests.Count == 2 && goneRequests[1] == "GET /music-playlists/7");
    }

    /// <summary>A slim body with the given order.</summary>
    private static string TwoRowsBody(long[] ids) => "{\"tracks\":[" + string.Join(",",
        ids.Select(x => $"{{\"item_id\":{x},\"title\":\"곡{x}\",\"available\":false}}")) + "]}";

    /// <summary>Playback records, resume, home rows, lyrics, reconnect, radio and favorites.</summary>
    private static async Task Record(Action<string, bool> Check,
        List<LibraryRow> views, HttpClient client, FakeNode node)
    {
        // The body has a fixed field order; empty fields stay out.
        var view = views[0];
        var part = new MusicPart(view.Id, 77, 900);
        // The arguments set the part, source server 3, code YTG1, a 200_000 ms duration, position
        // 1500, shuffle on, and the repeat name for mode 1.
        var state = new MusicPlaybackState(part, 3, "YTG1",
            200_000, 1500, true, MusicPlaybackState.RepeatName(1));
        // The exact text fixes the field order. Clearing Peer, blanking the code and dropping the
        // duration removes the source, code and duration fields, and shuffle off switches
        // playback_order to sequential.
        Check("state_body", state.Body().ToJsonString() == """{"track_id":77,"position_ms":1500,"origin_type":"track","playback_order":"shuffle","repeat_mode":"all","source_server_id":3,"source_track_id":77,"track_code":"YTG1","duration_ms":200000}"""
            && state with { Peer = null, Code = " ", DurationMs = null, Shuffle = false,
                Repeat = "off" } is { } plain
            && plain.Body().ToJsonString() ==
                """{"track_id":77,"position_ms":1500,"origin_type":"track","playback_order":"sequential","repeat_mode":"off"}""");

        // Ninety percent of the length, or thirty seconds before the end if that is later.
        Check("recent_threshold", MusicPlaybackState.RecentThreshold(200_000) == 180_000
            && MusicPlaybackState.RecentThreshold(60_000) == 54_000
            && MusicPlaybackState.RecentThreshold(400_000) == 370_000);
        // Writes go out at the start, every 30 seconds, once at the recent mark and at a finish.
        long clock = 0;
        var sent = new List<(long Position, bool Recent)>();
        // Each write is logged as its position and recent flag, so the checks can see what went
        // out and when.
        var journal = new MusicJournal(() => clock,
            (s, recent) => sent.Add((s.PositionMs, recent)));
        // Reset before the first report so the interval timer and the recent mark start clean.
        journal.Reset();
        // The true flag forces a write at position 0.
        journal.Report(state with { PositionMs = 0 }, true, false);
        clock = 29_999;
        journal.Report(state with { PositionMs = 29_999 }, false, false);
        // 29_999 ms after the first write nothing new has been sent.
        var afterFirst = sent.Count == 1;
        clock = 30_000;
        journal.Report(state with { PositionMs = 30_000 }, false, false); // 30s+: written
        clock = 31_000;
        // Only 1 s after the last write, but 180_000 reaches RecentThreshold(200_000), so it is
        // written anyway with Recent true.
        journal.Report(state with { PositionMs = 180_000 }, false, false); // recent: written
        clock = 32_000;
        journal.Report(state with { PositionMs = 181_000 }, false, false); // deferred
        journal.Report(state with { PositionMs = 181_000 }, true, false); // finish
        // Four writes: 0, 30_000, 180_000 marked recent, and the forced 181_000, which is not
        // marked recent again.
        Check("put_interval_30s", afterFirst && sent.Count == 4 && sent[1]
            is { Position: 30_000, Recent: false } && sent[3]
            is { Position: 181_000, Recent: false });
        Check("put_recent_once", sent[2] is { Position: 180_000, Recent: true }
            && !sent.Skip(3).Any(x => x.Recent));

        // A seek back clears the recent mark, so the next recent position is written as recent again.
        journal.Report(state with { PositionMs = 10_000 }, true, true); // seek back
        // The clock has not moved, yet this is written and marked recent because the seek cleared
        // the mark.
        journal.Report(state with { PositionMs = 185_000 }, false, false);
        clock = 62_000;
        // Finished writes the full 200_000 ms length.
        journal.Finished(200_000);
        Check("put_seek_back_rearms_recent", sent[^3] is { Position: 10_000, Recent: false }
            && sent[^2] is { Position: 185_000, Recent: true } && sent[^1].Position == 200_000);

        // The write goes to the node as a PUT; the fixture answers 404.
        bool success = await MusicHistory.Write(client, state);
        var put = node.Paths.Last();
        // The node fixture succeeds only for stream-ticket paths, so this PUT gets a 404 and Write
        // returns false.
        Check("put_request", !success && put == "PUT /music-playback/state");

        // Resume stays per account and drops items from other views and non-HTTPS covers.
        var stateDir = Path.Combine(Path.GetTempPath(), "norrevel-music-check-" + Environment.ProcessId);
        // The process id in the directory name keeps concurrent runs from sharing files.
        Directory.CreateDirectory(stateDir);
        var store = new MusicResumeStore(Path.Combine(stateDir, "music-resume.json"));
        // The defaults give a 200_000 ms track with a relative cover; the part id is ten times the
        // track id.
        MusicResumeTrack Item(long id, long viewId, long? ms = 200_000, string thumb = "/media-assets/a.jpg") =>
            new(view.Key, viewId, id, id * 10, "곡" + id, "가수", 1, "앨범", "가수", thumb, null, ms);
        // Account member, a queue of three, index 2, 197_500 ms, repeat 2 and shuffle on. Item 2
        // names view 99, which no row matches, and item 3 has a plain-HTTP cover.
        var resume = new MusicResume("member", new() {
            Item(1, view.Id), Item(2, 99), Item(3, view.Id, thumb: "http://x.invalid/a.jpg"),
        }, 2, 197_500, 2, true);
        store.Save(resume);
        // Polls up to 50 times at 20 ms, about one second, for the file to appear, because Save is
        // not awaited.
        for (int i = 0; i < 50 && !File.Exists(store.Path); i++)
        {
            await Task.Delay(20);
        }
        var read = await store.Read();
        var restored = read?.Restore("member", views);
        // The raw read keeps all three items. No .tmp file may remain beside the store, and the
        // file must not contain the Bearer header text.
        Check("resume_roundtrip", read is { Index: 2, PositionMs: 197_500, Repeat: 2,
            Shuffle: true, Queue.Count: 3 }
            && !File.Exists(store.Path + ".tmp") && !File.ReadAllText(store.Path).Contains("Bearer"));
        // Another account gets nothing. Index 1 points at the view-99 item, so restoring from it
        // gives null, while a valid restore drops that item and leaves two.
        Check("resume_account_and_view", read!.Restore("other", views) == null
            && read with { Index = 1 } is { } other && other.Restore("member", views) is null
            && restored?.Queue is { Count: 2 });
        // Worked: index 2 becomes 1 once item 2 is dropped. 197_500 is within 3 s of the 200_000
        // end, so the position resets to 0, while 120_000 is kept. From index 0 at 198_000 the
        // restore moves to the next item at 0.
        Check("resume_end_3s_starts_next_or_zero",
            restored is { Index: 1, PositionMs: 0 }
            && read with { PositionMs = 120_000 } is var far
            && far.Restore("member", views) is { Index: 1, PositionMs: 120_000 }
            && read with { Index = 0, PositionMs = 198_000 } is var near
            && near.Restore("member", views) is { Index: 1, PositionMs: 0 });
        var items = restored!.Items(views);
        // Track 1 maps to part 10 on view 5; the HTTP cover of track 3 becomes null while the
        // relative cover stays.
        Check("resume_items_safe_cover", items[0].Part == new MusicPart(view.Id, 1, 10)
            && items[1].Album.Thumb == null && items[0].Album.Thumb
            == "/media-assets/a.jpg");

        // Recent rows hide the one now playing, matched by view and track.
        var home = new List<MusicTopEntry>
        {
            Detail(1, view), Detail(2, view), Detail(1, view),
            Detail(1, view with { Key = "main/music" }),
        };
        // home[0] and home[2] match the playing item's view and track 1 and are hidden. home[3]
        // has the same id but a different key and stays. Passing null hides nothing.
        var shownRows = MusicHome.RecentShown(home, home[0].QueueItem());
        Check("home_recent_hides_now_playing", shownRows.Count == 2 && shownRows[0] == home[1]
            && shownRows[1] == home[3] && MusicHome.RecentShown(home, null).Count == 4);

        // Shortcuts keep the saved order and cap at six.
        MusicSavedItem Saved(MusicSavedKind kind, long id) => new(
            new MusicSavedKey(kind, view.Id, null, id), "찜" + id, null, null, true);
        // Items 3 and 6 are albums and the rest are artists, listed in saved order by id.
        var saved = Enumerable.Range(1, 8).Select(i => Saved(i % 3 == 0
            ? MusicSavedKind.Album : MusicSavedKind.Artist, i)).ToList();
        // The first six are kept in the given order without regrouping by kind; shorter lists pass
        // through whole, and an empty list gives none.
        Check("home_shortcuts_mix_newest_six",
            MusicSavedApi.Shortcuts(saved).SequenceEqual(saved.Take(6))
            && MusicSavedApi.Shortcuts(saved.Take(2).ToList()).Count == 2
            && MusicSavedApi.Shortcuts([]).Count == 0);

        // A restored queue comes back paused and asks for no ticket.
        var session = new MusicSession(new MusicRepository(
            (_, _) => Task.FromResult(client), () => client), "device", "PC", () => true, null, true);
        MusicSnapshot? shown = null;
        // Keeps the latest snapshot for the check below.
        session.Changed = value => shown = value;
        // Index 1 is track 3 with part 30, restored at 61 seconds, shuffled, with repeat 1.
        await session.Restore(items, 1, 61, true, 1, null);
        // The snapshot is paused, and no ticket request for part 30 appears among the shared
        // node's paths.
        Check("resume_restore_paused_no_ticket", shown != null && !shown.Playing && shown.Index == 1
            && shown.Position == 61 && shown.Shuffle && shown.Repeat == 1
            && session.Tickets.Issued == 0 && !node.Paths.Any(x => x.Contains("stream-ticket/30")));
        // The session is shut down before the store is cleared and the directory is removed.
        await session.Shutdown();
        await store.Clear();
        // Clear must remove the file itself, not just empty it.
        Check("resume_clear", !File.Exists(store.Path));
        Directory.Delete(stateDir, true);

        // LRC lines with offset tags and repeated stamps; the accent window stays in range.
        var lines = MusicLrc.Parse("\uFEFF[ti:제목]\n[offset:+500]\r\n[00:01.00][00:03.50]가\n  [00:02.5]무시\n[00:02.50]나\n[offset: -100]");
        // The BOM, the ti tag and the indented line are skipped. Each expected time is its stamp
        // plus 100 ms (1000 becomes 1100), so the trailing -100 offset applies to all lines
        // instead of the earlier +500. The doubled stamp yields two lines, sorted by time.
        // CurrentIndex gives -1 before the first line and 1 at exactly 2600. Window(3, 2) has no
        // next line.
        Check("lrc_offset_tags", lines.Count == 3 && lines[0] == new MusicLrcLine(1100, "가")
            && lines[1] == new MusicLrcLine(2600, "나") && lines[2] == new MusicLrcLine(3600, "가")
            && MusicLrc.CurrentIndex(lines, 1099) == -1 && MusicLrc.CurrentIndex(lines, 2600) == 1
            && MusicAccent.Window(3, -1) is (null, null, 0) && MusicAccent.Window(3, 2) is (1, 2, null));

        // A stopped track resumes its position once within ten minutes, unless playback moved on.
        clock = 0;
        var reconnect = new MusicReconnect(() => clock);
        // The stop is saved at clock 0 with a position of 42_000 ms.
        reconnect.Stopped(part, 42_000);
        clock = 600_000;
        // At exactly 600_000 ms the position comes back once; asking again gives null.
        var resumed = reconnect.Connected(part, false) == 42_000
            && reconnect.Connected(part, false) == null;
        clock = 0;
        reconnect.Stopped(part, 1);
        // One millisecond past ten minutes, the saved position is gone.
        clock = 600_001;
        var expired = reconnect.Connected(part, false) == null;
        reconnect.Stopped(part, 1);
        // A true second argument gives null even inside the window.
        var skipped = reconnect.Connected(part, true) == null;
        reconnect.Stopped(part, 1);
        // A part other than the stopped one never resumes.
        Check("reconnect_10min_once", resumed & expired & skipped
            && reconnect.Connected(new MusicPart(view.Id, 78, 901), false) == null);

        // Radio polls until ready, waits as the server asks and gives up at the deadline.
        var waits = new List<long>();
        // Holds the seed track 77 and two copies of track 78.
        var ready = "{\"status\":\"ready\",\"tracks\":[{\"title\":\"시드\",\"available\":true,\"part_id\":900,\"source\":{\"server_id\":3,\"federated_id\":\"fed-1\",\"track_id\":77}},{\"title\":\"다음\",\"available\":true,\"part_id\":901,\"source\":{\"server_id\":3,\"federated_id\":\"fed-1\",\"track_id\":78}},{\"title\":\"다음 또\",\"available\":true,\"part_id\":901,\"source\":{\"server_id\":3,\"federated_id\":\"fed-1\",\"track_id\":78}}]}";
        // The first poll is pending and asks for 100 ms; the second poll is ready.
        var polls = new Queue<string>(["{\"status\":\"pending\",\"poll_after_ms\":100}", ready]);
        // The seed is passed as the view key and track 77.
        MusicRadio.Step ReadRadio(JsonDocument? body) => MusicRadio.Read(body, views, (view.Key, 77));
        // Run takes the start call, the poll call, the reader, a wait function and a 30_000 ms
        // deadline. Recording waits instead of delaying keeps the check instant.
        var radio = await MusicRadio.Run(
            () => Task.FromResult(Parse("{\"status\":\"pending\"}")),
            () => Task.FromResult(Parse(polls.Dequeue())), ReadRadio,
            ms =>
            {
                waits.Add(ms);
                return Task.CompletedTask;
            }, 30_000);
        // Every reply is pending and asks for 9000 ms, so the 30_000 ms deadline is expected to
        // end with the retry message.
        var timeout = await MusicRadio.Run(
            () => Task.FromResult(Parse("{\"status\":\"pending\",\"poll_after_ms\":9000}")),
            () => Task.FromResult(Parse("{\"status\":\"pending\",\"poll_after_ms\":9000}")),
            ReadRadio, _ => Task.CompletedTask, 30_000);
        // An empty status gives the no-similar-track text, and a failed status or a null body
        // gives the retry text.
        var failures = ReadRadio(Parse("{\"status\":\"empty\"}")).Failure == "비슷한 곡을 찾지 못했어요"
            && ReadRadio(Parse("{\"status\":\"failed\"}")).Failure == "라디오를 받지 못했어요. 잠시 뒤 다시 눌러 주세요"
            && ReadRadio(null).Failure == "라디오를 받지 못했어요. 잠시 뒤 다시 눌러 주세요";
        // One entry survives, because the seed and the duplicate 78 are dropped. The recorded
        // waits are 1500 after the start reply, which names no poll_after_ms, and 500 after the
        // poll that asked for 100.
        Check("radio_polling", (radio.Entries is [{ Title: "다음" }]
            && waits.SequenceEqual(new long[] { 1500, 500 })
            && timeout.Failure == "라디오를 받지 못했어요. 잠시 뒤 다시 눌러 주세요") & failures
            && MusicRadio.Body("r", view, 77).ToJsonString()
                == "{\"request_id\":\"r\",\"track_id\":77,\"library_view_id\":5,"
                    + "\"source_server_id\":3,\"source_track_id\":77}");

        // Grey covers fall back to the pink accent; brightness follows the theme.
        Check("accent", MusicAccent.Of(Theme.C(0xFF808080)) == MusicAccent.Pink
            && MusicAccent.Of(MusicCoverColor.Surface) == MusicAccent.Pink
            && MusicAccent.Of(Theme.C(0xFF8A2020)) is { R: 224, G: 52, B: 52 }
            && Math.Abs(MusicAccent.Brightness(0.83, 1) - 0.863) < 1e-9
            && MusicAccent.Brightness(0.83, 0) == 0.83);

        // The favorites list is the first writable one with the heart name.
        using (var lists = Parse("[{\"id\":9,\"name\":\"❤\uFE0F 내 애창곡\",\"playlist_type\":\"user_playlist\",\"accepts_manual_additions\":true},"
            + "{\"id\":4,\"name\":\"❤\uFE0F 내 애창곡\",\"playlist_type\":\"user_playlist\",\"accepts_manual_additions\":true,\"read_only\":true},"
            + "{\"id\":12,\"name\":\"❤\uFE0F 내 애창곡\",\"playlist_type\":\"user_playlist\",\"accepts_manual_additions\":true}]"))
        using (var favoriteItems = Parse("{\"tracks\":[{\"item_id\":31,\"title\":\"하나\",\"available\":true,\"part_id\":900,\"source\":{\"server_id\":3,\"federated_id\":\"fed-1\",\"track_id\":77}},"
            + "{\"item_id\":32,\"title\":\"없음\",\"available\":false}]}"))
        {
            // Id 9 is the first writable heart list: 4 is read-only and 12 comes later. Items keys
            // on view key and track id and maps to playlist item 31, skipping the unavailable row.
            Check("favorites", MusicFavorites.FindFavorites(lists.RootElement) == 9
                && MusicFavorites.Items(favoriteItems.RootElement, views) is { Count: 1 } found
                && found[(view.Key, 77)] == 31
                && MusicFavorites.AddBody(view, 77).ToJsonString()
                    == "{\"kind\":\"track\",\"metadata_item_id\":77,\"library_view_id\":5,"
                        + "\"source_server_id\":3,\"source_track_ids\":[77]}");
        }
    }

    /// <summary>
    /// A null row gives no part; otherwise the part id is ten times the track id, as in the resume
    /// items.
    /// </summary>
    private static MusicTopEntry Detail(long trackId, LibraryRow row) => new(null, "곡" + trackId,
        "가수", null, null, null, 180, row, row is null ? null : new MusicPart(row.Id, trackId, trackId * 10));

    /// <summary>
    /// The caller owns the returned document and must dispose it.
    /// </summary>
    private static JsonDocument Parse(string text) => JsonDocument.Parse(text);

    /// <summary>
    /// Only the view, id and rank vary; the kind is always Track.
    /// </summary>
    private static MusicSearchHit Hit(LibraryRow view, long id, long? rank) =>
        new(view, MusicSearchKind.Track, id, "곡" + id, null, null, rank, null, null, null);

    /// <summary>A handler that records each request and answers from a function.</summary>
    private sealed class FakeNode : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage> answer;
        /// <summary>
        /// Appended before each answer as "METHOD path?query"; the checks read it directly.
        /// </summary>
        internal readonly List<string> Paths = new();

        public FakeNode(Func<HttpRequestMessage, HttpResponseMessage> answer)
        {
            this.answer = answer;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // Nothing goes over the network; the answer runs synchronously, the cancellation token
            // is ignored, and the result is wrapped in a completed task.
            Paths.Add($"{request.Method} {request.RequestUri!.PathAndQuery}");
            return Task.FromResult(answer(request));
        }
    }
}
