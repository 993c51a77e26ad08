/*
 * Fetches a radio of tracks similar to a seed track as a server job. A POST starts the job under a
 * fresh request id, GETs on the same id poll it, and Read turns each reply into a Step. Run drives
 * the loop: it waits the reply's suggested interval while the step asks for more, and gives up
 * once the total wait would pass the limit. The start, poll, parse and delay steps are passed in
 * as functions, so Run itself only puts them in order.
 */
namespace Norrevel.Windows.Dev;

using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class MusicRadio {
    internal const string EmptyText = "비슷한 곡을 찾지 못했어요";
    internal const string FailedText = "라디오를 받지 못했어요. 잠시 뒤 다시 눌러 주세요";
    private const string Path = "music-playback/radio";
    internal const long LimitMs = 30_000;

    internal static JsonObject Body(string requestId, LibraryRow view, long trackId) {
        JsonObject body = new() {
            ["request_id"] = requestId, ["track_id"] = trackId,
            ["library_view_id"] = view.Id
        };
        // 받은 주인의 곡이면 그 주인의 서버에 그 곡의 원본 id로 묻는다
        if (view.Peer is { } peer) {
            body["source_server_id"] = peer;
            body["source_track_id"] = trackId;
        }
        return body;
    }

    // 응답 읽기 — 씨앗 곡과 이미 든 곡은 걸러 낸다
    internal static Step Read(
        JsonDocument? body, IReadOnlyList<LibraryRow> views, (string, long) seed) {
        if (body is null || body.RootElement.ValueKind != JsonValueKind.Object) {
            return new(null, null, FailedText);
        }
        JsonElement root = body.RootElement;
        switch (CatalogRules.String(root, "status")) {
        case "pending":
            // The suggested interval is clamped to 500–5000 ms and defaults to 1500 when absent;
            // for example, 100 becomes 500.
            return new(Math.Clamp(
                CatalogRules.Number(root, "poll_after_ms") ?? 1500, 500, 5000), null, null);
        case "ready":
            // Seeding the set with the seed track drops that track from the result, and later
            // repeats of the same view key and track id are skipped. A ready reply with nothing
            // left is reported as empty.
            HashSet<(string, long)> seen = [seed];
            List<MusicTopEntry> rows = [];
            if (root.TryGetProperty("tracks", out JsonElement tracks) &&
                tracks.ValueKind == JsonValueKind.Array) {
                foreach (JsonElement item in tracks.EnumerateArray()) {
                    if (MusicTop.Entry(item, views) is not { View: { } view, Part: { } part } row ||
                        !seen.Add((view.Key, part.TrackId))) {
                        continue;
                    }
                    rows.Add(row);
                }
            }
            return rows.Count > 0 ? new(null, rows, null) : new(null, null, EmptyText);
        case "empty":
            return new(null, null, EmptyText);
        default:
            return new(null, null, FailedText);
        }
    }

    // 시작 → (대기표의 권고 간격으로) 확인이 끝까지 도는 틀. 연결은 의존성으로
    // 받고 한도 안에 안 돌아오면 실패다
    internal static async Task<Step> Run(
        Func<Task<JsonDocument?>> start, Func<Task<JsonDocument?>> poll,
        Func<JsonDocument?, Step> parse, Func<long, Task> wait, long limitMs = LimitMs) {
        using JsonDocument? first = await start().ConfigureAwait(false);
        Step step = parse(first);
        long waited = 0;
        // Example with the default 30,000 ms limit and a steady 1500 ms interval: after 20 waits,
        // waited is 30,000, so the next check (31,500) fails before a 21st wait.
        while (step.AfterMs is { } after) {
            if (waited + after > limitMs) {
                return new(null, null, FailedText);
            }
            await wait(after).ConfigureAwait(false);
            waited += after;
            using JsonDocument? next = await poll().ConfigureAwait(false);
            step = parse(next);
        }
        return step;
    }

    internal static Task<Step> Similar(
        HttpClient main, LibraryRow view, long trackId, IReadOnlyList<LibraryRow> views) {
        // The same id is used for both calls, so every poll reads the job that the POST started.
        string id = Guid.NewGuid().ToString();
        return Run(() => Json(main, HttpMethod.Post, Path, Body(id, view, trackId)),
                   () => Json(main, HttpMethod.Get, $"{Path}/{id}"),
                   body => Read(body, views, (view.Key, trackId)),
                   ms => Task.Delay((int)ms));
    }

    /// <summary>
    /// Returns a parsed document that the caller must dispose, or null on a non-success status, a
    /// timeout, a network or I/O failure, or a body that cannot be parsed. The 10-second timeout
    /// covers both the send and the body read.
    /// </summary>
    internal static async Task<JsonDocument?> Json(
        HttpClient client, HttpMethod method, string path, JsonObject? body = null) {
        try {
            using HttpRequestMessage request = new(method, path) {
                Content = body is null ? null : new StringContent(
                    body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
            using HttpResponseMessage response = await client.SendAsync(
                request, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) {
                return null;
            }
            byte[] bytes = await response.Content.ReadAsByteArrayAsync(timeout.Token)
                .ConfigureAwait(false);
            return JsonDocument.Parse(bytes);
        } catch (Exception exception) when (
            exception is HttpRequestException or IOException or JsonException or OperationCanceledException) {
            return null;
        }
    }

    internal sealed record Step(long? AfterMs, List<MusicTopEntry>? Entries, string? Failure);
}
