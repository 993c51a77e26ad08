/*
 * Plays one on-demand title end to end. StartCore gets a direct-play decision from the server, or
 * reuses a prepared one. Load then plays the returned source through a local VodRelay in a
 * VodNative player bound to the view's swap chain, and a 250 ms UI timer starts. Each Tick samples
 * player properties, sends progress through VodProgress and the control socket, schedules ticket
 * refreshes and proxy touches, and sends failures to PlaybackEnded, Reconnect or Fail. The load
 * semaphore keeps Load and EndCore from overlapping, and loadAttempt makes an older in-flight load
 * return once a newer load or the end begins. End runs once and releases the player, the relay and
 * the HTTP client.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Windows.Foundation;

namespace Norrevel.Windows.Dev;

internal sealed partial class VodSession {
    /// <summary>
    /// When set, StartCore loads this source directly without a decision request, and Emit never
    /// reports progress.
    /// </summary>
    private readonly VodSource? preview;
    private readonly HttpClient api;
    private readonly VodCanvas view;
    private readonly string device, session;
    /// <summary>
    /// These ids go into the decision and progress payloads; ReportHttp only counts an
    /// acknowledgement that echoes part, library and item back.
    /// </summary>
    private readonly long part, library, item, metadata;
    /// <summary>
    /// Checked by Current and at the start of every Tick; once it returns false, Tick fails the
    /// session with "access-changed".
    /// </summary>
    private readonly Func<bool> allowed;
    private readonly bool silent;
    private readonly bool controlEnabled;
    /// <summary>
    /// Cancelled only by EndCore. Its token is the default for loads, seeks and HTTP calls, and
    /// once it is cancelled Current stays false.
    /// </summary>
    private readonly CancellationTokenSource activity = new();
    /// <summary>
    /// Single-slot gate: Load holds it for the whole swap and EndCore holds it for teardown, so the
    /// player, bridge and relay are never replaced by two callers at once.
    /// </summary>
    private readonly SemaphoreSlim load = new(1);
    private readonly VodProgress progress;
    /// <summary>
    /// Serialises WebSocket sends because a ClientWebSocket allows only one send at a time; a
    /// sender that cannot enter within 2 seconds drops its snapshot.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1);
    private readonly VodClock clock = new();
    private readonly DispatcherQueueTimer timer;
    private readonly string engine;
    private Task? controlTask, cloudTask;
    private ClientWebSocket? socket;
    private CancellationTokenSource? reconnectActivity;
    /// <summary>
    /// Each Load and EndCore increments loadAttempt; a load whose captured attempt no longer
    /// matches stops polling and returns. report is the rising sequence number stamped on every
    /// Snapshot.
    /// </summary>
    private long loadAttempt, socketEpoch, report;
    private VodNative? native;
    private Task<VodNative>? warming;
    private VodPanel? bridge;
    private VodRelay? relay;
    private VodSource? source;
    private string? context, ticketEndpoint, updates;
    /// <summary>
    /// MaxValue means no refresh is scheduled. lastProxyTouch starts at construction, so the first
    /// proxy touch happens ten minutes into playback.
    /// </summary>
    private DateTime refreshAt = DateTime.MaxValue, lastReport = DateTime.MinValue, lastProxyTouch = DateTime.UtcNow;
    private double subtitleScale = 1, volume = 100, speed = 1;
    private double subtitleDelay;
    /// <summary>
    /// recovering blocks pause, seek and Tick sampling while Reconnect or Fallback replaces the
    /// source. destroyingNative keeps Ended false while the player's Dispose is still running.
    /// </summary>
    private bool ending, ready, ticking, recovering, destroyingNative, reconnecting;
    private int reconnectStatus;
    /// <summary>
    /// Failure holds the last reason given to Fail, or one set directly by StartCore or EndCore; it
    /// stays empty while nothing has failed.
    /// </summary>
    internal string Failure = "", StopMessage = Norrevel.Windows.Dev.VodSession.ForceStopText;
    internal string SubtitleFailure = "";
    internal bool UserPaused;
    internal bool Variety;
    private const int VarietyPosition = 18;
    private const string ReconnectStatus = "연결이 끊겨 다시 연결하고 있습니다…";
    /// <summary>
    /// Null forces the next SubtitleControls call to send sub-pos again; Load resets it after every
    /// new source.
    /// </summary>
    private bool? controlsRaised;
    private int subtitlePositionApplied;
    private VodTrack? reconnectAudio;
    /// <summary>
    /// These defaults are used until Preferences supplies the viewer's stored settings.
    /// </summary>
    private PlayerPreference preference = new(1, 0, 1, 10, 10, 10, false, false, false, true, "white", false, 0, 100, true, false, false, false, 100, 0, "", "", false);
    private double position, duration;
    private bool paused;
    private VodTrack[] tracks = [];
    private ServerSubtitle? subtitleDefault;
    private ServerSubtitle[] subtitleCatalog = [];
    /// <summary>
    /// The latest subtitle synchronisation or selection task, exposed as SubtitlesSettled; it
    /// starts completed so awaiting it before any load returns at once.
    /// </summary>
    private Task subtitleSettling = Task.CompletedTask;
    private Task<ServerSubtitle[]>? subtitleCatalogTask, subtitleProbeTask;
    private CancellationTokenSource? subtitleSelection;
    private SubtitleMemory? subtitleMemory;
    private VodTrack? subtitleUserChoice;
    private bool subtitleUserSet;
    private long subtitleRevision;
    internal int SubtitleFetches;
    /// <summary>
    /// Seconds to wait before each reconnect attempt. The array length is also the attempt limit:
    /// after the third failed attempt with the network present, ReconnectAfterFailure gives up with
    /// "network".
    /// </summary>
    private static readonly int[] ReconnectDelays = [2, 5, 10];
    /// <summary>
    /// Total offline time one reconnect tolerates, counted across every wait inside that reconnect.
    /// </summary>
    private static readonly TimeSpan NetworkWaitLimit = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan NetworkPollInterval = TimeSpan.FromSeconds(2);
    private Uri? reconnectNetworkProbe;
    /// <summary>
    /// No byte-order mark, and invalid bytes throw, which lets ReadExternalSubtitle detect files
    /// that are not UTF-8.
    /// </summary>
    private static readonly UTF8Encoding SubtitleUtf8 = new(false, true);
    internal Action<double, double, bool>? PlaybackUpdated;
    internal double DecisionMs, ResumeMs, NativeInitMs, MediaReadyMs, LastSeekMs;
    internal Action? Sampled, PreparedEnded;
    internal Func<bool>? HandleEnd;
    internal Action<string>? StopRequested;
    internal int Loads, SourceChanges, HttpAcknowledgements, ControlConnections, PromotionRollbacks;
    internal const string ForceStopText = "서버에서 재생을 종료했습니다.";
    private Task? endTask;
    internal double SourceFirstResponseMs => relay?.FirstResponseMs ?? 0;
    internal long RelayedBytes => relay?.Bytes ?? 0;
    /// <summary>
    /// While controls are shown, subtitles take the smaller sub-pos of view.SubtitlePosition and
    /// SubtitleBase, which puts them higher on screen; otherwise they return to SubtitleBase. For
    /// example, base 95 and view position 80 give 80 while controls are up. With a player and no
    /// change, nothing is sent.
    /// </summary>
    internal void SubtitleControls()
    {
        var raised = view.ControlsVisible;
        var position = raised ? Math.Min(view.SubtitlePosition, SubtitleBase) : SubtitleBase;
        if (native is not null && controlsRaised == raised && subtitlePositionApplied == position) return;
        controlsRaised = raised;
        subtitlePositionApplied = position;
        ReviewTrace.Write("subtitle-controls", new { shown = raised, position });
        native?.Queue("set", "sub-pos", position.ToString(CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// The clamped value is kept so Load can apply it again to a newly started player.
    /// </summary>
    internal void Volume(double value)
    {
        volume = Math.Clamp(value, 0, 100);
        native?.Queue("set", "volume", volume.ToString(CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// Values are stored even without a player so Load and Preferences can reapply them; they are
    /// passed through without range checks.
    /// </summary>
    internal void SubtitleStyle(double scale, double delay)
    {
        subtitleScale = scale;
        subtitleDelay = delay;
        if (native is null) return;
        native.Queue("set", "sub-scale", scale.ToString(CultureInfo.InvariantCulture));
        native.Queue("set", "sub-delay", delay.ToString(CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// Throws until a source and relay exist. It times the source URL with its own headers, then
    /// the relay URL without them, one after the other.
    /// </summary>
    internal async Task<object> MeasureTransport() {
        if (source is null || relay is null) throw new InvalidOperationException();
        var original = await Measure(source.Uri, true);
        var relayed = await Measure(new(relay.Url), false);
        return new { original, relayed,
            scope = "same issued source; sequential bounded 64KiB reads, no API credentials passed to mpv" };
    }
    internal bool NextPrepared => prepared is not null;
    /// <summary>
    /// For a decision returning 403, the body is read early so that a detail containing the
    /// concurrent-stream phrase becomes a StreamLimitException. Unparsable or oversized bodies fall
    /// through to EnsureSuccessStatusCode, which throws a plain HttpRequestException.
    /// </summary>
    internal static async Task<JsonDocument> ReadResponse(HttpResponseMessage response, CancellationToken ct, bool decision) {
        if (decision && response.StatusCode == HttpStatusCode.Forbidden) {
            try {
                using var body = await ReadBody(response, ct);
                var detail = body.RootElement.ValueKind == JsonValueKind.Object
                    ? CatalogRules.String(body.RootElement, "detail") : null;
                if (detail?.Contains("동시 스트림", StringComparison.Ordinal) == true)
                    throw new StreamLimitException(detail);
            } catch (JsonException) {
            } catch (InvalidDataException) {
            }
        }
        response.EnsureSuccessStatusCode();
        return await ReadBody(response, ct);
    }
    /// <summary>
    /// It derives from HttpRequestException with status Forbidden, so handlers catching HTTP errors
    /// also see it, with its status.
    /// </summary>
    internal sealed class StreamLimitException(string message) : HttpRequestException(message, null, HttpStatusCode.Forbidden);
    /// <summary>
    /// The body is buffered whole; anything over 1 MiB (1,048,576 bytes) is rejected before
    /// parsing.
    /// </summary>
    static async Task<JsonDocument> ReadBody(HttpResponseMessage response, CancellationToken ct) {
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        if (bytes.Length > 1_048_576) throw new InvalidDataException();
        return JsonDocument.Parse(bytes);
    }
    private VodPrepared? prepared;
    /// <summary>
    /// With a prepared decision, a failed start may only mean its credentials expired. The status
    /// comes from the exception or, failing that, from a one-byte probe. On 401, 403 or 410 the
    /// prepared decision is dropped and StartCore runs once more with a fresh decision; that retry
    /// is not caught again. Any other error is rethrown.
    /// </summary>
    private async Task StartPrepared() {
        try { await StartCore(); }
        catch (Exception error) when (prepared is not null && Current) {
            var status = (error as HttpRequestException)?.StatusCode;
            // The probe goes through the api client and its default headers, so it is only made
            // when the source shares the API's host.
            if (status is null && source?.Uri.Authority == api.BaseAddress!.Authority) {
                using var probe = new HttpRequestMessage(HttpMethod.Get, source.Uri);
                foreach (var item in source.Headers) probe.Headers.TryAddWithoutValidation(item.Key, item.Value);
                probe.Headers.Range = new RangeHeaderValue(0, 0);
                using var answer = await api.SendAsync(probe, HttpCompletionOption.ResponseHeadersRead, activity.Token);
                status = answer.StatusCode;
            }
            if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.Gone) {
                prepared = null;
                await StartCore();
            } else throw;
        }
    }
    /// <summary>
    /// Only the decision path gets the stream-limit inspection in ReadResponse.
    /// </summary>
    private async Task<JsonDocument> Post(string path, object value, CancellationToken ct) {
        var uri = VodSource.SafeUri(api.BaseAddress!, path, true);
        using var body = Json(value);
        using var response = await api.PostAsync(uri, body, ct);
        return await ReadResponse(response, ct, path == "playback/decision");
    }
    /// <summary>
    /// Converts seconds to whole milliseconds and numbers each snapshot, e.g. position 12.3456
    /// becomes 12345. A negative position becomes 0, and an unknown duration becomes null.
    /// </summary>
    private Snapshot Snapshot(string state)
        => new(++report, session, part, library, item,
            (long)Math.Max(0, position * 1000), duration > 0 ? (long)(duration * 1000) : null,
            clock.Watched, state);
    /// <summary>
    /// Nothing is sent for previews, after ending begins or before the first successful load.
    /// Delivery and retry belong to progress.Submit, and the socket copy is sent without awaiting.
    /// </summary>
    private void Emit(bool sendNow = false) {
        if (preview is not null) return;
        if (!Current || !ready) return;
        lastReport = DateTime.UtcNow;
        var value = Snapshot(paused ? "paused" : "playing");
        progress.Submit(value, sendNow);
        if (controlEnabled) _ = SendControl(value);
    }
    /// <summary>
    /// metadata_item_id is null when metadata is not positive. delivery_mode is cloud_direct only
    /// while the current source status is "ready".
    /// </summary>
    private Dictionary<string, object?> Payload(Snapshot value) => new() {
        ["type"] = "progress", ["part_id"] = part,
        ["metadata_item_id"] = metadata > 0 ? metadata : null,
        ["library_view_id"] = library, ["view_item_id"] = item,
        ["playback_context_token"] = context,
        ["position_ms"] = value.Position, ["duration_ms"] = value.Duration,
        ["watched_ms"] = value.Watched, ["state"] = value.State,
        ["device_id"] = device, ["device_name"] = Shell.DeviceLabel, ["client_session_id"] = session,
        ["decision"] = "direct_play",
        ["delivery_mode"] = source?.Status == "ready" ? "cloud_direct" : "server_proxy",
        ["platform"] = "general", ["player"] = "libmpv"
    };
    /// <summary>
    /// Timeouts (408), rate limits (429) and every 5xx count as retryable, e.g. 503 is true and 404
    /// is false.
    /// </summary>
    internal static bool RetryableStatus(HttpStatusCode status) =>
        status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests ||
            (int)status >= 500;
    /// <summary>
    /// Progress callback for VodProgress, limited to 7 seconds. Retryable statuses throw so the
    /// caller can retry them. Other non-OK replies, or bodies over 64 KiB, return false. An OK
    /// reply counts only when it echoes this part, library and item, with a non-negative position
    /// and a known state.
    /// </summary>
    private async Task<bool> ReportHttp(Snapshot value, CancellationToken ct) {
        using var body = Json(Payload(value));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(7));
        using var response = await api.PostAsync("playback/progress", body, timeout.Token);
        if (RetryableStatus(response.StatusCode)) throw new HttpRequestException("progress " + (int)response.StatusCode);
        var bytes = await response.Content.ReadAsByteArrayAsync(timeout.Token);
        if (bytes.Length > 65_536 || response.StatusCode != HttpStatusCode.OK) return false;
        using var result = JsonDocument.Parse(bytes);
        var root = result.RootElement;
        var ok = CatalogRules.Number(root, "part_id") == part &&
            CatalogRules.Number(root, "library_view_id") == library &&
            CatalogRules.Number(root, "view_item_id") == item &&
            (CatalogRules.Number(root, "position_ms") is >= 0L) &&
            CatalogRules.String(root, "state") is "playing" or "paused" or "stopped" or "completed_candidate";
        if (ok) HttpAcknowledgements++;
        return ok;
    }
    private async Task SendControl(Snapshot value) {
        if (!await sendGate.WaitAsync(TimeSpan.FromSeconds(2))) return;
        try {
            // Once ending begins, only final states are sent, so a late playing or paused snapshot
            // cannot follow the stop report. Send errors are dropped.
            if (socket?.State != WebSocketState.Open || (ending && value.State is not ("stopped" or "completed_candidate"))) return;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await socket.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(Payload(value))),
                WebSocketMessageType.Text, true, timeout.Token);
        } catch {
        } finally {
            sendGate.Release();
        }
    }
    /// <summary>
    /// Paths carrying a query are rejected. https becomes wss and every other scheme becomes ws.
    /// </summary>
    private Uri WsUri(string path) {
        var uri = VodSource.SafeUri(api.BaseAddress!, path, true);
        if (uri.Query.Length > 0) throw new InvalidDataException();
        return new UriBuilder(uri) { Scheme = uri.Scheme == "https" ? "wss" : "ws" }.Uri;
    }
    /// <summary>
    /// The Authorization header is copied from the api client only when asked.
    /// CollectHttpResponseDetails keeps the handshake response available to the caller.
    /// </summary>
    private ClientWebSocket Socket(bool auth) {
        var value = new ClientWebSocket();
        value.Options.CollectHttpResponseDetails = true;
        value.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        if (auth && api.DefaultRequestHeaders.Authorization is not null)
            value.Options.SetRequestHeader("Authorization", api.DefaultRequestHeaders.Authorization.ToString());
        value.Options.SetRequestHeader("X-Device-Id", device);
        value.Options.SetRequestHeader("User-Agent", AppUpdate.UserAgent);
        value.Options.SetRequestHeader("X-Norrevel-Client", "windows");
        value.Options.SetRequestHeader("X-Norrevel-Form", DeviceForm.Current);
        return value;
    }
    /// <summary>
    /// Reassembles a fragmented text message of up to 256 KiB (262,144 bytes) before parsing. A
    /// close frame returns no message and its close status, or 1006 when none was given. Binary
    /// frames and oversized messages throw InvalidDataException.
    /// </summary>
    private static async Task<(JsonDocument? Message, int CloseStatus)> Receive(ClientWebSocket ws, CancellationToken ct) {
        var bytes = new List<byte>();
        var buffer = new byte[8192];
        WebSocketReceiveResult value;
        do {
            value = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (value.MessageType == WebSocketMessageType.Close)
                return (null, (int?)ws.CloseStatus ?? 1006);
            if (value.MessageType != WebSocketMessageType.Text || bytes.Count + value.Count > 262_144)
                throw new InvalidDataException();
            bytes.AddRange(buffer.Take(value.Count));
        } while (!value.EndOfMessage);
        return (JsonDocument.Parse(bytes.ToArray()), 0);
    }
    /// <summary>
    /// Replaces the source with a server proxy stream and keeps the current position and pause
    /// state. The ticket endpoint's own query keeps its other keys, but the context, view and
    /// section keys are replaced. For example "a=1&amp;view_item_id=9" becomes
    /// "a=1&amp;library_view_id=L&amp;view_item_id=I&amp;playback_context_token=T". Without an
    /// endpoint, the session fails with "refresh".
    /// </summary>
    internal async Task Fallback() {
        if (!Current || ticketEndpoint is null) { Fail("refresh"); return; }
        var uri = VodSource.SafeUri(api.BaseAddress!, ticketEndpoint, true);
        var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(s => Uri.UnescapeDataString(s.Split('=', 2)[0]) is not ("playback_context_token" or "library_view_id" or "view_item_id" or "library_section_id")).ToList();
        query.Add("library_view_id=" + library);
        query.Add("view_item_id=" + item);
        if (context != null) query.Add("playback_context_token=" + Uri.EscapeDataString(context));
        using var response = await api.GetAsync(new UriBuilder(uri) { Query = string.Join("&", query) }.Uri, activity.Token);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(activity.Token);
        using var ticketJson = JsonDocument.Parse(body);
        var ticket = CatalogRules.String(ticketJson.RootElement, "ticket") ?? throw new InvalidDataException();
        // The proxy source has no extra headers and a refresh interval of 0, so Load schedules no
        // refresh for it.
        var next = new VodSource(VodSource.SafeUri(api.BaseAddress!, "/stream/" + part + "?ticket=" + Uri.EscapeDataString(ticket), true),
            new Dictionary<string, string>(), "proxy", "", context, ticket, null, 0);
        if (Current) await Load(next, position, paused, true);
    }
    internal string SourceStatus => source?.Status ?? "none";
    internal bool Ready => ready;
    internal bool Ended => ending && native is null && !destroyingNative;
    internal int RelayActive => relay?.Active ?? 0;
    internal double Position => position;
    internal double Duration => duration;
    internal bool Paused => paused;
    internal bool ProgressHeld => progress.Held;
    internal long Watched => clock.Watched;
    internal VodNative? Native => native;
    /// <summary>
    /// Must be constructed on a thread that has a DispatcherQueue, because the timer comes from
    /// GetForCurrentThread. The session id comes from the prepared decision when given, otherwise
    /// from a new GUID.
    /// </summary>
    internal VodSession(HttpClient api, VodCanvas view, string device, long part, long library, long item, long metadata, ProgressScope scope, Func<bool> allowed, bool silent = false, bool controlEnabled = true, string? engine = null, string? journal = null, VodSource? preview = null, VodPrepared? prepared = null)
    { this.prepared = prepared; session = prepared?.SessionId ?? Guid.NewGuid().ToString("N"); this.preview = preview;
        this.api = api; this.view = view; this.device = device; this.part = part; this.library = library;
        this.item = item; this.metadata = metadata; this.allowed = allowed; this.silent = silent;
        this.controlEnabled = controlEnabled; this.engine = engine ?? Path.Combine(AppContext.BaseDirectory, "engine");
        progress = new(new(journal ?? Path.Combine(DevProfile.Root, "progress")), scope, ReportHttp);
        progress.Changed = ShowStatus;
        timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(250);
        // Tick guards itself with the ticking flag, so a slow tick makes later timer ticks return
        // at once rather than overlap.
        timer.Tick += async (_, _) => await Tick();
    }
    private static StringContent Json(object value) => new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, 64 characters long.
    /// </summary>
    internal static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    /// <summary>
    /// Every await in this class is followed by a check of this, because End, cancellation or lost
    /// access can happen during any wait.
    /// </summary>
    private bool Current => !ending && !activity.IsCancellationRequested && allowed();
    internal Task Start() => StartPrepared();
    private async Task StartCore() {
        if (preview is not null) {
            await Load(preview, 0, false, false);
            timer.Start();
            return;
        }
        // The native player is built on the thread pool while the decision request runs; Load
        // awaits this task instead of creating another player.
        if (native is null && warming is null)
            warming = Task.Run(() => new VodNative(engine, silent, false));
        using CancellationTokenSource? resumeScope = prepared is null && metadata > 0 ?
            CancellationTokenSource.CreateLinkedTokenSource(activity.Token) : null;
        var decisionClock = Stopwatch.StartNew();
        var pendingResume = resumeScope is null ? null : ReadResume(resumeScope.Token);
        var resume = 0d;
        try {
            using (var result = prepared is null
                ? await Post("playback/decision", new {
                    part_id = part, library_view_id = library, view_item_id = item,
                    platform = "general", client_app = "norrevel-windows",
                    device_id = device, client_session_id = session,
                    client_profile = ClientProfile.Vod }, activity.Token)
                : JsonDocument.Parse(prepared.Decision.GetRawText())) {
                DecisionMs = decisionClock.Elapsed.TotalMilliseconds; PerfTrace.Step("decision");
                if (!Current) return;
                var root = result.RootElement;
                DetailWire.Context(root, library, item);
                // The decision must name the requested part in its selected object; anything else
                // is treated as malformed.
                if (!(root.TryGetProperty("selected", out var selected) && selected.ValueKind == JsonValueKind.Object &&
                    CatalogRules.Number(selected, "part_id") == part))
                    throw new InvalidDataException();
                // Only direct play is handled; other decisions record a failure reason and abort
                // the start.
                if (CatalogRules.String(root, "decision") != "direct_play") {
                    Failure = "transcode-not-connected"; throw new NotSupportedException();
                }
                context = CatalogRules.String(root, "playback_context_token");
                if (string.IsNullOrEmpty(context)) throw new InvalidDataException();
                ticketEndpoint = CatalogRules.String(root, "ticket_endpoint");
                // The endpoint is checked now, so a bad value fails the start instead of a later
                // refresh; the built URI is discarded.
                if (ticketEndpoint != null) _ = VodSource.SafeUri(api.BaseAddress!, ticketEndpoint, true);
                BeginSubtitleCatalog(root);
                var playback = root.GetProperty("playback_source");
                source = VodSource.Parse(playback, api.BaseAddress!) with { Context = context };
                updates = CatalogRules.String(playback, "updates_url");
                if (metadata > 0) {
                    // A failure captured by the resume read is rethrown here, so a bad resume
                    // aborts the start like a bad decision.
                    var (value, restoreMs, failure) = await (pendingResume ?? ReadResume(activity.Token));
                    failure?.Throw();
                    resume = value;
                    ResumeMs = restoreMs;
                } else ResumeMs = 0;
                PerfTrace.Step("resume");
            }
        } finally {
            resumeScope?.Cancel();
        }
        if (!Current) return;
        await Load(source, resume, false, false);
        if (!Current) return;
        // The cloud watcher runs only while the server is still preparing a faster source and
        // supplied an updates URL.
        if (source.Status == "preparing" && updates != null) cloudTask = WatchCloud(updates);
        if (controlEnabled) controlTask = ControlLoop();
        timer.Start();
        Emit();
    }
    /// <summary>
    /// Pauses and marks the session not ready, then tells the owner through StopRequested. Teardown
    /// is left to End. Later calls overwrite the reason until ending begins.
    /// </summary>
    private void Fail(string reason) {
        if (ending) return;
        Failure = reason;
        ready = false;
        clock.Discontinuity();
        try { native?.Command("set", "pause", "yes"); } catch { }
        StopRequested?.Invoke(reason);
    }
    /// <summary>
    /// The first call's task is cached, so repeated calls share it and any later state argument is
    /// ignored.
    /// </summary>
    internal Task End(string state = "stopped") => endTask ??= EndCore(state);
    /// <summary>
    /// Ending is set first so Current turns false. The final snapshot is sent before activity is
    /// cancelled, so it can still be delivered. Incrementing loadAttempt makes any in-flight Load
    /// return, and teardown waits for the load gate.
    /// </summary>
    private async Task EndCore(string state) {
        if (ending) return;
        PreparedEnded?.Invoke();
        ending = true;
        reconnectActivity?.Cancel();
        timer.Stop();
        clock.Discontinuity();
        try { native?.Command("set", "pause", "yes"); } catch { }
        // Any state other than stopped or completed_candidate is reported as stopped.
        var value = Snapshot(state is "stopped" or "completed_candidate" ? state : "stopped");
        // Without a context the decision never succeeded, so there is no server-side session to
        // finish.
        var finishing = context is null ? Task.CompletedTask : progress.Finish(value);
        if (context != null) await SendControl(value);
        activity.Cancel();
        Interlocked.Increment(ref loadAttempt);
        try {
            await load.WaitAsync();
            try {
                if (subtitleMemory is not null) await subtitleMemory.DisposeAsync();
                subtitleMemory = null;
                relay?.Cancel();
                var oldBridge = bridge;
                bridge = null;
                // The bridge is detached from the swap chain and disposed before the player that
                // owns that swap chain is destroyed.
                try { oldBridge?.Set(IntPtr.Zero); } finally { oldBridge?.Dispose(); }
                var loading = warming;
                if (loading is not null) {
                    warming = null;
                    // A warmed player that Load never adopted is disposed too; its startup or
                    // disposal errors are ignored.
                    try { await Task.Run((await loading).Dispose); } catch { }
                }
                var player = native;
                native = null;
                if (player is not null) {
                    destroyingNative = true;
                    try { await Task.Run(player.Dispose); } finally { destroyingNative = false; }
                }
                if (relay is not null) await relay.DisposeAsync();
                relay = null;
            } finally { load.Release(); }
        } catch { Failure = "cleanup"; }
        await finishing;
        // The control and cloud loops get up to 2 seconds each to stop after cancellation; errors
        // and timeouts are ignored.
        foreach (var task in new[] { controlTask, cloudTask }.Where(x => x is not null))
            try { await task!.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        // The session owns the api client, so nothing may use it after End.
        api.Dispose();
        ready = false;
    }
    /// <summary>
    /// Reads libmpv's track list and keeps audio and subtitle entries that have a numeric id; a
    /// count outside 0 to 256 yields no tracks. Channel counts map to layouts, e.g. 6 becomes
    /// "5.1", and an unlisted count such as 3 gets a "channels" suffix.
    /// </summary>
    internal static VodTrack[] ReadTracks(VodNative player) {
        if (!int.TryParse(player.Read("track-list/count"), out var count) || count is < 0 or > 256) return [];
        var result = new List<VodTrack>();
        for (var index = 0; index < count; index++) {
            var prefix = "track-list/" + index + "/";
            var type = player.Read(prefix + "type") ?? "";
            if (type is "audio" or "sub" && int.TryParse(player.Read(prefix + "id"), out var id))
                result.Add(new(id, type, player.Read(prefix + "lang") ?? "",
                    player.Read(prefix + "title") ?? "", player.Read(prefix + "codec") ?? "",
                    int.TryParse(player.Read(prefix + "ff-index"), out var ff) ? ff : null,
                    player.Read(prefix + "external") == "yes", null, false,
                    player.Read(prefix + "default") == "yes", player.Read(prefix + "forced") == "yes",
                    player.Read(prefix + "hearing-impaired") == "yes",
                    player.Read(prefix + "demux-channel-count") is string channels && int.TryParse(channels, out var channelCount) ?
                        (channelCount switch { 1 => "1.0", 2 => "2.0", 6 => "5.1", 8 => "7.1", _ => channelCount + "채널" }) : ""));
        }
        return result.ToArray();
    }
    /// <summary>
    /// Null for a missing, unparsable, non-finite or negative value, so callers can keep their
    /// previous value.
    /// </summary>
    private double? MaybeNumber(string property) =>
        double.TryParse(native?.Read(property), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
            double.IsFinite(value) && value >= 0 ? value : null;
    /// <summary>
    /// Returns 0 on any read or parse failure, and negative values pass through.
    /// </summary>
    private double Number(string property) =>
        double.TryParse(native?.Read(property), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
            double.IsFinite(value) ? value : 0;
    /// <summary>
    /// Swaps in a source and waits up to 20 seconds for a rendered first frame. The position is
    /// clamped and corrected, audio, subtitles and settings are restored, and the new relay becomes
    /// current. Callers on reconnect pass a shorter token. When a newer attempt or End starts, it
    /// returns quietly. On failure the new relay is disposed and the previous relay stays in place.
    /// </summary>
    internal async Task Load(VodSource next, double start, bool pause, bool swapping, CancellationToken? cancellation = null) {
        CancellationToken token = cancellation ?? activity.Token;
        await load.WaitAsync(token);
        var attempt = ++loadAttempt;
        // The relay for the new source exists before the player changes; the finally disposes it
        // unless it was promoted to current.
        VodRelay? nextRelay = new(next);
        try {
            if (!Current) return;
            ready = false;
            clock.Discontinuity();
            view.Waiting(reconnecting || !pause);
            view.Status.Text = reconnecting ? ReconnectStatus :
                swapping ? "같은 위치에서 연결을 갱신하고 있습니다…" : "영상을 준비하고 있습니다…";
            // The audio track is noted before reloading so the same language can be picked again.
            // During reconnect, the track Reconnect captured earlier is used instead.
            var audio = reconnecting ? reconnectAudio :
                tracks.FirstOrDefault(x => x.Type == "audio" && x.Id.ToString() == native?.Read("aid"));
            if (native is null) {
                var init = Stopwatch.StartNew();
                VodNative startup;
                if (warming is not null) startup = await warming;
                else startup = new(engine, silent, false);
                native = startup;
                warming = null;
                bridge = new(view.Video);
                NativeInitMs = init.Elapsed.TotalMilliseconds; PerfTrace.Step("native-init");
            } else native.Command("set", "pause", "yes");
            // Subtitles stay off until ApplyInitialSubtitles decides, so a stale track never shows
            // on the new file.
            native.Command("set", "sid", "no");
            native.Command("set", "secondary-sid", "no");
            Resize();
            // The old picture is detached until the new file reports a valid swap chain.
            bridge.Set(IntPtr.Zero);
            // Loaded is a counter, so readiness is judged by its growth past this baseline rather
            // than by its value.
            var loadedBefore = native.Loaded;
            var mediaClock = Stopwatch.StartNew();
            var offset = Math.Max(0d, start);
            // Starting at the offset avoids playing from zero first; "0.###" keeps three decimals,
            // e.g. 83.12345 becomes "83.123".
            if (offset > 0)
                native.Command("loadfile", nextRelay.Url, "replace", "-1", "start=" + offset.ToString("0.###", CultureInfo.InvariantCulture));
            else native.Command("loadfile", nextRelay.Url, "replace");
            Loads++;
            var deadline = DateTime.UtcNow.AddSeconds(20);
            var loaded = false;
            while (DateTime.UtcNow < deadline) {
                token.ThrowIfCancellationRequested();
                if (!Current || attempt != loadAttempt) return;
                // A negative end error from the player aborts the load as an I/O failure, which
                // Reconnect and StartCore treat as a media failure.
                if (native.PollEndError() is < 0) throw new IOException();
                bool ready = native.Loaded > loadedBefore;
                if (ready) {
                    // These are synchronous libmpv property reads; run them off the UI thread.
                    // Cancellation still gates the apply.
                    var player = native;
                    var handle = await Task.Run(() => {
                        var value = player.Read("display-swapchain");
                        // Ready means a nonzero swap-chain handle, a positive finite duration and
                        // no seek in progress.
                        return value is not null && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var handleValue) && handleValue != 0 &&
                            double.TryParse(player.Read("duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out var dur) &&
                            double.IsFinite(dur) && dur > 0 && player.Read("seeking") != "yes"
                            ? handleValue : 0L;
                    }, token);
                    token.ThrowIfCancellationRequested();
                    // Another load or End may have begun during the off-thread read, so the result
                    // is dropped in that case.
                    if (!Current || attempt != loadAttempt) return;
                    if (handle != 0) { bridge.Set(new(handle)); loaded = true; break; }
                }
                await Task.Delay(25, token);
            }
            MediaReadyMs = mediaClock.Elapsed.TotalMilliseconds; PerfTrace.Step("media-ready");
            if (!loaded) throw new TimeoutException();
            duration = Number("duration");
            // Stays 0.2 seconds inside the end so the player is not placed at end of file, e.g.
            // duration 100 and start 150 give 99.8.
            position = Math.Clamp(start, 0, Math.Max(0, duration - .2));
            // An exact seek is sent only when the player's own position is more than 3 seconds
            // from the target.
            if (position > 0 && Math.Abs((MaybeNumber("time-pos") ?? 0) - position) > 3) {
                native.Command("seek", position.ToString(CultureInfo.InvariantCulture), "absolute+exact");
                await WaitSeek(token); PerfTrace.Step("resume-seek");
            }
            tracks = ReadTracks(native);
            // The match uses Same because track ids can differ between sources; if no track
            // matches, the player's default stays.
            if (audio is not null) {
                var match = tracks.FirstOrDefault(x => x.Same(audio));
                if (match is not null) native.Command("set", "aid", match.Id.ToString());
            }
            ApplyInitialSubtitles(native);
            SubtitleStyle(subtitleScale, subtitleDelay);
            native.Command("set", "volume", volume.ToString(CultureInfo.InvariantCulture));
            native.Command("set", "speed", speed.ToString(CultureInfo.InvariantCulture));
            ApplyEngine(native);
            Resize();
            native.Command("set", "pause", pause ? "yes" : "no");
            paused = pause;
            // Promotion: nextRelay is cleared so the finally will not dispose the relay now in
            // use, and the old relay is disposed last. The context changes only when the new
            // source carries one.
            var old = relay; relay = nextRelay; nextRelay = null; source = next; context = next.Context ?? context;
            SourceChanges += swapping ? 1 : 0;
            // Only "ready" sources with a positive RefreshAfter are refreshed, at least 10 seconds
            // out, e.g. 4 gives 10 seconds and 300 gives 300.
            refreshAt = next.Status == "ready" && next.RefreshAfter > 0
                ? DateTime.UtcNow.AddSeconds(Math.Max(10, next.RefreshAfter)) : DateTime.MaxValue;
            controlsRaised = null;
            ready = true;
            view.Tracks(tracks, native);
            view.Update(position, duration, paused, 0);
            ShowStatus();
            // Subtitle synchronisation continues in the background, tied to this attempt so a
            // later load can outdate it.
            subtitleSettling = SynchronizeSubtitles(native, attempt);
            if (old is not null) await old.DisposeAsync();
        } catch {
            // On a failed reconnect load, the relay's status and connection outcome are kept for
            // ReconnectAfterFailure and the next network probe.
            if (reconnecting && nextRelay != null) {
                reconnectStatus = nextRelay.LastStatus;
                if (nextRelay.ConnectionFailed) reconnectNetworkProbe = next.Uri;
            }
            throw;
        } finally {
            try { if (nextRelay is not null) await nextRelay.DisposeAsync(); } finally { load.Release(); }
        }
    }
    /// <summary>
    /// The first 50 ms give the player time to report seeking. After that it polls every 25 ms and
    /// throws a timeout after 5 seconds.
    /// </summary>
    private async Task WaitSeek(CancellationToken? cancellation = null) {
        CancellationToken token = cancellation ?? activity.Token;
        var end = DateTime.UtcNow.AddSeconds(5);
        await Task.Delay(50, token);
        while (native?.Read("seeking") == "yes") {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            native.PollEndError();
            await Task.Delay(25, token);
        }
    }
    /// <summary>
    /// Sizes the composition in physical pixels, clamped to 64..7680 by 64..4320, e.g. 1280x720 at
    /// scale 1.5 gives 1920x1080.
    /// </summary>
    internal void Resize() {
        if (native is null) return;
        var scale = view.XamlRoot?.RasterizationScale ?? 1;
        var width = (int)Math.Clamp(view.Video.ActualWidth * scale, 64, 7680);
        var height = (int)Math.Clamp(view.Video.ActualHeight * scale, 64, 4320);
        native.Command("set", "d3d11-composition-size", width + "x" + height);
        ReviewTrace.Write("video-surface", new { width, height, layout = view.ReviewFacts });
    }
    /// <summary>
    /// Ignored while not ready or recovering. Resuming a ready source after refreshAt triggers a
    /// refresh without waiting for it.
    /// </summary>
    internal void TogglePause() {
        if (!Current || !ready || native is null || recovering) return;
        clock.Discontinuity();
        paused = !paused;
        UserPaused = paused;
        native.Command("set", "pause", paused ? "yes" : "no");
        view.Update(position, duration, paused, 0);
        Emit();
        if (!paused && source?.Status == "ready" && DateTime.UtcNow >= refreshAt) _ = Refresh("resume");
    }
    /// <summary>
    /// ready is false during the seek so Tick does not overwrite the target position. Cancellation
    /// is silent, and any other error fails with "seek".
    /// </summary>
    internal async Task Seek(double seconds) {
        if (!Current || !ready || native is null || recovering) return;
        ready = false; clock.Discontinuity(); var seekClock = Stopwatch.StartNew();
        try {
            position = Math.Clamp(seconds, 0, Math.Max(0, duration - .2));
            native.Command("seek", position.ToString(CultureInfo.InvariantCulture), "absolute+exact");
            await WaitSeek(); LastSeekMs = seekClock.Elapsed.TotalMilliseconds;
            if (Current) { ready = true; view.Update(position, duration, paused, 0); Emit(); }
        } catch (OperationCanceledException) {
        } catch { Fail("seek"); }
    }
    /// <summary>
    /// Subtitle choices go through SelectSubtitle; an audio choice is applied only if it is one of
    /// the current tracks.
    /// </summary>
    internal void Track(VodTrack value) {
        if (!Current || !ready || native is null) return;
        if (value.Type == "sub") { SelectSubtitle(value); return; }
        if (value.Type == "audio" && tracks.Contains(value)) native.Command("set", "aid", value.Id.ToString());
    }
    /// <summary>
    /// The speed is stored even without a player, so Load applies it to the next one; there is no
    /// range check.
    /// </summary>
    internal void Speed(double value)
    {
        if (!Current) return;
        clock.Discontinuity(); speed = value;
        if (native != null) native.Command("set", "speed", value.ToString(CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// Runs every 250 ms on the UI thread. It samples the player, decides whether playback ended or
    /// needs recovery, updates the view and clock, and triggers periodic reporting, refresh and
    /// proxy touches. Any unexpected error fails with "playback".
    /// </summary>
    private async Task Tick() {
        if (ticking || ending) return;
        ticking = true;
        try {
            if (!allowed()) { Fail("access-changed"); return; }
            if (!ready || native is null || recovering) return;
            var engineError = native.PollEndError();
            var eof = native.Read("eof-reached") == "yes";
            // After an engine error or end of file the reported time may be wrong, so the last
            // good position is kept for reconnect or completion.
            if (engineError is null or >= 0 && !eof) position = MaybeNumber("time-pos") ?? position;
            duration = MaybeNumber("duration") ?? duration;
            if (await PlaybackEnded(engineError, eof)) return;
            paused = native.Read("pause") == "yes";
            // Only real playback counts as playing: not paused, buffering, seeking or idle.
            // clock.Sample relies on this for watched time.
            var playing = !paused && native.Read("paused-for-cache") != "yes" && native.Read("seeking") != "yes" && native.Read("core-idle") != "yes";
            SubtitleControls(); view.Muted(native.Read("mute") == "yes"); clock.Sample(playing);
            view.Waiting(!paused && !playing); if (playing) PerfTrace.Shown("first-frame");
            view.Update(position, duration, paused, Number("demuxer-cache-time"));
            PlaybackUpdated?.Invoke(position, duration, paused);
            Sampled?.Invoke();
            // Reports at least every 5 seconds while playing or paused.
            if (DateTime.UtcNow - lastReport >= TimeSpan.FromSeconds(5)) Emit();
            // A refresh ends this tick, so the proxy touch waits for a later one.
            if (DateTime.UtcNow >= refreshAt && source?.Status == "ready") { await Refresh("scheduled"); return; }
            // Proxy and preparing sources are touched every 10 minutes with a one-byte request
            // that checks access.
            if (source?.Status is "proxy" or "preparing" && DateTime.UtcNow - lastProxyTouch > TimeSpan.FromMinutes(10)) { lastProxyTouch = DateTime.UtcNow; await TouchProxy(); }
        } catch (OperationCanceledException) { } catch { Fail("playback"); } finally { ticking = false; }
    }

    /// <summary>
    /// Variety content uses the fixed position 18 instead of the viewer's preference.
    /// </summary>
    internal int SubtitleBase => Variety ? VarietyPosition : preference.SubtitlePosition;
    /// <summary>
    /// Volume and speed from preferences are adopted only before a player exists; after that they
    /// change only through Volume and Speed.
    /// </summary>
    internal void Preferences(PlayerPreference value) {
        preference = value;
        subtitleScale = value.SubtitleScale;
        subtitleDelay = value.Delay;
        if (native is null) { volume = value.Volume; speed = value.Speed; return; }
        SubtitleStyle(subtitleScale, subtitleDelay); ApplyEngine(native); SubtitleControls();
    }
    /// <summary>
    /// Queues the viewer's rendering and audio preferences on the player. The background alpha is
    /// the percentage times 2.55 in hex, e.g. 50 rounds to 128, giving "#80000000". Audio delay
    /// goes from milliseconds to seconds. The final reset makes SubtitleControls send sub-pos
    /// again.
    /// </summary>
    private void ApplyEngine(VodNative player) {
        static string Number(double value) => value.ToString(CultureInfo.InvariantCulture);
        var value = preference;
        player.Queue("set", "hwdec", "d3d11va");
        player.Queue("set", "sub-color", value.SubtitleColor == "yellow" ? "#FFE14D" : "#FFFFFF");
        player.Queue("set", "sub-bold", value.SubtitleBold ? "yes" : "no");
        player.Queue("set", "sub-border-style", value.SubtitleBackground > 0 ? "background-box" : "outline-and-shadow");
        player.Queue("set", "sub-back-color", "#" + ((int)Math.Round(value.SubtitleBackground * 2.55)).ToString("X2") + "000000");
        player.Queue("set", "sub-ass-override", value.KeepAssStyle ? "scale" : "force");
        player.Queue("set", "audio-spdif", value.Passthrough ? "ac3,eac3,dts,dts-hd,truehd" : "");
        player.Queue("set", "audio-channels", value.Stereo ? "stereo" : "auto-safe");
        player.Queue("set", "af", value.Normalize ? "lavfi=[dynaudnorm=f=250:g=31]" : "");
        player.Queue("set", "audio-delay", Number(value.AudioDelay / 1000));
        subtitlePositionApplied = -1; SubtitleControls();
    }

    /// <summary>
    /// 401 and 403 are never retried, and end of file within 30 seconds of the end is a real
    /// finish. Otherwise an engine error, a relay transport failure, or an interrupted body with
    /// end of file more than 30 seconds early needs a reconnect. For example, length 3600 at 3580
    /// with end of file gives false, and at 1200 with an interruption gives true.
    /// </summary>
    internal static bool NeedsReconnect(int? error, bool eof, int status, string failure,
        bool interrupted, double length, double at) {
        if (status is 401 or 403) return false;
        if (eof && length > 0 && length - at <= 30) return false;
        return error is < 0 || failure == "transport"
            || (interrupted && eof && length - at > 30);
    }

    /// <summary>
    /// Access denials end at once. Offline time does not count as an attempt but gives up after
    /// NetworkWaitLimit. Otherwise the count rises and gives up with "network" on reaching 3, e.g.
    /// 1 becomes 2 and continues, 2 becomes 3 and stops.
    /// </summary>
    internal static (int Attempts, string? DeniedReason) ReconnectAfterFailure(
        int attempts, bool networkAvailable, TimeSpan offlineTime, int httpStatus = 0,
        int relayStatus = 0) {
        if (httpStatus is 401 or 403 || relayStatus == 403)
            return (attempts, "source-denied");
        if (relayStatus == 401)
            return (attempts, "media");
        if (!networkAvailable)
            return (attempts, offlineTime >= NetworkWaitLimit ? "network" : null);
        attempts++;
        return (attempts, attempts >= ReconnectDelays.Length ? "network" : null);
    }

    /// <summary>
    /// Returns true when this tick must stop sampling because recovery, failure or completion was
    /// started.
    /// </summary>
    private async Task<bool> PlaybackEnded(int? error, bool eof) {
        if (NeedsReconnect(error, eof, relay?.LastStatus ?? 0, relay?.Failure ?? "",
            relay?.BodyInterrupted == true, duration, position)) {
            await Reconnect(error is < 0 ? "engine" : eof ? "early-eof" : "transport");
            return true;
        }
        if (error is < 0) {
            // A 401 on a ready source asks for a new ticket. On a proxy or preparing source it
            // switches to the ticket proxy instead. Any other engine error fails, with
            // "source-denied" for 403.
            if (relay?.LastStatus == 401 && source?.Status == "ready") await Refresh("auth_error", 401);
            else if (relay?.LastStatus == 401 && source?.Status is "proxy" or "preparing") {
                recovering = true;
                try { await Fallback(); } finally { recovering = false; }
            } else Fail(relay?.LastStatus == 403 ? "source-denied" : "media");
            return true;
        }
        if (!eof) return false;
        // When HandleEnd returns true its owner has taken over the end; otherwise the owner is
        // asked to stop as a completion candidate.
        if (HandleEnd?.Invoke() != true) StopRequested?.Invoke("completed_candidate");
        return true;
    }

    /// <summary>
    /// Keeps the source, position and pause state, then retries after 2, 5 and 10 seconds, each
    /// time once the network is back. The first attempt reloads the same source and later ones
    /// reopen it. Between attempts it picks the next network probe, and it gives up through Fail on
    /// denial, exhaustion or the offline limit.
    /// </summary>
    private async Task Reconnect(string reason) {
        if (recovering || !Current || source is null) return;
        var savedSource = source;
        var savedPosition = position;
        var savedPause = paused;
        var elapsed = Stopwatch.StartNew();
        var offline = new Stopwatch();
        // Uses the shared handler without owning it, so disposing this invoker leaves the handler
        // open.
        using var client = new HttpMessageInvoker(SharedHttp.Handler, false);
        // When the relay lost its connection, the first wait also requires the source host to
        // answer.
        var probeUri = relay is { ConnectionFailed: true } or { BodyInterrupted: true }
            ? savedSource.Uri : null;
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(activity.Token);
        // Lets EndCore cancel a reconnect that is waiting or loading.
        reconnectActivity = lifetime;
        CancellationToken token = lifetime.Token;
        PerfTrace.Begin("reconnect");
        reconnectAudio = tracks.FirstOrDefault(x => x.Type == "audio" && x.Id.ToString() == native?.Read("aid"));
        reconnecting = recovering = true; ready = false; clock.Discontinuity();
        try {
            native?.Command("set", "pause", "yes");
            view.Status.Text = ReconnectStatus; view.Waiting(true);
            var attempt = 0;
            while (Current) {
                if (!await WaitForRecoveryNetwork(client, probeUri, offline, token)) {
                    if (Current) Fail(ReconnectAfterFailure(attempt, false, offline.Elapsed).DeniedReason!);
                    return;
                }
                probeUri = null;
                await Task.Delay(TimeSpan.FromSeconds(ReconnectDelays[attempt]), token);
                if (!Current) return;
                if (NetworkInterface.GetIsNetworkAvailable()) {
                    PerfTrace.Step($"reconnect {attempt + 1} {reason}");
                    reconnectStatus = 0;
                    reconnectNetworkProbe = null;
                    try {
                        position = savedPosition; paused = savedPause;
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                        // Attempts one and two get 5 seconds, and the third gets 10.
                        timeout.CancelAfter(TimeSpan.FromSeconds(attempt == 2 ? 10 : 5));
                        if (attempt == 0) await Load(savedSource, savedPosition, savedPause, true, timeout.Token);
                        else await ReopenSource(timeout.Token);
                        if (!Current) return;
                        if (!ready) throw new IOException();
                        clock.Discontinuity();
                        PerfTrace.Step($"reconnect success {elapsed.ElapsedMilliseconds}ms");
                        PerfTrace.Shown("reconnected"); Emit(true); return;
                    } catch (Exception ex) when (!token.IsCancellationRequested) {
                        if (!Current) return;
                        ready = false;
                        position = savedPosition;
                        paused = savedPause;
                        // The next wait probes the failed source's host, or the API host for
                        // connection errors; with a probe set, the network is treated as
                        // unavailable for counting.
                        probeUri = reconnectNetworkProbe
                            ?? (VodRelay.IsConnectionFailure(ex) ? api.BaseAddress : null);
                        var networkAvailable = probeUri is null &&
                            NetworkInterface.GetIsNetworkAvailable();
                        var failure = ReconnectAfterFailure(attempt, networkAvailable, offline.Elapsed,
                            (int)((ex as HttpRequestException)?.StatusCode ?? 0), reconnectStatus);
                        attempt = failure.Attempts;
                        if (failure.DeniedReason is not null) { Fail(failure.DeniedReason); return; }
                    }
                }
            }
        } catch (OperationCanceledException) when (token.IsCancellationRequested) {
        } finally {
            reconnecting = recovering = false;
            reconnectActivity = null;
            reconnectAudio = null;
            reconnectNetworkProbe = null;
            if (Current && ready) ShowStatus();
        }
    }

    /// <summary>
    /// Returns true at once when no probe is needed and the operating system reports a network.
    /// Otherwise it checks every 2 seconds and charges the time to the shared offline stopwatch.
    /// For example, at 2:59 offline only a 1-second check remains before it returns false.
    /// </summary>
    private static async Task<bool> WaitForRecoveryNetwork(
        HttpMessageInvoker client, Uri? source, Stopwatch offline, CancellationToken ct) {
        if (source is null && NetworkInterface.GetIsNetworkAvailable()) return true;
        var origin = source is null ? null : new Uri(source.GetLeftPart(UriPartial.Authority));
        offline.Start();
        try {
            while (true) {
                ct.ThrowIfCancellationRequested();
                var remaining = NetworkWaitLimit - offline.Elapsed;
                if (remaining <= TimeSpan.Zero) return false;
                var interval = remaining < NetworkPollInterval ? remaining : NetworkPollInterval;
                var poll = Stopwatch.StartNew();
                if (NetworkInterface.GetIsNetworkAvailable() &&
                    (origin is null || await ProbeRecoveryNetwork(client, origin, interval, ct)))
                    return offline.Elapsed < NetworkWaitLimit;
                var remainingInterval = interval - poll.Elapsed;
                if (remainingInterval > TimeSpan.Zero)
                    await Task.Delay(remainingInterval, ct);
            }
        } finally {
            offline.Stop();
        }
    }

    /// <summary>
    /// Any HTTP response, whatever its status, proves the host is reachable. A timeout, or a
    /// request error that VodRelay classes as a connection failure, counts as unreachable.
    /// </summary>
    private static async Task<bool> ProbeRecoveryNetwork(
        HttpMessageInvoker client, Uri origin, TimeSpan interval, CancellationToken ct) {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(interval);
        using var request = new HttpRequestMessage(HttpMethod.Head, origin);
        try {
            using var response = await client.SendAsync(request, timeout.Token);
            return true;
        } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            return false;
        } catch (HttpRequestException ex) {
            return !VodRelay.IsConnectionFailure(ex);
        }
    }

    /// <summary>
    /// The same ticket-proxy switch as Fallback, but it throws when unavailable and uses the
    /// caller's token, so the reconnect timeout also limits the ticket request and the load.
    /// </summary>
    private async Task RecoveryFallback(CancellationToken token) {
        if (!Current || ticketEndpoint is null) throw new IOException();
        var uri = VodSource.SafeUri(api.BaseAddress!, ticketEndpoint, true);
        var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(s => Uri.UnescapeDataString(s.Split('=', 2)[0]) is not ("playback_context_token" or "library_view_id" or "view_item_id" or "library_section_id")).ToList();
        query.Add("library_view_id=" + library); query.Add("view_item_id=" + item);
        if (context != null) query.Add("playback_context_token=" + Uri.EscapeDataString(context));
        using var response = await api.GetAsync(new UriBuilder(uri) { Query = string.Join("&", query) }.Uri, token);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(token);
        using var ticketJson = JsonDocument.Parse(body);
        var ticket = CatalogRules.String(ticketJson.RootElement, "ticket") ?? throw new InvalidDataException();
        var next = new VodSource(VodSource.SafeUri(api.BaseAddress!, "/stream/" + part + "?ticket=" + Uri.EscapeDataString(ticket), true),
            new Dictionary<string, string>(), "proxy", "", context, ticket, null, 0);
        if (Current) await Load(next, position, paused, true, token);
    }
    /// <summary>
    /// Sorts by either dimension so letterboxed video still maps to its class, e.g. 1920x800 gives
    /// "1080p · " and 640x480 gives "480p · "; unknown sizes give "".
    /// </summary>
    private static string Resolution(double width, double height) =>
        width <= 0 || height <= 0 ? "" : (width >= 3200 || height >= 1800 ? 2160 : width >= 2200 || height >= 1300 ? 1440 : width >= 1600 || height >= 900 ? 1080 : width >= 1100 || height >= 600 ? 720 : (int)height) + "p · ";
    /// <summary>
    /// Held progress takes priority, then the preparing notice, then the direct-play label with
    /// resolution; nothing is shown during reconnect or ending.
    /// </summary>
    private void ShowStatus() {
        if (ending || reconnecting) return;
        view.Status.Text = progress.Held ? "시청 기록 저장을 확인하지 못해 이 PC에 보관 중입니다." : source?.Status == "preparing" ?
            "재생 중 · 서버가 더 빠른 연결을 준비하고 있습니다." : "원본 · " + Resolution(Number("video-params/w"), Number("video-params/h")) + "직접 재생";
    }
    /// <summary>
    /// Sends a one-byte request with the source's headers through a separate client that neither
    /// follows redirects nor keeps cookies. Only 401 or 403 fails the session; other statuses are
    /// ignored.
    /// </summary>
    private async Task TouchProxy() {
        if (source is null) return;
        using var direct = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = SharedHttp.UseProxy }) { Timeout = TimeSpan.FromSeconds(8) };
        using var request = new HttpRequestMessage(HttpMethod.Get, source.Uri);
        request.Headers.Range = new RangeHeaderValue(0, 0);
        foreach (var item in source.Headers) request.Headers.TryAddWithoutValidation(item.Key, item.Value);
        try {
            using var answer = await direct.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, activity.Token);
            if (answer.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) Fail("source-denied");
        } catch (HttpRequestException) {
        }
    }
    internal Task SubtitlesSettled => subtitleSettling;

    /// <summary>
    /// The decision's default subtitle is in the catalog at once, so ApplyInitialSubtitles has it
    /// even before the full catalog read finishes.
    /// </summary>
    private void BeginSubtitleCatalog(JsonElement decision) {
        if (decision.TryGetProperty("subtitle", out var value))
            subtitleDefault = SubtitlePolicy.Parse(value, null, false);
        subtitleCatalog = subtitleDefault is null ? [] : [subtitleDefault];
        subtitleCatalogTask = ReadSubtitleCatalog();
    }

    /// <summary>
    /// A missing context sends an empty token rather than omitting the parameter.
    /// </summary>
    private Uri SubtitleUri(string path) => VodSource.SafeUri(api.BaseAddress!,
        path + "?library_view_id=" + library + "&view_item_id=" + item + "&playback_context_token=" + Uri.EscapeDataString(context ?? ""), true);

    /// <summary>
    /// The size limit is checked against the declared length and again while streaming, so a
    /// missing or false Content-Length cannot exceed it; the whole read has 8 seconds.
    /// </summary>
    private async Task<byte[]> SubtitleBytes(string path, int maximum, CancellationToken ct) {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        using var response = await api.GetAsync(SubtitleUri(path), HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > maximum) throw new InvalidDataException();
        await using var body = await response.Content.ReadAsStreamAsync(timeout.Token);
        await using var output = new MemoryStream();
        var buffer = new byte[65_536];
        int read;
        while ((read = await body.ReadAsync(buffer, timeout.Token)) > 0) {
            if (output.Length + read > maximum) throw new InvalidDataException();
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Downloads up to four candidates at a time. A candidate is kept only if its bytes pass
    /// AssKorean.Matches, and download failures or per-request timeouts count as a fail. Order is
    /// preserved; session cancellation still throws.
    /// </summary>
    private async Task<ServerSubtitle[]> VerifySubtitles(ServerSubtitle[] candidates) {
        var checks = new bool[candidates.Length];
        var options = new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = activity.Token };
        await Parallel.ForEachAsync(Enumerable.Range(0, candidates.Length), options, async (index, ct) => {
            try {
                var bytes = await SubtitleBytes("subtitles/raw/" + candidates[index].Id, SubtitleMemory.Maximum, ct);
                checks[index] = AssKorean.Matches(bytes);
            } catch (HttpRequestException) {
            } catch (IOException) {
            } catch (InvalidDataException) {
            } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            }
        });
        return candidates.Where((_, index) => checks[index]).ToArray();
    }

    /// <summary>
    /// Only Korean external tracks that are in the catalog are fetched. Files that need the Korean
    /// check must pass it and be valid UTF-8. Other non-UTF-8 files are fetched again as the
    /// server's VTT version.
    /// </summary>
    private async Task<SubtitleMemory> ReadExternalSubtitle(VodTrack choice, CancellationToken ct) {
        if (choice.SubtitleId is not long id) throw new InvalidDataException();
        var subtitle = SubtitlePolicy.Korean(choice.Language) && choice.External
            ? subtitleCatalog.FirstOrDefault(x => x.Id == id && x.Source == "external")
            : null;
        if (subtitle is null) throw new InvalidDataException();
        SubtitleFetches++;
        var bytes = await SubtitleBytes("subtitles/raw/" + id, SubtitleMemory.Maximum, ct);
        var extension = SubtitlePolicy.Format(choice.Codec);
        if (subtitle.NeedsKoreanCheck && !AssKorean.Matches(bytes)) throw new InvalidDataException();
        try {
            SubtitleUtf8.GetString(bytes);
        } catch (DecoderFallbackException) when (!subtitle.NeedsKoreanCheck) {
            bytes = await SubtitleBytes("subtitles/track/" + id + ".vtt", SubtitleMemory.Maximum, ct);
            SubtitleUtf8.GetString(bytes);
            extension = "vtt";
        }
        ct.ThrowIfCancellationRequested();
        return new(id, bytes, extension);
    }

    /// <summary>
    /// Returns the id of the external subtitle loaded from the given URL, or 0 when it is not in
    /// the track list.
    /// </summary>
    private static int ExternalId(VodNative player, string url) {
        if (!int.TryParse(player.Read("track-list/count"), out var count) || count is < 0 or > 256) return 0;
        for (var index = 0; index < count; index++) {
            var prefix = "track-list/" + index + "/";
            if (player.Read(prefix + "type") == "sub" && player.Read(prefix + "external-filename") == url &&
                int.TryParse(player.Read(prefix + "id"), out var id))
                return id;
        }
        return 0;
    }

    /// <summary>
    /// Id 0 means subtitles off, from the request or a stored user choice. Otherwise the request is
    /// matched, then the user's earlier choice with the default as fallback.
    /// </summary>
    private VodTrack? DesiredSubtitle(VodTrack[] menu, VodTrack? request = null) {
        if (request?.Id == 0 || (request == null && subtitleUserSet && subtitleUserChoice?.Id == 0)) return null;
        if (request != null) return SubtitlePolicy.Match(menu, request);
        return subtitleUserSet && subtitleUserChoice != null
            ? SubtitlePolicy.Match(menu, subtitleUserChoice) ?? SubtitlePolicy.Default(menu)
            : SubtitlePolicy.Default(menu);
    }

    /// <summary>
    /// Uses catalog results only if their tasks have already finished, never waiting for them.
    /// Probe results are merged and deduplicated by Id, first entry winning. An embedded choice is
    /// selected now, while an external one stays off for SynchronizeSubtitles.
    /// </summary>
    private void ApplyInitialSubtitles(VodNative player) {
        if (subtitleCatalogTask is { IsCompletedSuccessfully: true })
            subtitleCatalog = subtitleCatalogTask.Result;
        if (subtitleProbeTask is { IsCompletedSuccessfully: true })
            subtitleCatalog = subtitleCatalog.Concat(subtitleProbeTask.Result).DistinctBy(x => x.Id).ToArray();
        tracks = SubtitlePolicy.Menu(ReadTracks(player), subtitleCatalog, subtitleDefault, true);
        var chosen = DesiredSubtitle(tracks);
        player.Command("set", "secondary-sid", "no");
        player.Command("set", "sid", chosen is { External: false } ? chosen.Id.ToString(CultureInfo.InvariantCulture) : "no");
        view.SubtitleNotice.Text = tracks.Any(x => x.Type == "sub") ? "" : "한국어 자막이 없습니다.";
    }

    /// <summary>
    /// Removes every external subtitle except the selected id; passing 0 removes all of them.
    /// </summary>
    private static void TrimSubtitleTracks(VodNative player, int selected) {
        foreach (var value in ReadTracks(player).Where(x => x.Type == "sub" && x.External && x.Id != selected))
            player.Command("sub-remove", value.Id.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Accepts the off choice, or a Korean track from the current menu. Each call records the
    /// user's choice, bumps the revision and cancels any earlier selection still loading.
    /// </summary>
    internal Task SelectSubtitle(VodTrack choice) {
        if (!Current || !ready || native is null || choice.Type != "sub" ||
            (choice.Id != 0 && (!tracks.Contains(choice) || (choice.Id != 0 && !SubtitlePolicy.Korean(choice.Language)))))
            return Task.CompletedTask;
        subtitleUserSet = true;
        subtitleUserChoice = choice;
        var revision = ++subtitleRevision;
        subtitleSelection?.Cancel();
        if (choice.Id == 0) {
            native.Command("set", "sid", "no");
            TrimSubtitleTracks(native, 0);
            view.SubtitleNotice.Text = "";
            view.Tracks(tracks, native);
            return Task.CompletedTask;
        }
        return subtitleSettling = ApplySubtitleChoice(
            native, loadAttempt, revision, choice);
    }

    /// <summary>
    /// Requests the first 64 KiB and times both the response headers and the full read; a shorter
    /// body returns its actual byte count.
    /// </summary>
    private async Task<object> Measure(Uri url, bool headers) {
        using var client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = SharedHttp.UseProxy }) { Timeout = TimeSpan.FromSeconds(8) };
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Range = new RangeHeaderValue(0, 65_535);
        if (headers && source != null) foreach (var item in source.Headers) request.Headers.TryAddWithoutValidation(item.Key, item.Value);
        var watch = Stopwatch.StartNew();
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, activity.Token);
        var head = watch.Elapsed.TotalMilliseconds;
        using var stream = await response.Content.ReadAsStreamAsync(activity.Token);
        var bytes = new byte[65_536]; var count = 0;
        while (count < bytes.Length) {
            var read = await stream.ReadAsync(bytes.AsMemory(count), activity.Token);
            if (read <= 0) break;
            count += read;
        }
        return new { status = (int)response.StatusCode, headers_ms = Math.Round(head, 1), first_64k_ms = Math.Round(watch.Elapsed.TotalMilliseconds, 1), bytes = count };
    }
}
