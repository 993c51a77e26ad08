/*
 * The rest of VodSession: the resume read, the two WebSockets (the control channel that carries
 * progress copies and force stops, and the cloud channel that announces a faster source), the
 * credential refresh and reopen paths, and the subtitle catalogue, synchronisation and choice.
 * Every await is followed by a Current check, like the rest of the class.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal sealed partial class VodSession
{
    /// <summary>
    /// Cancelled once the session ends; the owner checks it to tell a replaced session.
    /// </summary>
    internal CancellationToken Token => activity.Token;

    /// <summary>
    /// Reads the viewer's saved position for this item, in seconds. An entry counts only with a
    /// positive position and completed not true; otherwise playback starts at 0. A failure is
    /// captured rather than thrown, so StartCore can start the read early and rethrow it later.
    /// </summary>
    private async Task<(double Value, double RestoreMs, ExceptionDispatchInfo? Failure)> ReadResume(CancellationToken ct) {
        var clock = Stopwatch.StartNew();
        try {
            using var response = await api.GetAsync("playback/progress?library_view_id=" + library + "&view_item_id=" + item, ct);
            using var document = await ReadResponse(response, ct, false);
            foreach (var entry in DetailWire.Array(document.RootElement, "items"))
                if (CatalogRules.Number(entry, "metadata_item_id") == metadata && CatalogRules.Number(entry, "position_ms") is long position && position > 0 &&
                    !CatalogRules.Bool(entry, "completed"))
                    return (position / 1000d, clock.Elapsed.TotalMilliseconds, null);
            return (0, clock.Elapsed.TotalMilliseconds, null);
        } catch (Exception error) {
            return (0, clock.Elapsed.TotalMilliseconds, ExceptionDispatchInfo.Capture(error));
        }
    }

    /// <summary>
    /// The playback control channel: authenticated by header, it carries the progress copies that
    /// SendControl writes and brings force stops. A lost connection is retried after 5, 10, 20,
    /// 40 and then 60 seconds; a denial ends the channel.
    /// </summary>
    private async Task ControlLoop() {
        var token = activity.Token;
        var delay = 5;
        while (Current) {
            using var ws = Socket(true);
            var epoch = ++socketEpoch;
            try {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    await ws.ConnectAsync(WsUri("ws/playback"), timeout.Token);
                }
                socket = ws;
                ControlConnections++;
                delay = 5;
                while (true) {
                    var (message, close) = await Receive(ws, token);
                    if (message is null) {
                        if (MusicFrames.Denied(close)) return;
                        break;
                    }
                    using (message) {
                        // The socket stays open after a force stop, so the final stopped report can
                        // still go out on it.
                        if (MusicFrames.StopReason(message.RootElement, ForceStopText) is { } reason) {
                            StopMessage = reason;
                            Fail("force-stop");
                        }
                    }
                }
            } catch (OperationCanceledException) when (token.IsCancellationRequested) {
                return;
            } catch (WebSocketException) when (ws.HttpStatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) {
                return;
            } catch {
            } finally {
                if (socketEpoch == epoch) socket = null;
            }
            try { await Task.Delay(TimeSpan.FromSeconds(delay), token); } catch (OperationCanceledException) { return; }
            delay = MusicFrames.Backoff(delay);
        }
    }

    /// <summary>
    /// Listens while the server prepares a faster source. The token goes in the first message,
    /// never in the URL or a header. An announced source for this part is swapped in at the same
    /// position; when it cannot be played, the previous source is loaded again. Any channel error
    /// leaves playback on the current source.
    /// </summary>
    private async Task WatchCloud(string path) {
        var token = activity.Token;
        try {
            using var ws = Socket(false);
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                await ws.ConnectAsync(WsUri(path), timeout.Token);
            }
            var hello = new {
                token = api.DefaultRequestHeaders.Authorization?.Parameter,
                part_id = part, library_view_id = library, view_item_id = item
            };
            await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(hello), WebSocketMessageType.Text, true, token);
            while (Current && source?.Status == "preparing") {
                var (message, _) = await Receive(ws, token);
                if (message is null) return;
                VodSource next;
                using (message) {
                    var root = message.RootElement;
                    if (CatalogRules.String(root, "type") != "source" || CatalogRules.Number(root, "part_id") != part ||
                        !root.TryGetProperty("source", out var value)) continue;
                    next = VodSource.Parse(value, api.BaseAddress!, source);
                }
                if (!Current) return;
                var previous = source;
                var at = position;
                var wasPaused = paused;
                try {
                    await Load(next, at, wasPaused, true);
                } catch (Exception) when (Current) {
                    PromotionRollbacks++;
                    await Load(previous, at, wasPaused, true);
                }
            }
        } catch (OperationCanceledException) {
        } catch {
        }
    }

    /// <summary>
    /// Asks the source's refresh endpoint for the same source with new credentials. A failed status
    /// seen by the relay, such as 401, goes with the reason.
    /// </summary>
    private async Task<VodSource> RefreshedSource(string reason, int status, CancellationToken ct) {
        var endpoint = source?.Refresh ?? throw new InvalidDataException();
        using var body = Json(new {
            part_id = part, library_view_id = library, view_item_id = item,
            playback_context_token = context, client_session_id = session,
            reason, status = status > 0 ? status : (int?)null
        });
        using var response = await api.PostAsync(VodSource.SafeUri(api.BaseAddress!, endpoint, true), body, ct);
        using var document = await ReadResponse(response, ct, false);
        return VodSource.Parse(document.RootElement, api.BaseAddress!, source);
    }

    /// <summary>
    /// Replaces a ready source's credentials at the current position and pause state. The schedule
    /// is cleared first, so the timer does not ask again while this runs. When the refresh fails,
    /// playback moves to the ticket proxy through Fallback.
    /// </summary>
    internal async Task Refresh(string reason, int status = 0) {
        if (!Current || source is null) return;
        refreshAt = DateTime.MaxValue;
        try {
            var next = await RefreshedSource(reason, status, activity.Token);
            if (Current) await Load(next, position, paused, true);
        } catch (Exception) when (Current) {
            await Fallback();
        }
    }

    /// <summary>
    /// A reconnect attempt after the first: a ready source with a refresh endpoint is reopened with
    /// new credentials, any other through a new proxy ticket. Failures throw to Reconnect.
    /// </summary>
    private async Task ReopenSource(CancellationToken token) {
        if (source is { Status: "ready", Refresh: not null }) {
            var next = await RefreshedSource("reconnect", 0, token);
            if (Current) await Load(next, position, paused, true, token);
        } else await RecoveryFallback(token);
    }

    /// <summary>
    /// The part's subtitle catalogue, Korean rows only. Unlabelled ASS rows are held back and
    /// handed to the probe, which offers them only once their text proves Korean.
    /// </summary>
    private async Task<ServerSubtitle[]> ReadSubtitleCatalog() {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(activity.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        using var response = await api.GetAsync(SubtitleUri("subtitles/" + part), timeout.Token);
        using var document = await ReadResponse(response, timeout.Token, false);
        var catalog = SubtitlePolicy.Catalog(document.RootElement, part);
        var candidates = catalog.Where(x => x.NeedsKoreanCheck).ToArray();
        if (candidates.Length > 0) subtitleProbeTask = VerifySubtitles(candidates);
        return catalog.Where(x => !x.NeedsKoreanCheck).ToArray();
    }

    /// <summary>
    /// Runs after each load: once the catalogue and the probe are in, the menu is rebuilt and the
    /// wanted subtitle applied, an external one from memory when it is already held. A newer load
    /// or a user choice made meanwhile outdates it. A failed catalogue keeps what is known.
    /// </summary>
    private async Task SynchronizeSubtitles(VodNative player, long attempt) {
        var revision = subtitleRevision;
        try { if (subtitleCatalogTask is not null) subtitleCatalog = await subtitleCatalogTask; } catch (Exception) when (Current) { }
        try { if (subtitleProbeTask is not null) subtitleCatalog = subtitleCatalog.Concat(await subtitleProbeTask).DistinctBy(x => x.Id).ToArray(); } catch (Exception) when (Current) { }
        if (!Current || attempt != loadAttempt || revision != subtitleRevision) return;
        tracks = SubtitlePolicy.Menu(ReadTracks(player), subtitleCatalog, subtitleDefault, true);
        view.SubtitleNotice.Text = tracks.Any(x => x.Type == "sub") ? "" : "한국어 자막이 없습니다.";
        if (DesiredSubtitle(tracks) is { } chosen) await ApplySubtitleChoice(player, attempt, revision, chosen);
        else view.Tracks(tracks, player);
    }

    /// <summary>
    /// Shows one subtitle. An embedded track is selected at once. An external one is fetched (or
    /// taken from the memory already serving it), added to the player from the loopback memory
    /// and listed under the player's id. When it cannot be loaded, SubtitleFailure becomes "load"
    /// and the best embedded Korean track, or none, is shown while the video goes on.
    /// </summary>
    private async Task ApplySubtitleChoice(VodNative player, long attempt, long revision, VodTrack choice) {
        bool Stale() => !Current || attempt != loadAttempt || revision != subtitleRevision || !ReferenceEquals(player, native);
        if (!choice.External) {
            player.Command("set", "sid", choice.Id.ToString(CultureInfo.InvariantCulture));
            TrimSubtitleTracks(player, 0);
            view.Tracks(tracks, player);
            return;
        }
        using var selection = CancellationTokenSource.CreateLinkedTokenSource(activity.Token);
        subtitleSelection = selection;
        SubtitleMemory? loaded = null;
        try {
            var memory = subtitleMemory is { } held && held.Id == choice.SubtitleId
                ? held : loaded = await ReadExternalSubtitle(choice, selection.Token);
            if (Stale()) return;
            player.Command("sub-add", memory.Url, "select");
            var id = ExternalId(player, memory.Url);
            if (id == 0) throw new InvalidDataException();
            TrimSubtitleTracks(player, id);
            if (loaded is not null) {
                var old = subtitleMemory;
                subtitleMemory = loaded;
                loaded = null;
                if (old is not null) await old.DisposeAsync();
            }
            tracks = tracks.Select(x => x.External && x.SubtitleId == choice.SubtitleId ? x with { Id = id } : x).ToArray();
            view.Tracks(tracks, player);
        } catch (Exception) {
            if (Stale()) return;
            SubtitleFailure = "load";
            var fallback = SubtitlePolicy.Default(tracks.Where(x => !x.External));
            player.Command("set", "sid", fallback?.Id.ToString(CultureInfo.InvariantCulture) ?? "no");
            TrimSubtitleTracks(player, 0);
            view.Tracks(tracks, player);
        } finally {
            if (loaded is not null) await loaded.DisposeAsync();
            if (ReferenceEquals(subtitleSelection, selection)) subtitleSelection = null;
        }
    }
}
