/*
 * Keeps one playback WebSocket per server node and sends start, progress and stop frames over it.
 * Ensure starts a background Loop that connects, listens for close codes and force-stop messages,
 * and reconnects after growing delays. Report and Stop write through Send, which only sends while
 * the loop has published an open socket. The loop and its callers share socket, active, run and
 * loop, and sendGate lets only one send run at a time. Denied or ForceStop ends the loop until
 * Ensure is called again.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Norrevel.Windows.Dev;

// Reports playback start, progress and stop. The socket outlives tracks and is replaced when the node changes.
internal sealed class MusicSocket {
    private readonly string device, deviceName;
    private readonly SemaphoreSlim sendGate = new(1, 1);
    private ClientWebSocket? socket;
    private HttpClient? source;
    private CancellationTokenSource? run;
    private Task? loop;
    private MusicPart? active;
    internal int Connections, Frames;
    internal Action<string>? ForceStop;
    internal Action? Denied;
    public MusicSocket(string device, string deviceName) => (this.device, this.deviceName) = (device, deviceName);
    internal bool Open => socket?.State == WebSocketState.Open;
    internal bool Tracking(MusicPart part) => Open && active == part;

    internal async Task Ensure(HttpClient node) {
        // Passing the same HttpClient instance again keeps the running loop. Any other node, or a
        // finished loop, tears down the old connection first.
        if (ReferenceEquals(source, node) && loop is { IsCompleted: false }) return;
        await Stop().ConfigureAwait(false);
        source = node;
        var cancel = run = new CancellationTokenSource();
        loop = Task.Run(() => Loop(node, cancel.Token));
    }

    // The first sample of a part is "start"; later ones are "progress".
    internal async Task<bool> Report(MusicSlotSample sample, bool restart) {
        // A restart or a different part sends start, and the same part again sends progress.
        // active changes only after a successful send, so a failed start is retried as start.
        var type = restart || active != sample.Part ? "start" : "progress";
        if (!await Send(MusicFrames.Frame(type, sample.Part, sample, deviceName)).ConfigureAwait(false)) return false;
        active = sample.Part;
        return true;
    }

    internal async Task Stop() {
        // The stop frame goes out before the socket closes, because Send refuses anything but an
        // open socket. Clearing active first means a second Stop sends nothing.
        var released = active;
        active = null;
        if (released is not null) await Send(MusicFrames.Frame("stop", released, null, deviceName)).ConfigureAwait(false);
        var dead = socket;
        var cancel = run;
        run = null;
        source = null;
        if (dead is not null) {
            try {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await dead.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token).ConfigureAwait(false);
            } catch { }
        }
        // Cancelling after the close handshake lets the loop see the cancellation and exit without
        // scheduling a reconnect.
        cancel?.Cancel();
        var drained = loop;
        loop = null;
        // Waits at most 3 seconds for the loop, and the continuation swallows a timeout or fault
        // from that wait.
        if (drained is not null) await drained.WaitAsync(TimeSpan.FromSeconds(3)).ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
    }

    /// <summary>
    /// Aborting makes the pending receive fail, and the loop treats that like any lost connection:
    /// it waits out the delay and reconnects.
    /// </summary>
    internal void Drop() => socket?.Abort();

    private async Task<bool> Send(JsonObject frame) {
        // Gives up with false after 2 seconds without the gate. Any send error also returns false.
        if (!await sendGate.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false)) return false;
        try {
            var connected = socket;
            if (connected is null || connected.State != WebSocketState.Open) return false;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await connected.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame.ToJsonString())), WebSocketMessageType.Text, true, timeout.Token).ConfigureAwait(false);
            Interlocked.Increment(ref Frames);
            return true;
        } catch {
            return false;
        } finally { sendGate.Release(); }
    }

    private async Task Loop(HttpClient node, CancellationToken ct) {
        var delay = 5;
        while (!ct.IsCancellationRequested) {
            using var ws = new ClientWebSocket();
            ws.Options.CollectHttpResponseDetails = true;
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            if (node.DefaultRequestHeaders.Authorization is { } auth) ws.Options.SetRequestHeader("Authorization", auth.ToString());
            ws.Options.SetRequestHeader("X-Device-Id", device);
            ws.Options.SetRequestHeader("User-Agent", AppUpdate.UserAgent);
            ws.Options.SetRequestHeader("X-Norrevel-Client", "windows");
            ws.Options.SetRequestHeader("X-Norrevel-Form", DeviceForm.Current);
            try {
                var uri = VodSource.SafeUri(node.BaseAddress!, "ws/playback", true);
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    await ws.ConnectAsync(new UriBuilder(uri) { Scheme = uri.Scheme == "https" ? "wss" : "ws" }.Uri, timeout.Token).ConfigureAwait(false);
                }
                // A fresh connection starts with no active part, so the next Report sends start.
                active = null;
                socket = ws;
                Interlocked.Increment(ref Connections);
                delay = 5;
                while (true) {
                    var (text, close) = await Receive(ws, ct).ConfigureAwait(false);
                    if (close != 0) {
                        // Close codes other than the denied ones fall through to the delay and a
                        // reconnect. A denial ends the loop without retrying.
                        if (!MusicFrames.Denied(close)) break;
                        Denied?.Invoke();
                        return;
                    }
                    // A force-stop message ends the loop, and the finally block still clears
                    // socket.
                    if (text is not null && MusicFrames.StopReason(text) is { } reason) {
                        ForceStop?.Invoke(reason);
                        return;
                    }
                }
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                break;
            } catch (WebSocketException) when (ws.HttpStatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden) {
                Denied?.Invoke();
                break;
            } catch { }
            finally {
                if (ReferenceEquals(socket, ws)) socket = null;
            }
            try { await Task.Delay(TimeSpan.FromSeconds(delay), ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            delay = MusicFrames.Backoff(delay);
        }
    }

    // Receive → (UTF-8 text, 0) | (null, close code) once a complete message arrives.
    private static async Task<(string?, int CloseCode)> Receive(ClientWebSocket ws, CancellationToken ct) {
        var bytes = new List<byte>();
        var buffer = new byte[8192];
        while (true) {
            var chunk = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            // A close without a status is reported as 1006, which is not a denial code, so the
            // loop reconnects.
            if (chunk.MessageType == WebSocketMessageType.Close) return (null, (int?)ws.CloseStatus ?? 1006);
            // Binary messages, or text beyond 256 KiB in total, throw, and the loop's catch turns
            // that into a reconnect.
            if (chunk.MessageType != WebSocketMessageType.Text || bytes.Count + chunk.Count > 256 * 1024) throw new InvalidDataException();
            bytes.AddRange(buffer.Take(chunk.Count));
            if (chunk.EndOfMessage) return (Encoding.UTF8.GetString(bytes.ToArray()), 0);
        }
    }
}
