/*
 * Plays the HTTP server for a show-detail check, routing each request by path to a canned JSON
 * reply: playback versions, the season list, paged or special-season episodes, or the single
 * allowed detail route. Public fields act as both controls and results: the test sets the blocking
 * and wrong-context switches before a request and reads the counters and route or body flags
 * afterwards. The Started and Release barriers let a test hold a season or detail reply in flight,
 * act while it waits, then let it finish.
 */
namespace Norrevel.Windows.Dev;

using System.Text.Json;

/// <summary>Fixture handler for the detail-page checks: answers with canned data, so no real library data leaves this process.</summary>
internal sealed class DetailFixture : HttpMessageHandler {
    /// <summary>
    /// Counts every request, including ones that end by throwing for an unknown route.
    /// </summary>
    internal int Requests;
    internal int Versions;
    internal bool WrongContext;
    internal bool BlockSeason;
    internal bool BlockDetail;
    internal bool BodyScoped, PhysicalDetailRoute;
    /// <summary>
    /// Started is completed by the fixture when a blocked request arrives, and Release is completed
    /// by the test to let it go on. Asynchronous continuations keep the test's code from running
    /// inline inside SendAsync.
    /// </summary>
    internal TaskCompletionSource
        Started = new(TaskCreationOptions.RunContinuationsAsynchronously),
        Release = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal long ExpectedItem = 101L;

    /// <summary>
    /// Default serializer options keep the anonymous property names exactly as written, so the
    /// replies carry snake_case keys.
    /// </summary>
    private static HttpResponseMessage Json(object data) => new(System.Net.HttpStatusCode.OK) {
        Content = new StringContent(JsonSerializer.Serialize(data), System.Text.Encoding.UTF8, "application/json")
    };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) {
        Requests++;
        var path = request.RequestUri!.AbsolutePath;
        var query = request.RequestUri.Query;
        if (path == "/playback/versions") {
            Versions++;
            using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct));
            var context = body.RootElement;
            // Overwritten on every versions request, so it reflects only the latest body. It is
            // true only when the body names view 7 and ExpectedItem and carries neither
            // library_section_id nor show_id.
            BodyScoped = context.GetProperty("library_view_id").GetInt64() == 7 &&
                context.GetProperty("view_item_id").GetInt64() == ExpectedItem &&
                !context.TryGetProperty("library_section_id", out _) && !context.TryGetProperty("show_id", out _);
            return Json(new { options = new[] {
                new { part_id = 201, metadata_item_id = 3001, resolution_label = "1080p", video_codec = "h264", audio_codec = "aac" },
                new { part_id = 202, metadata_item_id = 3001, resolution_label = "2160p", video_codec = "hevc", audio_codec = "aac" } } });
        }
        // Season 22 claims 101 episodes, which the two episode pages below add up to. Season 23 is
        // a special with base_season_no 0.
        if (path.EndsWith("/seasons")) {
            return Json(new[] {
                new { id = 22, title = "시즌 1", base_season_no = 1, episode_count = 101, library_view_id = 7, view_item_id = ExpectedItem },
                new { id = 23, title = "스페셜", base_season_no = 0, episode_count = 1, library_view_id = 7, view_item_id = ExpectedItem }
            });
        }
        if (path.EndsWith("/episodes")) {
            if (path.Contains("/23/")) {
                // TrySetResult rather than SetResult, so a second blocked request does not throw
                // on an already completed barrier.
                if (BlockSeason) { Started.TrySetResult(); await Release.Task; }
                return Json(new[] { new { id = 999, title = "늦은 스페셜", episode_number = 1, thumb_url = "/still",
                    library_view_id = 7, view_item_id = ExpectedItem } });
            }
            // Without an offset, the reply is 100 episodes with ids 3001 to 3100 and numbers 1 to
            // 100. With offset=100 it is one episode, id 3101 and number 101, which matches
            // episode_count 101.
            int offset = query.Contains("offset=100") ? 100 : 0;
            return Json(Enumerable.Range(offset, offset == 0 ? 100 : 1).Select(i =>
                new { id = 3001 + i, title = "합성 회차 " + (i + 1), summary = "서버가 제공한 회차 설명",
                    episode_number = i + 1, thumb_url = "/still", library_view_id = 7, view_item_id = ExpectedItem }));
        }
        // Recorded before the throw, so a request for any other path leaves this flag false.
        PhysicalDetailRoute = path == "/libraries/7/shows/55";
        if (!PhysicalDetailRoute) throw new InvalidDataException();
        if (BlockDetail) { Started.TrySetResult(); await Release.Task; }
        // The second metadata section uses an unrecognised presentation and a null image_url, so
        // the client must read a section shape it has no layout for. WrongContext shifts
        // view_item_id by one.
        return Json(new {
            id = 55, title = "달의 기록", summary = "오래된 관측소에서 시작된 이야기.",
            year = 2026, art_url = "/backdrop", library_view_id = 7, view_item_id = WrongContext ? ExpectedItem + 1 : ExpectedItem,
            episode_count = 101,
            metadata_sections = new[] { new { label = "출연진 및 제작진", presentation = "person_row",
                items = new[] { new { title = "합성 인물", subtitle = "관측자", image_url = (string?)"/person" } } },
            new { label = "서버 메모", presentation = "future_shape",
                items = new[] { new { title = "중립 정보", subtitle = "모르는 표현도 읽을 수 있습니다.", image_url = (string?)null } } } }
        });
    }
    /// <summary>
    /// A TaskCompletionSource completes only once, so each further blocked run needs a fresh pair.
    /// </summary>
    internal void ResetBarrier() { Started = new(TaskCreationOptions.RunContinuationsAsynchronously); Release = new(TaskCreationOptions.RunContinuationsAsynchronously); }
}
