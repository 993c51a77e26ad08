/*
 * Runs self-checks against the streaming relay, the session reconnect rules, the progress reporter
 * and a local fixture origin, and returns the names of the checks that held. Relay checks give the
 * relay fake upstream bodies through an in-process HttpMessageHandler and drive it with a raw TCP
 * client on loopback. Each relay check waits until the relay's Active count reaches zero before it
 * reads the recorded outcome. The reconnect rules are checked by direct calls. The parked-response
 * checks run in real time against the fixture and take about twenty seconds.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

namespace Norrevel.Windows.Dev;

internal static class VodRecoveryChecks
{
    internal static async Task<string[]> Run(Journal journal)
    {
        var passed = new List<string>();
        // A failed expectation throws InvalidDataException carrying the check name, so Run either
        // returns every name or stops at the first failure.
        void Require(bool value, string name)
        {
            if (!value) throw new InvalidDataException(name);
            passed.Add(name);
        }

        // One source serves every handler-driven relay. The handler answers whatever is requested,
        // so the host is never contacted.
        var source = new VodSource(new Uri("https://fixture.invalid/media"), new Dictionary<string, string>(), "proxy", "", null, null, null, 0);
        // The body holds four of the eight bytes the handler declares, and the read after them
        // throws IOException.
        await using (var relay = new VodRelay(source, new Handler(HttpStatusCode.OK, new BrokenBody(false))))
        {
            await Request(relay);
            Require(relay.BodyInterrupted && relay.Bytes == 4, "body-IOException-recorded");
        }
        // The same body read in converted mode returns 0 after its four bytes, so the body ends
        // short of the declared length without throwing.
        await using (var relay = new VodRelay(source, new Handler(HttpStatusCode.OK, new BrokenBody(true))))
        {
            await Request(relay);
            Require(relay.BodyInterrupted && relay.Bytes == 4, "short-body-recorded");
        }
        // A 403 with an empty body must be recorded as an access failure and not as a broken body.
        await using (var relay = new VodRelay(source, new Handler(HttpStatusCode.Forbidden, new MemoryStream())))
        {
            await Request(relay);
            Require(relay.LastStatus == 403 && relay.Failure == "source-access" && !relay.BodyInterrupted, "403-is-not-transport");
        }
        // Eight zero bytes match the declared Content-Length exactly, which gives the
        // normal-completion baseline.
        await using (var relay = new VodRelay(source, new Handler(HttpStatusCode.OK, new MemoryStream(new byte[8]))))
        {
            await Request(relay);
            Require(!relay.BodyInterrupted && relay.Bytes == 8, "complete-body-is-not-interrupted");
        }
        // Entered fires only once the relay is inside the upstream read, so Cancel lands mid-copy.
        var stalled = new StalledBody();
        await using (var relay = new VodRelay(source, new Handler(HttpStatusCode.OK, stalled)))
        {
            // The client stays connected through Cancel, so the copy can only end because of the
            // session cancel.
            using (var client = await Connect(relay))
            {
                await stalled.Entered.Task.WaitAsync(TimeSpan.FromSeconds(3));
                relay.Cancel();
                await UntilIdle(relay);
                Require(!relay.BodyInterrupted, "session-cancel-is-not-transport");
            }
        }
        // The client disconnects while the upstream read is pending. The 50 ms pause comes before
        // the read is released to throw IOException.
        var released = new ReleasedBody();
        await using (var relay = new VodRelay(source, new Handler(HttpStatusCode.OK, released)))
        {
            var client = await Connect(relay);
            await released.Entered.Task.WaitAsync(TimeSpan.FromSeconds(3));
            client.Dispose();
            await Task.Delay(50);
            released.Release.TrySetResult();
            await UntilIdle(relay);
            Require(!relay.BodyInterrupted, "client-seek-disconnect-is-not-transport");
        }
        await using (var relay = new VodRelay(source, new Handler(HttpStatusCode.OK, new StalledBody())))
        {
            // The client waits up to 35 seconds while the stalled body never yields, so the relay
            // must end the copy first. If the client timeout fired first, CopyToAsync would throw
            // and the check would fail.
            await Request(relay, 35);
            Require(relay.BodyInterrupted, "30-second-upstream-read-timeout-recorded");
        }
        // The wrapper fixes the duration at 120 seconds, so at = 100 is 20 s from the end and at =
        // 90 is exactly 30 s. At 89.9 the position is just over 30 s from the end, and an
        // interrupted EOF there must reconnect.
        Require(!NeedsReconnect(null, true, 200, "", true, 100), "eof-last-20-seconds-is-normal"); // near-EOF
        Require(!NeedsReconnect(null, true, 200, "transport", true, 90), "eof-exactly-30-seconds-is-normal"); // exactly 30 s
        Require(NeedsReconnect(null, true, 200, "", true, 89.9), "interrupted-early-eof-recovers");
        Require(!NeedsReconnect(null, true, 200, "", false, 10), "early-eof-without-relay-failure-unchanged");
        // The error value comes without EOF, which is the engine-error path.
        Require(NeedsReconnect(-1, false, 200, "", false, 100), "engine-error-recovers");          // engine error
        Require(NeedsReconnect(null, false, 200, "transport", false, 100), "transport-failure-recovers");// interrupted copy
        // A 401 or 403 status outweighs both the engine error and the interrupted transport flag.
        Require(!NeedsReconnect(-1, false, 401, "transport", true, 100), "401-path-unchanged"); // 401 path
        Require(!NeedsReconnect(-1, false, 403, "transport", true, 100), "403-path-unchanged"); // 403 path

        // The expected tuples pair the attempt counter that should follow with the failure to
        // report, where null means keep trying.
        var zero = TimeSpan.Zero;
        var exhausted = TimeSpan.FromMinutes(3);
        // Offline for one second under three minutes: the attempt stays at 1. At exactly three
        // minutes the result becomes "network" without spending an attempt.
        Require(VodSession.ReconnectAfterFailure(1, false, exhausted - TimeSpan.FromSeconds(1), 0, 0) == (1, null), "offline-does-not-use-an-attempt"); // offline: wait, no attempt
        Require(VodSession.ReconnectAfterFailure(1, false, exhausted, 0, 0) == (1, "network"), "three-minute-offline-limit"); // three-minute offline limit
        // Online failures advance the attempt, from 1 to 2, and the step from 2 to 3 exhausts the
        // retries as "network".
        Require(VodSession.ReconnectAfterFailure(1, true, zero, 0, 0) == (2, null), "online-failure-uses-an-attempt"); // online failure uses an attempt
        Require(VodSession.ReconnectAfterFailure(2, true, zero, 0, 0) == (3, "network"), "exhausted-retries-fail-as-network"); // exhausted online retries
        // A status in the fourth argument maps 401 and 403 alike to "source-denied". In the fifth
        // argument, 401 gives "media" and 403 gives "source-denied". The attempt never advances.
        Require(VodSession.ReconnectAfterFailure(2, false, exhausted, 401, 0) == (2, "source-denied"), "request-401-keeps-source-denied"); // request 401 not network
        Require(VodSession.ReconnectAfterFailure(2, false, exhausted, 403, 0) == (2, "source-denied"), "request-403-keeps-source-denied"); // request 403 not network
        Require(VodSession.ReconnectAfterFailure(2, false, exhausted, 0, 401) == (2, "media"), "relay-401-keeps-media"); // relay 401 unchanged
        Require(VodSession.ReconnectAfterFailure(2, false, exhausted, 0, 403) == (2, "source-denied"), "relay-403-keeps-source-denied"); // relay 403 unchanged
        // DNS errors and socket errors nested as the inner exception count as connection failures.
        // An exception carrying an HTTP status does not.
        Require(VodRelay.IsConnectionFailure(new HttpRequestException(HttpRequestError.NameResolutionError)), "dns-failure-waits-for-network");
        Require(VodRelay.IsConnectionFailure(new HttpRequestException(null, new SocketException((int)SocketError.NetworkUnreachable))), "wrapped-socket-failure-waits-for-network");
        Require(!VodRelay.IsConnectionFailure(new HttpRequestException(null, null, HttpStatusCode.ServiceUnavailable)), "http-response-is-not-offline");
        await CheckImmediateProgress(journal, Require);
        await CheckAlternating(Require);
        return passed.ToArray();
    }

    /// <summary>
    /// The sender fails report 1 with a DNS error. The delay callback signals waiting and asks for
    /// a one-minute wait, so the retry can only finish inside the 3-second window if the second
    /// Submit, flagged true, wakes it. sent must then be [1, 2]: the retry carries the newer report
    /// rather than resending the first.
    /// </summary>
    private static async Task CheckImmediateProgress(Journal journal, Action<bool, string> require)
    {
        var scope = new ProgressScope("fixture", "home", "retry-on-reconnect");
        var waiting = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var sent = new List<long>();
        var progress = new VodProgress(journal, scope, (report, _) =>
        {
            sent.Add(report.Report);
            if (report.Report == 1) throw new HttpRequestException(HttpRequestError.NameResolutionError);
            return Task.FromResult(true);
        }, _ =>
        {
            waiting.TrySetResult();
            return TimeSpan.FromMinutes(1);
        });
        var initial = new Snapshot(1, "fixture-session", 7, 3, 41, 6000, 24000, 1000, "playing");
        progress.Submit(initial, false);
        try
        {
            await waiting.Task.WaitAsync(TimeSpan.FromSeconds(3));
            progress.Submit(initial with { Report = 2, Position = 6500 }, true);
            await progress.RetryFinished().WaitAsync(TimeSpan.FromSeconds(3));
            require(!progress.Held && sent.SequenceEqual([1, 2]), "reconnect-wakes-progress-with-latest-position");
        }
        finally
        {
            // When the check fails before the held report clears, a stopped report is passed to
            // Finish.
            if (progress.Held) await progress.Finish(initial with { Report = 3, State = "stopped" });
        }
    }

    /// <summary>
    /// Report offsets alternate between 0 and 3 GiB twenty times, yet only two upstream requests
    /// may be made. The relay must therefore keep each unfinished response open and continue from
    /// it. A read 1 MiB ahead and a return to 3 GiB must also reuse them.
    /// </summary>
    private static async Task CheckAlternating(Action<bool, string> require)
    {
        await using var fixture = new VodFixture(null);
        var source = new VodSource(new Uri(fixture.Origin, "alternating"), new Dictionary<string, string>(), "proxy", "", null, null, null, 0);
        await using var relay = new VodRelay(source, null);
        const long far = VodFixture.AlternatingOffset;
        // One 40-second budget covers the whole sequence, including the 19-second wait.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        for (int i = 0; i < 20; i++)
        {
            await ReadAlternating(relay, 0, 65_536, timeout.Token);
            await ReadAlternating(relay, far, 65_536, timeout.Token);
        }
        require(fixture.MediaRequests == 2 && fixture.AlternatingOpen == 2, "20-round-trips-use-two-upstream-requests-with-matching-bytes");
        await ReadAlternating(relay, far + 1_048_576, 65_536, timeout.Token);
        await ReadAlternating(relay, far, 65_536, timeout.Token);
        require(fixture.MediaRequests == 2, "seek-ahead-and-replay-history-use-existing-response");
        // After the fixture drops its open responses, the next read needs a third request and must
        // not be recorded as a failure.
        fixture.DropAlternating();
        await ReadAlternating(relay, far + 2_097_152, 65_536, timeout.Token);
        require(fixture.MediaRequests == 3 && !relay.BodyInterrupted && relay.Failure == "", "broken-parked-response-is-replaced-without-recovery");
        // A parked response must still be open after 19 idle seconds and must close within about 3
        // s more. If it does not, the loop's token throws TaskCanceledException.
        await Task.Delay(TimeSpan.FromSeconds(19), timeout.Token);
        require(fixture.AlternatingOpen > 0, "parked-response-survives-before-expiry");
        using (var expiry = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token))
        {
            expiry.CancelAfter(TimeSpan.FromSeconds(3));
            while (fixture.AlternatingOpen != 0) await Task.Delay(10, expiry.Token);
        }
        require(!relay.BodyInterrupted && relay.Failure == "", "parked-responses-expire-without-recovery");
        await ReadAlternating(relay, far, 65_536, timeout.Token);
        require(fixture.MediaRequests == 4, "expired-response-uses-new-request");
        // Cancel must close the remaining parked response within 3 s, still without recording a
        // failure.
        relay.Cancel();
        using (var expiry = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token))
        {
            expiry.CancelAfter(TimeSpan.FromSeconds(3));
            while (fixture.AlternatingOpen != 0) await Task.Delay(10, expiry.Token);
        }
        require(!relay.BodyInterrupted && relay.Failure == "", "cancel-closes-parked-response-without-recovery");
    }

    /// <summary>
    /// Headers are read one byte at a time until CRLFCRLF or 1024 bytes, so no body byte is taken
    /// with them. At start 0 the expected headers are "bytes 0-3288334335/3288334336" and
    /// Content-Length 3288334336. Only count bytes are then compared with AlternatingByte. The
    /// client closes far before the body ends.
    /// </summary>
    private static async Task ReadAlternating(VodRelay relay, long start, int count, CancellationToken ct)
    {
        using (var client = await Connect(relay, start))
        {
            var stream = client.GetStream();
            var prefix = new List<byte>();
            var oneByte = new byte[1];
            do
            {
                await stream.ReadExactlyAsync(oneByte, ct);
                prefix.Add(oneByte[0]);
            } while (prefix.Count < 1024 && !prefix.TakeLast(4).SequenceEqual<byte>([13, 10, 13, 10]));
            var headers = Encoding.ASCII.GetString(prefix.ToArray());
            const long total = VodFixture.AlternatingLength;
            if (!headers.StartsWith("HTTP/1.1 206 ", StringComparison.Ordinal)
                || !headers.Contains($"Content-Range: bytes {start}-{total - 1}/{total}\r\n")
                || !headers.Contains($"Content-Length: {total - start}\r\n"))
                throw new InvalidDataException("alternating response headers");
            var bytes = new byte[count];
            await stream.ReadExactlyAsync(bytes, ct);
            for (int i = 0; i < bytes.Length; i++)
                if (bytes[i] != VodFixture.AlternatingByte(start + i))
                    throw new InvalidDataException($"alternating response at byte {start + i}");
        }
        await UntilIdle(relay);
    }

    /// <summary>
    /// Sends a minimal HTTP/1.1 GET for the relay's path to its loopback port, with an open-ended
    /// Range header only when start is given. The caller owns the returned client and reads the
    /// response.
    /// </summary>
    private static async Task<TcpClient> Connect(VodRelay relay, long? start = null)
    {
        var uri = new Uri(relay.Url);
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, uri.Port);
        var range = start is null ? "" : $"Range: bytes={start}-\r\n";
        await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(
            $"GET {uri.AbsolutePath} HTTP/1.1\r\nHost: localhost\r\n{range}\r\n"));
        return client;
    }

    /// <summary>
    /// Drains the whole response and throws OperationCanceledException if the relay keeps the
    /// connection open past the given seconds. It then waits until idle so the relay's fields are
    /// settled.
    /// </summary>
    private static async Task Request(VodRelay relay, int seconds = 3)
    {
        using var client = await Connect(relay);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        await client.GetStream().CopyToAsync(Stream.Null, timeout.Token);
        await UntilIdle(relay);
    }

    /// <summary>
    /// Polls every 5 ms and throws TimeoutException if any relay work is still active after 3
    /// seconds.
    /// </summary>
    private static async Task UntilIdle(VodRelay relay)
    {
        var until = DateTime.UtcNow.AddSeconds(3);
        while (relay.Active != 0)
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            await Task.Delay(5);
        }
    }

    internal static bool NeedsReconnect(int? error, bool eof, int status = 200, string failure = "", bool interrupted = false, double at = 100) =>
        VodSession.NeedsReconnect(error, eof, status, failure, interrupted, 120, at);

    /// <summary>
    /// Every request gets the same body stream, with Content-Length fixed at eight whatever the
    /// stream holds.
    /// </summary>
    private sealed class Handler(HttpStatusCode status, Stream body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status)
            {
                Content = new StreamContent(body) { Headers = { ContentLength = 8 } }
            });
    }

    /// <summary>
    /// The stream holds four bytes, so Position equals Length from the second read. Unconverted, it
    /// then throws IOException; converted, it returns 0. Only the Memory overload of ReadAsync is
    /// overridden.
    /// </summary>
    private sealed class BrokenBody(bool converted) : MemoryStream(new byte[4])
    {
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
            Position == Length && !converted ? throw new IOException() : base.ReadAsync(buffer, ct);
    }
    private sealed class ReleasedBody : MemoryStream
    {
        internal readonly TaskCompletionSource Entered = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal readonly TaskCompletionSource Release = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Once Release is set, the read always throws IOException. If the token is cancelled
        /// first, WaitAsync throws OperationCanceledException instead.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            Entered.TrySetResult();
            await Release.Task.WaitAsync(ct);
            throw new IOException();
        }
    }
    private sealed class StalledBody : MemoryStream
    {
        internal readonly TaskCompletionSource Entered = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// The infinite delay ends only when ct is cancelled, and it then throws
        /// TaskCanceledException to the relay.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            Entered.TrySetResult();
            await Task.Delay(Timeout.InfiniteTimeSpan, ct);
            return 0;
        }
    }
}
