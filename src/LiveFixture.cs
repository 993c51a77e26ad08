/*
 * Runs a small loopback live TV server for the live checks, modelled on VodFixture: a TcpListener
 * whose requests are parsed by hand and routed by path to the schedule API (channel list, guide,
 * stream tickets), the HLS media of a channel and the playback control WebSocket. Every HTTP reply
 * closes its connection. The asset folder holds one HLS media playlist, index.m3u8, and the files
 * it names (segments, an optional init map and key) directly inside it. For each channel the
 * fixture serves a master playlist over that media playlist, and rewrites the media playlist so
 * every address is an absolute /schedule/{id}/ path carrying the channel's ticket and the stream
 * reads as live (no end tag). Tests read the counters and flags; Control pushes a server message
 * into the control socket of a channel.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using static Norrevel.Windows.Dev.VodFixture;

namespace Norrevel.Windows.Dev;

/// <summary>
/// One message the control socket received: its channel_id, its type ("progress" or "stop") and
/// its state.
/// </summary>
internal sealed record LivePresence(long Channel, string Event, string State);

sealed class LiveFixture : IAsyncDisposable
{
    const string Token = "fixture-live-token";
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly string? assets;
    readonly CancellationTokenSource stop = new();
    readonly Task accept;
    readonly ConcurrentDictionary<TcpClient, byte> clients = new();
    readonly List<Task> workers = new();
    /// <summary>
    /// Each open control socket with the channel its latest message named (0 until one arrives).
    /// </summary>
    readonly ConcurrentDictionary<WebSocket, long> sockets = new();

    /// <summary>
    /// Tickets counts every ticket request, RecoveryTickets those asking {"recovery":true}. Both
    /// rise before TicketGate is awaited. MediaRequests counts playlist and file requests, and
    /// UnexpectedWatch every request outside /schedule/ and the control socket.
    /// </summary>
    internal int Tickets, RecoveryTickets, MediaRequests, UnexpectedWatch;
    /// <summary>
    /// CredentialLeak: a media request carried Authorization. ScopeBad: an API or socket request
    /// lacked the bearer token, or a media request lacked its channel's ticket.
    /// </summary>
    internal bool CredentialLeak, ScopeBad;
    internal TaskCompletionSource? TicketGate;
    internal readonly ConcurrentQueue<LivePresence> Presence = new();
    internal Uri Origin => new("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");

    /// <summary>
    /// Two channels in two groups. Channel 1 has no guide rows, so it shows its own programme;
    /// channel 2 has two guide rows.
    /// </summary>
    static readonly (long Id, string Name, string Group)[] Channels = [(1, "NORREVEL 1", "지상파"), (2, "NORREVEL 2", "스포츠")];

    /// <summary>
    /// With no asset folder every media file request gets 404; the API still answers.
    /// </summary>
    internal LiveFixture(string? assetsDir = null)
    {
        assets = assetsDir;
        listener.Start();
        accept = Accept();
    }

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

    static string Ticket(long channel) => "fixture-ticket-" + channel;

    static object Entry(long channel, string title, DateTimeOffset start, DateTimeOffset end) =>
        new { channel_id = channel, title, start = start.ToString("O"), end = end.ToString("O") };

    async Task Handle(TcpClient client)
    {
        try
        {
            await using NetworkStream stream = client.GetStream();
            var raw = new List<byte>();
            var one = new byte[1];
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            while (raw.Count < 16384)
            {
                if (await stream.ReadAsync(one, timeout.Token) == 0) return;
                raw.Add(one[0]);
                if (raw.Count >= 4 && raw.TakeLast(4).SequenceEqual(new byte[] { 13, 10, 13, 10 })) break;
            }
            string[] lines = Encoding.ASCII.GetString(raw.ToArray()).Split("\r\n");
            var first = lines[0].Split(' ');
            if (first.Length != 3) return; var uri = new Uri(Origin, first[1]);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line[..colon]] = line[(colon + 1)..].Trim();
            }
            bool authorized = headers.TryGetValue("Authorization", out string? auth) && auth == "Bearer " + Token;
            if (headers.TryGetValue("Sec-WebSocket-Key", out string? key))
            {
                await ControlSocket(stream, key, authorized && uri.AbsolutePath == "/ws/playback" && uri.Query.Length == 0, timeout);
                return;
            }
            string[] path = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (path is not ["schedule", ..])
            {
                Interlocked.Increment(ref UnexpectedWatch);
                await Reply(stream, [], status: 404, ct: timeout.Token); return;
            }
            if (path is ["schedule", "channels" or "guide"] || path is ["schedule", _, "ticket"])
            {
                if (!authorized) ScopeBad = true;
                byte[] body = [];
                if (headers.TryGetValue("Content-Length", out string? length) && int.TryParse(length, out int count) && count is > 0 and < 65536)
                {
                    body = new byte[count];
                    await stream.ReadExactlyAsync(body, timeout.Token);
                }
                await Api(stream, path, body, timeout.Token);
                return;
            }
            await Media(stream, path, uri, headers, timeout.Token);
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
        catch (WebSocketException) { }
        finally { clients.TryRemove(client, out _); client.Dispose(); }
    }

    async Task Api(Stream stream, string[] path, byte[] body, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        if (path[1] == "channels")
        {
            await Reply(stream, Json(new
            {
                time_zone = "Asia/Seoul",
                channels = Channels.Select(x => new
                {
                    id = x.Id, name = x.Name, logo = (string?)null, group = x.Group,
                    programs = new[] { Entry(x.Id, x.Name + " 생방송", now.AddMinutes(-10), now.AddMinutes(50)) },
                }),
            }), ct: ct);
            return;
        }
        if (path[1] == "guide")
        {
            await Reply(stream, Json(new { programs = new[] { Entry(2, "경기 중계", now.AddMinutes(-30), now.AddMinutes(30)), Entry(2, "하이라이트", now.AddMinutes(30), now.AddMinutes(90)) } }), ct: ct);
            return;
        }
        if (!long.TryParse(path[1], out long channel) || !Channels.Any(x => x.Id == channel)) { await Reply(stream, [], status: 404, ct: ct); return; }
        Interlocked.Increment(ref Tickets);
        bool recovery = false;
        try
        {
            using var request = JsonDocument.Parse(body);
            recovery = request.RootElement.TryGetProperty("recovery", out var value) && value.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { ScopeBad = true; }
        if (recovery) Interlocked.Increment(ref RecoveryTickets);
        if (TicketGate is { } gate) await gate.Task.WaitAsync(ct);
        await Reply(stream, Json(new
        {
            ticket = Ticket(channel),
            stream_endpoint = $"/schedule/{channel}/playlist.m3u8",
            recovery = new { retry_interval = 3, max_wait = 60 },
        }), ct: ct);
    }

    /// <summary>
    /// /schedule/{id}/playlist.m3u8 is the master playlist, /schedule/{id}/decrypted/index.m3u8
    /// the rewritten media playlist, and /schedule/{id}/decrypted/{name} a file of the asset folder.
    /// </summary>
    async Task Media(Stream stream, string[] path, Uri uri, Dictionary<string, string> headers, CancellationToken ct)
    {
        Interlocked.Increment(ref MediaRequests);
        if (headers.ContainsKey("Authorization")) CredentialLeak = true;
        if (path.Length < 3 || !long.TryParse(path[1], out long channel) || !Channels.Any(x => x.Id == channel)) { await Reply(stream, [], status: 404, ct: ct); return; }
        if (uri.Query != "?ticket=" + Ticket(channel)) { ScopeBad = true; await Reply(stream, [], status: 403, ct: ct); return; }
        string prefix = $"/schedule/{channel}/decrypted/";
        string suffix = "?ticket=" + Ticket(channel);
        if (path is [_, _, "playlist.m3u8"])
        {
            await Reply(stream, Encoding.UTF8.GetBytes("#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-STREAM-INF:BANDWIDTH=1000000,RESOLUTION=640x360\n" + prefix + "index.m3u8" + suffix + "\n"),
                "application/vnd.apple.mpegurl", ct: ct);
            return;
        }
        string? file = path is [_, _, "decrypted", var name] && assets is not null && Path.GetFileName(name) == name ? Path.Combine(assets, name) : null;
        if (file is null || !File.Exists(file)) { await Reply(stream, [], status: 404, ct: ct); return; }
        if (file.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
        {
            // Names become absolute ticketed paths; the end and playlist-type tags are dropped so
            // the player treats the stream as live.
            var text = string.Join('\n', File.ReadAllText(file).Replace("\r", "").Split('\n')
                .Where(x => !x.StartsWith("#EXT-X-ENDLIST") && !x.StartsWith("#EXT-X-PLAYLIST-TYPE"))
                .Select(x => x.Trim() is { Length: > 0 } line && line[0] != '#' ? prefix + Path.GetFileName(line) + suffix
                    : Regex.Replace(x, "URI=\"([^\"]+)\"", m => $"URI=\"{prefix}{Path.GetFileName(m.Groups[1].Value)}{suffix}\"")));
            await Reply(stream, Encoding.UTF8.GetBytes(text), "application/vnd.apple.mpegurl", ct: ct);
            return;
        }
        string type = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".ts" => "video/mp2t",
            ".mp4" or ".m4s" => "video/mp4",
            _ => "application/octet-stream",
        };
        await Reply(stream, await File.ReadAllBytesAsync(file, ct), type, ct: ct);
    }

    /// <summary>
    /// Records every message as presence and remembers the channel it names, so Control can find
    /// the socket. Only /ws/playback with the bearer header and no query is in scope.
    /// </summary>
    async Task ControlSocket(Stream stream, string key, bool inScope, CancellationTokenSource timeout)
    {
        if (!inScope) ScopeBad = true;
        string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\n" +
            "Upgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"), timeout.Token);
        using var ws = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(20));
        timeout.CancelAfter(Timeout.InfiniteTimeSpan);
        sockets[ws] = 0;
        try
        {
            while (!stop.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                var message = await Read(ws, stop.Token);
                if (message.Length == 0) return;
                using var document = JsonDocument.Parse(message);
                var root = document.RootElement;
                long channel = root.TryGetProperty("channel_id", out var id) && id.TryGetInt64(out long value) ? value : 0;
                if (channel == 0) ScopeBad = true;
                string text(string name) => root.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString()! : "";
                Presence.Enqueue(new(channel, text("type"), text("state")));
                sockets[ws] = channel;
            }
        }
        finally { sockets.TryRemove(ws, out _); }
    }

    /// <summary>
    /// Sends {"type":type,"channel_id":channel} on the control socket that last named the channel,
    /// waiting up to 20 seconds for one to do so; TimeoutException otherwise.
    /// </summary>
    internal async Task Control(long channel, string type)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        WebSocket? target;
        while ((target = sockets.FirstOrDefault(x => x.Value == channel && x.Key.State == WebSocketState.Open).Key) is null)
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
            await Task.Delay(20, stop.Token);
        }
        await target.SendAsync(Json(new { type, channel_id = channel }), WebSocketMessageType.Text, true, stop.Token);
    }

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
