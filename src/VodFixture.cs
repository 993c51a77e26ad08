/*
 * Runs a small HTTP/1.1 and WebSocket server on a loopback TcpListener. It parses each request by
 * hand and routes it by path to byte-range media, JSON API, subtitle or socket handlers. The
 * constructor starts the accept loop, which gives each client its own Handle task. DisposeAsync
 * cancels the shared token, closes every tracked client and waits briefly for those tasks. Tests
 * set the public fields before requests arrive and read the counters and flags afterwards.
 * CompleteCloud and ForceStop push messages into the open WebSocket channels, and every HTTP reply
 * closes its connection.
 */
// Shell's subtitle checks name this fixture FixtureServer.
global using FixtureServer = Norrevel.Windows.Dev.VodFixture;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Norrevel.Windows.Dev;

// Loopback fixture serving the VOD playback API (versions, decision, subtitles,
// progress, stream ticket, refresh), raw-byte media, the authenticated playback
// control WebSocket with force_stop and the cloud-source WebSocket.
// State is observable so tests can check request scope, credentials and counts.
sealed class VodFixture : IAsyncDisposable
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port; Origin reads it back from LocalEndpoint
    /// after Start.
    /// </summary>
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly byte[] media;
    readonly CancellationTokenSource stop = new();
    readonly Task accept;
    /// <summary>
    /// Maps each client that is currently streaming the alternating file to the first byte offset
    /// of its range, so DropAlternating can choose which ones to cut. Entries are removed when the
    /// stream ends.
    /// </summary>
    readonly ConcurrentDictionary<TcpClient, long> alternating = new();
    /// <summary>
    /// Every accepted client, kept so DisposeAsync can close connections that are blocked in a read
    /// or write.
    /// </summary>
    readonly ConcurrentDictionary<TcpClient, byte> clients = new();
    readonly List<Task> workers = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps the cloud-source send from running inline on the thread
    /// that calls CompleteCloud.
    /// </summary>
    readonly TaskCompletionSource cloudReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds the most recent non-cloud WebSocket, which ForceStop writes to. It is not cleared when
    /// that socket closes.
    /// </summary>
    WebSocket? control;

    // 0 = healthy raw, otherwise the HTTP status the subtitle routes reply with.
    internal int SubtitleStatus;

    // 1 replaces the SRT bytes with legacy-encoded Korean, 2 declares one byte
    // past the 4 MiB raw cap and sends no body.
    internal int SubtitleBodyMode;

    // Served subtitle product: "" = no subtitle list; "external", "embedded" and
    // "foreign" choose the decision's subtitle; "und-ass" adds SSA/ASS tracks.
    internal string SubtitleMode = "";
    /// <summary>
    /// Counters bumped by the handlers. The media, API, decision and subtitle ones use Interlocked
    /// because requests run on parallel tasks.
    /// </summary>
    internal int SubtitleRequests, SubtitleVttRequests, ForeignSubtitleRequests,
                 ProgressDelay, Decisions, MediaRequests, ApiRequests;

    // Last playback context token the stream ticket route received.
    internal string TicketContext = "";
    internal TaskCompletionSource? SubtitleGate, DecisionGate;
    internal string? DecisionDeniedDetail;

    // Cloud source fixture: BadCloudMedia points the first source at a 403
    // route; MismatchAck makes progress acknowledgements name a foreign part;
    // InitialReady reports the decision's source as ready instead of preparing.
    internal bool BadCloudMedia, MismatchAck, InitialReady;
    internal bool Ready => InitialReady;
    internal int CloudSubscriptions, ControlMessages, ControlTerminals;
    internal bool CredentialLeak, ScopeBad, CloudAuthBad;
    /// <summary>
    /// Both values exceed Int32.MaxValue, so offsets are long. The offset is 3 × 1,073,741,824, and
    /// the length is that offset plus 67,108,864 bytes.
    /// </summary>
    internal const long AlternatingOffset = 3_221_225_472;
    internal const long AlternatingLength = 3_288_334_336;
    /// <summary>
    /// Each progress POST dequeues one entry. A non-zero entry is sent back as that HTTP status,
    /// and a zero entry closes the connection with no reply. Either way the report is not recorded.
    /// </summary>
    internal readonly ConcurrentQueue<int> ProgressFailures = new();
    internal readonly List<string> ProgressStates = new();
    internal readonly List<long> ProgressPositions = new();
    internal readonly List<string> MediaGenerations = new();
    internal Uri Origin => new("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
    internal int AlternatingOpen => alternating.Count;

    /// <summary>
    /// With no asset, media is empty, so every /media or /stream/7 request gets 416. The listener
    /// must start before Accept runs and before Origin is read.
    /// </summary>
    internal VodFixture(string? asset = null)
    {
        media = asset is null ? [] : File.ReadAllBytes(asset);
        listener.Start();
        accept = Accept();
    }

    /// <summary>
    /// Accepts clients until stop is cancelled. Each one is registered in clients before its Handle
    /// task starts. Completed workers are pruned on every accept, so the list only holds tasks that
    /// may still be running.
    /// </summary>
    async Task Accept()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client = await listener.AcceptTcpClientAsync(stop.Token);
                clients.TryAdd(client, 0);
                Task worker = Handle(client);
                lock (workers)
                {
                    workers.RemoveAll(t => t.IsCompleted);
                    workers.Add(worker);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (SocketException) when (stop.IsCancellationRequested) { }
    }

    /// <summary>
    /// Builds the playback-source object used by the decision, refresh and cloud channel. The
    /// generation is carried in the URL query, the credential and the context token. For example,
    /// Source("one") points at /media?g=one, or at /denied when BadCloudMedia is set. The
    /// X-Fixture-Source header it advertises is the one /media later requires.
    /// </summary>
    object Source(string generation, bool preparing = false) => new
    {
        status = preparing ? "preparing" : "ready",
        url = Origin + (BadCloudMedia && generation == "one" ? "denied" : "media") + "?g=" + generation,
        headers = new Dictionary<string, string> { ["X-Fixture-Source"] = "fixture-source" },
        credential_generation = generation,
        playback_context_token = "fixture-context-" + generation,
        stream_ticket = "fixture-ticket",
        refresh_endpoint = "/refresh",
        refresh_after_sec = 3600,
        updates_url = "/ws/playback/cloud-source",
    };

    /// <summary>
    /// Writes a complete response whose reason phrase is always "OK", whatever the status. Any
    /// extra header lines must each end in CRLF, because the final CRLF only closes the header
    /// block.
    /// </summary>
    internal static async Task Reply(Stream stream, byte[] body, string type = "application/json", int status = 200,
        string extra = "", CancellationToken ct = default)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} OK\r\nConnection: close\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\n{extra}\r\n"), ct);
        await stream.WriteAsync(body, ct);
    }

    // Drops every alternating connection whose range began at or past
    // AlternatingOffset.
    internal void DropAlternating()
    {
        // Setting linger to true with a zero timeout makes Dispose reset the connection instead of
        // closing it gracefully, so the client sees an abrupt failure mid-stream.
        foreach (var (client, offset) in alternating)
            if (offset >= AlternatingOffset)
            {
                client.Client.LingerState = new LingerOption(true, 0);
                client.Dispose();
            }
    }

    /// <summary>
    /// Produces the byte at any offset without storing the file, so tests can check any range
    /// independently. Multiplication binds tighter than XOR, so offset 1 gives 31 ^ 0 = 31, and
    /// offset 256 gives 7936 ^ 1 = 7937, which truncates to 1.
    /// </summary>
    /// <summary>
    /// The first and last byte a single range asks of a file of the given length, the end clamped
    /// to the file; a suffix range (From null) counts back from the end.
    /// </summary>
    static (long From, long To) Span(RangeItemHeaderValue range, long length) =>
        (range.From ?? Math.Max(0, length - (range.To ?? length)),
         Math.Min(length - 1, range.From is null ? length - 1 : range.To ?? length - 1));

    internal static byte AlternatingByte(long offset) =>
        (byte)(offset * 31 ^ (offset >> 8) ^ (offset >> 16) ^ (offset >> 24) ^ (offset >> 32));

    // Serves the requested range of the synthetic alternating file in 32 KiB
    // chunks, 10 ms apart.
    async Task ServeAlternating(TcpClient client, Stream stream, string method,
        string? range, CancellationToken ct)
    {
        Interlocked.Increment(ref MediaRequests);
        // Single throws when the header lists more than one range. An invalid header makes Parse
        // throw, and that ends the request without a reply.
        RangeItemHeaderValue? rv = range is null
            ? null
            : RangeHeaderValue.Parse(range).Ranges.Single();
        // The end is clamped to the file. For example, "bytes=3221225472-" gives start =
        // AlternatingOffset and end = AlternatingLength - 1, which is 67,108,864 bytes, or 2,048
        // chunks sent at least 20 seconds apart in total.
        var (start, end) = rv is null ? (0L, AlternatingLength - 1) : Span(rv, AlternatingLength);
        string header = range is null
            ? ""
            : $"Content-Range: bytes {start}-{end}/{AlternatingLength}\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes((range is null ? "HTTP/1.1 200 OK" : "HTTP/1.1 206 OK")
            + "\r\nConnection: close\r\nContent-Length: " + (end - start + 1) + "\r\n" + header + "\r\n"), ct);
        // HEAD gets headers only and is never registered, so DropAlternating cannot touch it.
        if (method == "HEAD") return;
        // The client is registered only after the headers are sent, so the client is reachable by
        // DropAlternating for exactly the time the body is streaming.
        alternating.TryAdd(client, start);
        try
        {
            byte[] chunk = new byte[32768];
            while (start <= end)
            {
                // The last chunk shrinks to whatever remains. The cast is safe because n is at
                // most 32,768.
                int n = (int)Math.Min(end - start + 1, chunk.Length);
                for (int i = 0; i < n; i++) chunk[i] = AlternatingByte(start + i);
                await stream.WriteAsync(chunk.AsMemory(0, n), ct);
                start += n;
                // This pacing keeps the transfer long enough for a test to call DropAlternating
                // while it is in progress.
                await Task.Delay(10, ct);
            }
        }
        finally { alternating.TryRemove(client, out _); }
    }

    internal static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

    async Task Handle(TcpClient client)
    {
        try
        {
            await using NetworkStream stream = client.GetStream();
            var raw = new List<byte>();
            var one = new byte[1];
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            // Reads one byte at a time up to the blank line that ends the headers. Nothing past
            // the headers is consumed, so the body read by ReadExactlyAsync and the WebSocket
            // frames after the handshake stay intact. Headers longer than 16,384 bytes are cut
            // off, and end of stream closes the connection.
            while (raw.Count < 16384)
            {
                if (await stream.ReadAsync(one, timeout.Token) == 0) return;
                raw.Add(one[0]);
                if (raw.Count >= 4 && raw.TakeLast(4).SequenceEqual(new byte[] { 13, 10, 13, 10 })) break;
            }
            string[] lines = Encoding.ASCII.GetString(raw.ToArray()).Split("\r\n");
            var first = lines[0].Split(' ');
            // A request line must have exactly method, target and version. Anything else closes
            // the connection without a reply. The target is resolved against Origin, so only its
            // path and query matter.
            if (first.Length != 3) return; var uri = new Uri(Origin, first[1]);
            var requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                // Header names match case-insensitively, and a repeated header keeps its last
                // value.
                if (colon > 0) requestHeaders[line[..colon]] = line[(colon + 1)..].Trim();
            }
            // Any request with a WebSocket key is upgraded, whatever its path.
            if (requestHeaders.TryGetValue("Sec-WebSocket-Key", out string? key))
            {
                // The accept value is the Base64 SHA-1 of the client key followed by the
                // protocol's fixed GUID, which is what the WebSocket handshake requires.
                string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(
                    key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\n" +
                    "Upgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"), timeout.Token);
                using var ws = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(20));
                // Turns off the 20-second request timeout, because the socket stays open until the
                // peer closes it or the fixture stops.
                timeout.CancelAfter(Timeout.InfiniteTimeSpan);
                // A WebSocket URL must not carry a query string. Credentials are expected in the
                // hello message or the Authorization header instead.
                if (uri.Query.Length > 0) CloudAuthBad = true;
                if (uri.AbsolutePath == "/ws/playback/cloud-source")
                {
                    Interlocked.Increment(ref CloudSubscriptions);
                    // The cloud channel expects exactly one hello message carrying the token and
                    // the part, view and item ids.
                    byte[] message = await Read(ws, stop.Token);
                    using var hello = JsonDocument.Parse(message);
                    if (CatalogRules.String(hello.RootElement, "token") != "fixture-api-token"
                        || CatalogRules.Number(hello.RootElement, "part_id") != 7
                        || CatalogRules.Number(hello.RootElement, "library_view_id") != 3
                        || CatalogRules.Number(hello.RootElement, "view_item_id") != 41)
                        CloudAuthBad = true;
                    // The source update is held until the test calls CompleteCloud. It then sends
                    // generation "one" once and closes the output side.
                    await cloudReady.Task.WaitAsync(stop.Token);
                    await ws.SendAsync(Json(new { type = "source", part_id = 7, source = Source("one") }),
                        WebSocketMessageType.Text, true, stop.Token);
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", stop.Token);
                    return;
                }
                // Any other path is treated as the playback control channel, which must
                // authenticate with the bearer header rather than the hello body.
                if (!requestHeaders.TryGetValue("Authorization", out string? actualAuthorization)
                    || actualAuthorization != "Bearer fixture-api-token")
                    ScopeBad = true;
                control = ws;
                // Every message counts toward ControlMessages. Messages that are not progress
                // reports, or that name a different view or item, set ScopeBad. The stopped and
                // completed_candidate states also count as terminal reports. A close frame ends
                // the loop.
                while (!stop.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    byte[] message = await Read(ws, stop.Token);
                    if (message.Length == 0) return;
                    using var doc = JsonDocument.Parse(message);
                    var root = doc.RootElement;
                    ControlMessages++;
                    if (CatalogRules.String(root, "type") != "progress"
                        || CatalogRules.Number(root, "library_view_id") != 3
                        || CatalogRules.Number(root, "view_item_id") != 41) ScopeBad = true;
                    string? state = CatalogRules.String(root, "state");
                    if (state is "stopped" or "completed_candidate")
                        ControlTerminals++;
                }
                return;
            }
            // The alternating file has no timeout, because it streams for far longer than 20
            // seconds.
            if (uri.AbsolutePath == "/alternating")
            {
                timeout.CancelAfter(Timeout.InfiniteTimeSpan);
                await ServeAlternating(client, stream, first[0],
                    requestHeaders.GetValueOrDefault("Range"), timeout.Token);
                return;
            }
            if (uri.AbsolutePath == "/denied") { await Reply(stream, [], status: 403, ct: timeout.Token); return; }
            // /media is the source URL advertised by Source. /stream/7 is served from the same
            // bytes but without the source-header check. A request to either that carries
            // Authorization sets CredentialLeak.
            if (new[] { "/media", "/stream/7" }.Contains(uri.AbsolutePath))
            {
                Interlocked.Increment(ref MediaRequests);
                if (requestHeaders.ContainsKey("Authorization")) CredentialLeak = true;
                if (uri.AbsolutePath == "/media"
                    && !(requestHeaders.TryGetValue("X-Fixture-Source", out string? actualMediaSource)
                        && actualMediaSource == "fixture-source")) { await Reply(stream, [], status: 403, ct: timeout.Token); return; }
                // Records the query, such as "?g=zero" or "?g=two", so tests can see which
                // credential generation the player fetched with.
                lock (MediaGenerations) MediaGenerations.Add(uri.Query);
                long media_from = 0, media_to = media.Length - 1;
                bool media_partial = false;
                if (requestHeaders.TryGetValue("Range", out string? ranges) && RangeHeaderValue.TryParse(ranges, out var parsedRange))
                {
                    var range = parsedRange.Ranges.Single();
                    // A suffix range such as "bytes=-500" on 1,000 bytes gives From null and To
                    // 500, so it serves 500 to 999. "bytes=100-" serves 100 to the end, and
                    // "bytes=100-200" serves exactly those bytes, clamped to the file. A header
                    // that does not parse is ignored, and the whole file is sent with 200.
                    (media_from, media_to) = Span(range, media.Length);
                    media_partial = true;
                }
                // Also catches an empty asset: media_from 0 is not below length 0, so the reply is
                // 416.
                if (media_from >= media.Length) { await Reply(stream, [], status: 416, ct: timeout.Token); return; }
                byte[] slice = media.AsSpan((int)media_from, (int)(media_to - media_from + 1)).ToArray();
                await Reply(stream, slice, "video/x-matroska", media_partial ? 206 : 200,
                    (media_partial ? $"Content-Range: bytes {media_from}-{media_to}/{media.Length}\r\n" : "")
                    + "Accept-Ranges: bytes\r\n", timeout.Token);
                return;
            }
            Interlocked.Increment(ref ApiRequests);
            byte[] body = [];
            // A body is read only for Content-Length from 1 to 65,535. Otherwise the body stays
            // empty and any extra bytes are left unread.
            if (requestHeaders.TryGetValue("Content-Length", out string? length) && int.TryParse(length, out int count) && count is > 0 and < 65536)
            {
                body = new byte[count];
                await stream.ReadExactlyAsync(body, timeout.Token);
            }
            // Every API route, even an unknown one, must carry the bearer token, or ScopeBad is
            // set.
            if (!requestHeaders.TryGetValue("Authorization", out string? actualAuth) || actualAuth != "Bearer fixture-api-token") ScopeBad = true;
            // Version and decision requests must carry exactly this client profile.
            if (new[] { "/playback/versions", "/playback/decision" }.Contains(uri.AbsolutePath))
            {
                // A missing body field or profile gives null, which never equals the expected
                // object and so sets ScopeBad. Array entries are compared element by element, so
                // codec order matters.
                JsonNode? profile = JsonNode.Parse(body)?["client_profile"];
                JsonNode? expectedProfile = JsonNode.Parse("""
                    {
                      "audio_codecs": ["aac","mp3","ac3","eac3","flac","vorbis","opus","pcm_s16le"],
                      "software_audio": {"engine":"ffmpeg","codecs":["dts","truehd","ac3","eac3","flac","opus","vorbis","mp3","aac","alac","pcm_s24le","mp2"]},
                      "hdr": {"hdr10":true,"hdr10_plus":true,"dolby_vision":true,"hlg":true}
                    }
                    """);
                if (!JsonNode.DeepEquals(profile, expectedProfile))
                    ScopeBad = true;
            }
            if (uri.AbsolutePath == "/playback/versions")
            {
                await Reply(stream, Json(new { options = new[] { new { part_id = 7, metadata_item_id = 6, resolution_label = "1080p" } } }), ct: timeout.Token);
                return;
            }
            if (uri.AbsolutePath == "/playback/decision")
            {
                // The counter rises before the gate, so a test can see that the request arrived
                // while DecisionGate holds the reply.
                Interlocked.Increment(ref Decisions);
                if (DecisionGate is not null) await DecisionGate.Task.WaitAsync(timeout.Token);
                using var vod = JsonDocument.Parse(body);
                var request = vod.RootElement;
                if (CatalogRules.Number(request, "part_id") != 7 || CatalogRules.Number(request, "library_view_id") != 3 || CatalogRules.Number(request, "view_item_id") != 41) ScopeBad = true;
                // Setting a detail turns every decision into a 403 that carries it, after the
                // scope check has run.
                if (DecisionDeniedDetail is string detail)
                {
                    await Reply(stream, Json(new { detail }), status: 403, ct: timeout.Token); return;
                }
                // The subtitle choice follows SubtitleMode: external picks 91, foreign picks 202,
                // embedded picks 201, and any other value gives none. The source is generation
                // "zero" and reports preparing unless InitialReady is set.
                await Reply(stream, Json(new { decision = "direct_play", selected = new { part_id = 7 },
                    library_view_id = 3,
                    view_item_id = 41,
                    playback_context_token = "fixture-context-zero",
                    ticket_endpoint = "/stream-ticket/7?playback_context_token=fixture-context-zero",
                    subtitle = SubtitleMode == "external"
                        ? new { id = 91, source = "external", format = "srt", lang_code = "ko", stream_index = (int?)null }
                        : SubtitleMode == "foreign"
                            ? new { id = 202, source = "embedded", format = "srt", lang_code = "eng", stream_index = (int?)3 }
                            : SubtitleMode == "embedded"
                                ? new { id = 201, source = "embedded", format = "srt", lang_code = "kor", stream_index = (int?)4 }
                                : null,
                    playback_source = Source("zero", !InitialReady) }),
                    ct: timeout.Token); return;
            }
            // When SubtitleMode is empty, this route falls through to 404.
            if (uri.AbsolutePath == "/subtitles/7" && SubtitleMode.Length > 0)
            {
                if (!uri.Query.Contains("library_view_id=3") || !uri.Query.Contains("view_item_id=41")
                    || !uri.Query.Contains("playback_context_token=fixture-context-zero")) ScopeBad = true;
                // These entries are always listed: English and undetermined tracks, plus id 95,
                // which belongs to part 8 instead of 7.
                var fakeApi = new List<object>
                {
                    new { id = 202, media_part_id = 7, source = "embedded", format = "srt",
                        lang_code = "eng", stream_index = (int?)3, forced = false, sdh = false },
                    new { id = 93, media_part_id = 7, source = "external", format = "srt",
                        lang_code = "eng", stream_index = (int?)null, forced = false, sdh = false },
                    new { id = 94, media_part_id = 7, source = "external", format = "srt",
                        lang_code = "und", stream_index = (int?)null, forced = false, sdh = false },
                    new { id = 95, media_part_id = 8, source = "external", format = "srt", lang_code = "ko",
                        stream_index = (int?)null, forced = false, sdh = false },
                };
                // The foreign and und-ass modes omit the Korean-language entries 201, 91 and 92.
                // The player then has only non-Korean or undetermined choices.
                if (SubtitleMode is not ("foreign" or "und-ass"))
                {
                    fakeApi.AddRange([
                        new { id = 201, media_part_id = 7, source = "embedded", format = "srt",
                            lang_code = "kor", stream_index = (int?)4, forced = false, sdh = false },
                        new { id = 91, media_part_id = 7, source = "external", format = "srt",
                            lang_code = "ko", stream_index = (int?)null, forced = false, sdh = false },
                        new { id = 92, media_part_id = 7, source = "external", format = "srt",
                            lang_code = "kor", stream_index = (int?)null, forced = false, sdh = false },
                    ]);
                }
                // These SSA/ASS entries leave out stream_index, forced and sdh, and id 98 has no
                // language, so clients must tolerate missing fields.
                if (SubtitleMode == "und-ass")
                    fakeApi.AddRange([new { id = 96, media_part_id = 7, source = "external",
                            format = "ssa", lang_code = "und" },
                        new { id = 97, media_part_id = 7, source = "external", format = "ass",
                            lang_code = "eng" },
                        new { id = 98, media_part_id = 7, source = "external", format = "ass" }]);
                await Reply(stream, Json(fakeApi), ct: timeout.Token);
                return;
            }
            if (uri.AbsolutePath.StartsWith("/subtitles/raw/") || uri.AbsolutePath.StartsWith("/subtitles/track/"))
            {
                bool vtt = uri.AbsolutePath.EndsWith(".vtt");
                // The id is the last path segment before its first dot. For example,
                // "/subtitles/track/201.vtt" gives id 201 and the VTT branch, and a non-numeric
                // segment throws and closes the connection.
                int id = int.Parse(uri.AbsolutePath.Split('/').Last().Split('.')[0]);
                Interlocked.Increment(ref SubtitleRequests);
                if (vtt) Interlocked.Increment(ref SubtitleVttRequests);
                // Counts fetches of any id outside 91, 92, 96 and 98.
                if (id is not (91 or 92 or 96 or 98)) Interlocked.Increment(ref ForeignSubtitleRequests);
                if (!uri.Query.Contains("library_view_id=3") || !uri.Query.Contains("view_item_id=41")
                    || !uri.Query.Contains("playback_context_token=fixture-context-zero")) ScopeBad = true;
                // The counters and scope check run before the gate and the failure modes, so
                // rejected or stalled fetches are still counted.
                if (SubtitleGate is not null) await SubtitleGate.Task.WaitAsync(timeout.Token);
                if (SubtitleStatus > 0) { await Reply(stream, [], status: SubtitleStatus, ct: timeout.Token); return; }
                if (SubtitleBodyMode == 2)
                {
                    // Honest oversize: the declared length alone exceeds the raw
                    // cap, so the reader rejects at the boundary without
                    // accumulating the body.
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(
                        "HTTP/1.1 200 OK\r\nContent-Length: 4194305"
                        + "\r\nContent-Type: text/plain\r\nConnection: close\r\n\r\n"), timeout.Token);
                    return;
                }
                if (id is 96 or 97 or 98)
                {
                    // Ids 96, 97 and 98 return the ASS fixture. Only 98 uses the English dialogue
                    // text.
                    byte[] ass = Shell.AssFixture(id == 98 ? "English dialogue" : "가나다라마바사아자차카타파하가나다라마바사");
                    await Reply(stream, ass, "text/x-ssa", ct: timeout.Token); return;
                }
                // Body mode 1 replaces only SRT bodies. VTT bodies always stay UTF-8 and embed the
                // id so tests can tell tracks apart.
                byte[] bytes = SubtitleBodyMode == 1 && !vtt
                    ? [0xc7, 0xd1, 0xb1, 0xdb]
                    : Encoding.UTF8.GetBytes((vtt
                        ? "WEBVTT\n\n00:00:00.000 --> 00:00:24.000\n한국어 변환 자막 확인 " + id + "\n"
                        : "1\n00:00:00,000 --> 00:00:24,000\n한국어 외부 자막 확인 " + id + "\n"));
                await Reply(stream, bytes, vtt ? "text/vtt" : "application/x-subrip", ct: timeout.Token);
                return;
            }
            // GET returns a fixed one-item progress list. Every other method on this path is
            // treated as a progress report.
            if (uri.AbsolutePath == "/playback/progress" && first[0] == "GET")
            {
                await Reply(stream, Json(new { items = new[] { new { metadata_item_id = 5, position_ms = 5000, completed = false } } }), ct: timeout.Token);
                return;
            }
            if (uri.AbsolutePath == "/playback/progress")
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (CatalogRules.Number(root, "part_id") != 7 || CatalogRules.Number(root, "library_view_id") != 3 || CatalogRules.Number(root, "view_item_id") != 41) ScopeBad = true;
                // Injected failures are answered after the scope check and before recording, so
                // only successful reports appear in ProgressStates and ProgressPositions.
                if (ProgressFailures.TryDequeue(out int failure))
                {
                    if (failure != 0)
                        await Reply(stream, Json(new { }), status: failure, ct: timeout.Token);
                    return;
                }
                // ProgressDelay delays recording and the acknowledgement, so tests can overlap
                // several reports.
                if (ProgressDelay > 0) await Task.Delay(ProgressDelay, timeout.Token);
                lock (ProgressStates)
                {
                    // A missing state is stored as "" and a missing position as -1, so the two
                    // lists stay the same length.
                    ProgressStates.Add(CatalogRules.String(root, "state") ?? "");
                    ProgressPositions.Add(CatalogRules.Number(root, "position_ms") ?? -1);
                }
                // The acknowledgement echoes the reported position and state. MismatchAck names
                // part 8, which does not match the part that was reported.
                await Reply(stream, Json(new { part_id = MismatchAck ? 8 : 7, library_view_id = 3, view_item_id = 41, position_ms = CatalogRules.Number(root, "position_ms") ?? 0, state = CatalogRules.String(root, "state") }), ct: timeout.Token);
                return;
            }
            if (uri.AbsolutePath == "/stream-ticket/7")
            {
                // Splits the query into unescaped name/value pairs, and a name without "=" maps to
                // "".
                var q = uri.Query.TrimStart('?').Split('&').Select(v => v.Split('=', 2))
                    .ToDictionary(v => Uri.UnescapeDataString(v[0]), v => v.Length > 1 ? Uri.UnescapeDataString(v[1]) : "");
                TicketContext = q.GetValueOrDefault("playback_context_token", "");
                // The ticket request must name view 3 and item 41 and must not also carry
                // library_section_id.
                if (q.GetValueOrDefault("library_view_id") != "3" || q.GetValueOrDefault("view_item_id") != "41" || q.ContainsKey("library_section_id")) ScopeBad = true;
                await Reply(stream, Json(new { ticket = "fixture-ticket" }), ct: timeout.Token);
                return;
            }
            if (uri.AbsolutePath == "/refresh")
            {
                // Refresh always returns generation "two", which is ready and points at
                // /media?g=two.
                await Reply(stream, Json(Source("two")), ct: timeout.Token);
                return;
            }
            await Reply(stream, [], status: 404, ct: timeout.Token);
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
        catch (WebSocketException) { }
        finally { clients.TryRemove(client, out _); client.Dispose(); }
    }

    /// <summary>
    /// Expects each message in a single receive of at most 65,536 bytes, and otherwise throws
    /// InvalidDataException. A close frame returns an empty array, which ends the control loop.
    /// </summary>
    internal static async Task<byte[]> Read(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[65536];
        var result = await ws.ReceiveAsync(buffer, ct);
        if (result.MessageType == WebSocketMessageType.Close) return [];
        if (!result.EndOfMessage) throw new InvalidDataException();
        return buffer[..result.Count];
    }

    /// <summary>
    /// Releases every cloud-source handler waiting on cloudReady, including ones that connect
    /// later. Repeated calls have no effect.
    /// </summary>
    internal void CompleteCloud() => cloudReady.TrySetResult();

    /// <summary>
    /// Throws InvalidOperationException when no control socket has connected yet.
    /// </summary>
    internal async Task ForceStop(string message = "  SD 시험 ")
    {
        if (control is null) throw new InvalidOperationException();
        await control.SendAsync(Json(new { type = "force_stop", message }), WebSocketMessageType.Text, true, stop.Token);
    }

    /// <summary>
    /// Cancelling first ends the accept loop and all waits. Stopping the listener and disposing the
    /// clients breaks reads and writes that are already blocked. Workers get up to 3 seconds, and
    /// their exceptions and any timeout are ignored. The token source is disposed only after that,
    /// because the workers still use its token.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        listener.Stop();
        foreach (var client in clients.Keys)
            client.Dispose();
        await accept;
        Task[] pending;
        lock (workers) pending = workers.ToArray();
        try { await Task.WhenAll(pending).WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
        stop.Dispose();
    }
}
