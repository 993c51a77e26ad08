/*
 * Drives MusicSession and MusicSocket from the outside. The first test gives the session a
 * repository whose every open throws. It then uses Reconnected to show that a failed track is
 * retried only once, at its saved position, and only when no other playback is running. The second
 * test runs a local HttpListener as the node and accepts the socket's WebSocket upgrade. It reads
 * the JSON type of each frame the socket sends, then sends back a force_stop message and a 4401
 * close to check the two callbacks.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class MusicSessionTests
{
    [Fact]
    public async Task ALostTrackIsRetriedOnceAtItsPositionWhenNothingElsePlays()
    {
        // Each call of the repository delegate increments opens and then throws, so every attempt
        // to play fails and the count shows how many attempts were made.
        var opens = 0;
        var view = new LibraryRow("node/fed-1", "음악", "music", 5, null, "node");
        var session = new MusicSession(new MusicRepository((_, _) => { opens++; throw new HttpRequestException("down"); }, () => null),
            "device", "PC", () => true, null, true);
        MusicSnapshot shown = null;
        session.Changed = value => shown = value;
        var item = new MusicQueueItem(view, new MusicAlbum(1, "앨범", null, null, null, null, null),
            new MusicTrack(77, "곡", null, 1, 1, 900, 180, null), new MusicPart(5, 77, 900));
        // 42 is the start position that a later retry must reuse; the failure leaves the error
        // text in the last snapshot and arms the reconnect wait.
        await session.Play([item], 0, startAt: 42);
        Assert.Equal("연결을 확인해 주세요.", shown.Error);
        Assert.True(session.ReconnectWaiting);
        // While something else plays, a reconnect drops the wait instead of opening the track.
        await session.Reconnected(otherPlayback: true);
        Assert.False(session.ReconnectWaiting);
        await session.Play([item], 0, startAt: 42);
        // The first reconnect retries and fails again; the second finds no wait armed and opens
        // nothing.
        await session.Reconnected(otherPlayback: false);
        await session.Reconnected(otherPlayback: false);
        // One retry at 42 s; its failure does not arm another.
        Assert.Equal(3, opens);
        Assert.Equal(42, shown.Position);
        Assert.False(session.ReconnectWaiting);
        await session.Shutdown();
    }

    [Fact]
    public async Task PlaybackSocketSendsStartThenProgressAndObeysForceStopAndDenial()
    {
        // Binding to port 0 lets the OS pick a free port, which is released again so HttpListener
        // can claim it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://localhost:{port}/");
        server.Start();
        using var node = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
        // RunContinuationsAsynchronously keeps the test's await from running inline on the thread
        // that invokes the socket's callback.
        var stopped = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var denied = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var socket = new MusicSocket("device-1", "PC") { ForceStop = stopped.SetResult, Denied = denied.SetResult };
        var part = new MusicPart(5, 77, 900);

        await socket.Ensure(node);
        var context = await server.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("/ws/playback", context.Request.Url!.AbsolutePath);
        Assert.Equal("device-1", context.Request.Headers["X-Device-Id"]);
        var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
        // Polls for up to 500 × 10 ms, about 5 s, until the socket reports itself open.
        for (var i = 0; !socket.Open && i < 500; i++) await Task.Delay(10);
        // Both samples are sent; the first goes out as start and the next as progress.
        Assert.True(await socket.Report(new MusicSlotSample(part, 1000, 180_000), false));
        Assert.True(await socket.Report(new MusicSlotSample(part, 6000, 180_000), false));
        var buffer = new byte[4096];
        // Reads one frame into the 4 KB buffer and parses only the bytes received, so each message
        // must arrive in a single receive.
        async Task<string> Type() => JsonDocument.Parse(buffer.AsMemory(0, (await ws.ReceiveAsync(buffer, default).WaitAsync(TimeSpan.FromSeconds(5))).Count))
            .RootElement.GetProperty("type").GetString();
        Assert.Equal("start", await Type());
        Assert.Equal("progress", await Type());
        await ws.SendAsync(Encoding.UTF8.GetBytes("""{"type":"force_stop","message":" 관리자가 중지 "}"""), WebSocketMessageType.Text, true, default);
        // The callback gets the message with its surrounding spaces trimmed.
        Assert.Equal("관리자가 중지", await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5)));

        // The session pauses on a force stop (which stops the socket); the next play connects again,
        // and close 4401 is a denial.
        await socket.Stop();
        await socket.Ensure(node);
        var again = (await (await server.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(5))).AcceptWebSocketAsync(null)).WebSocket;
        await again.CloseOutputAsync((WebSocketCloseStatus)4401, "denied", default);
        await denied.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await socket.Stop();
    }
}
