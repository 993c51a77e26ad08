/*
 * Loads a track's lyrics in two HTTP steps: Load reads the listing, keeps rows that are well
 * formed and marked available, and passes the chosen row to Read, which fetches that one document
 * and turns it into a result. Both go through Get, which sends an uncached GET and turns
 * transport, parse and timeout errors into status 0 with no body. A result is Failed when a
 * response can't be trusted, Missing when no usable lyrics exist, and Ready with parsed lines or
 * plain text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Norrevel.Windows.Dev;

// The lyrics of /api/libraries/{view}/tracks/{track}/lyrics: the listing names
// the documents that are available, and each one is then read by its id.
//
// Only lrc carries timing, so the first available lrc row is tried first; when
// it yields nothing, the first available txt row is read instead.
internal static class MusicLyricsRequest
{
    internal static async Task<MusicLyricsResult> Load(
        HttpClient source, MusicPart part, CancellationToken ct)
    {
        // The path has no leading slash, so it resolves against the HttpClient's base address, and
        // Read adds the document id to it.
        var path =
            $"libraries/{part.ViewId}/tracks/{part.TrackId}/lyrics";
        // The listing's status is not checked: any non-success, including 404, leaves the body
        // null, so the whole load is Failed.
        var (_, body) = await Get(source, path, ct).ConfigureAwait(false);
        if (body is not { } data || data.ValueKind != JsonValueKind.Object
            || CatalogRules.Number(data, "track_id") != part.TrackId
            || !data.TryGetProperty("lyrics", out var rows)
            || rows.ValueKind != JsonValueKind.Array)
        {
            return MusicLyricsResult.Failed;
        }
        var entries = new List<Entry>();
        // The rows keep their order, so FirstOrDefault below takes the earliest matching row. A
        // row whose available is false or absent is skipped.
        foreach (var row in rows.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object
                || CatalogRules.Number(row, "id") is not { } id || id <= 0
                || CatalogRules.String(row, "format") is not { } format
                || CatalogRules.String(row, "source") is null
                || !row.TryGetProperty("available", out var avail)
                || avail.ValueKind != JsonValueKind.True)
            {
                continue;
            }
            entries.Add(new Entry(id, format));
        }
        if (entries.FirstOrDefault(x => x.Format == "lrc") is { } lrc)
        {
            var read = await Read(source, path, part, lrc, ct).ConfigureAwait(false);
            // Only Missing falls through to txt. A Failed lrc read is returned as it is, so a
            // network error on lrc never tries the txt row.
            if (read.Load != MusicLyricsLoad.Missing)
            {
                return read;
            }
        }
        return entries.FirstOrDefault(x => x.Format == "txt") is { } txt
            ? await Read(source, path, part, txt, ct).ConfigureAwait(false)
            : MusicLyricsResult.Missing;
    }

    private static async Task<MusicLyricsResult> Read(
        HttpClient source, string path, MusicPart part, Entry entry,
        CancellationToken ct)
    {
        var (status, body) = await Get(source, $"{path}/{entry.Id}", ct)
            .ConfigureAwait(false);
        // A 404 on a listed document counts as Missing, which lets Load fall back to txt.
        if (status == 404)
        {
            return MusicLyricsResult.Missing;
        }
        // The document must repeat the track and the format that were requested, so a body for
        // another document is rejected.
        if (body is not { } data || data.ValueKind != JsonValueKind.Object
            || CatalogRules.Number(data, "track_id") != part.TrackId
            || CatalogRules.String(data, "format") != entry.Format
            || CatalogRules.String(data, "source") is null
            || CatalogRules.String(data, "data") is not { } lyrics)
        {
            return MusicLyricsResult.Failed;
        }
        if (entry.Format == "lrc")
        {
            var parsed = MusicLrc.Parse(lyrics);
            // Handles a null parse as well as an empty one. Either counts as Missing.
            return parsed is { Count: > 0 }
                ? new MusicLyricsResult(MusicLyricsLoad.Ready, parsed)
                : MusicLyricsResult.Missing;
        }
        // Whitespace-only text is Missing, not an empty Ready panel.
        return string.IsNullOrWhiteSpace(lyrics)
            ? MusicLyricsResult.Missing
            : new MusicLyricsResult(MusicLyricsLoad.Ready, Text: lyrics);
    }

    // Status first, body second: a 404 is a verdict, not a transport failure —
    // everything that cannot be read into a document is 0/null.
    private static async Task<(int Status, JsonElement? Body)> Get(
        HttpClient source, string path, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
            };
            using var response = await source.SendAsync(request, ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return ((int)response.StatusCode, null);
            }
            var bytes = await response.Content.ReadAsByteArrayAsync(ct)
                .ConfigureAwait(false);
            using var document = JsonDocument.Parse(bytes);
            // Clone copies the root out of the document, which is disposed when this method
            // returns. Elements of a disposed JsonDocument can no longer be read.
            var body = document.RootElement.Clone();
            return ((int)response.StatusCode, body);
        }
        catch (Exception error) when (error is HttpRequestException
            or IOException or JsonException or TaskCanceledException)
        {
            // HttpClient raises TaskCanceledException on timeout and on cancellation, so these
            // return (0, null) like a network or JSON error, and the caller sees Failed rather
            // than an exception.
            return (0, null);
        }
    }

    /// <summary>
    /// Id builds the document path, and Format picks the parser and must match the format the
    /// document reports.
    /// </summary>
    private sealed record Entry(long Id, string Format);
}
