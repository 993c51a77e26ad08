/*
 * Publishes one remote media source at a random loopback URL and answers each local GET or HEAD by
 * fetching the matching bytes upstream through Fetch, which follows same-origin redirects and
 * rejects responses whose status, type, encoding, length or range do not fit the request. Accept
 * hands every connection to Handle, which parses the request and calls Serve. Serve either resumes
 * a body taken from TakeParked or writes its own header and streams a fresh body through Pipe. An
 * unfinished body can go to Park, where it lives up to 20 seconds in a two-entry list guarded by
 * its own lock and trimmed by one timer. DisposeAsync runs Cancel before waiting on the accept
 * loop and workers.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;

namespace Norrevel.Windows.Dev;

// Serves one upstream media source to local players over a random loopback address, forwarding
// byte ranges and keeping recently interrupted upstream bodies for reuse.
internal sealed class VodRelay : IAsyncDisposable
{
    /// <summary>
    /// Port zero lets the system pick a free port; Url reads the chosen one back after Start.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource stop = new();
    private readonly HttpClient http;
    private readonly VodSource source;
    /// <summary>
    /// Handle drops any request whose target differs from this path of 48 hex characters built from
    /// 24 random bytes.
    /// </summary>
    private readonly string path = "/" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
    /// <summary>
    /// Live connections, used as a set; Accept caps it at eight and Cancel disposes every key to
    /// break pending reads.
    /// </summary>
    private readonly ConcurrentDictionary<TcpClient, byte> clients = new();
    /// <summary>
    /// Handler tasks, guarded by locking the list itself; DisposeAsync waits on a snapshot of it.
    /// </summary>
    private readonly List<Task> workers = [];
    private readonly Task accept;
    /// <summary>
    /// Limits: bytes of history kept per body for scanning back (8 MiB), how far past the read
    /// position a parked body may still serve (2 MiB), and how long a parked body lives (20 s).
    /// </summary>
    private const int HistoryBytes = 8388608;
    private const int SkipBytes = 2097152;
    private const int ParkMilliseconds = 20000;
    /// <summary>
    /// At most two parked bodies, oldest first; each gets now plus the same delay when added, so
    /// expiry times ascend and ExpireParked only needs to check the front.
    /// </summary>
    private readonly List<ParkedBody> parked = [];
    private System.Threading.Timer? parkTimer;
    private int reuseRequests;
    /// <summary>
    /// Diagnostics read from outside: Requests counts every upstream send including redirect hops,
    /// LastStatus keeps the latest status, and Failure keeps a short kind, empty meaning none yet.
    /// </summary>
    internal double FirstResponseMs;
    internal int Requests;
    internal int LastStatus;
    internal string Failure = "";
    internal int Active;
    internal long Bytes;
    internal volatile bool BodyInterrupted;
    internal volatile bool ConnectionFailed;

    internal VodRelay(VodSource value, HttpMessageHandler? handler = null)
    {
        source = value;
        // The client disposes the handler only when one was passed in, leaving the shared handler
        // alive; the 25 s timeout covers the send up to headers, since responses are read with
        // ResponseHeadersRead.
        http = new HttpClient(handler ?? SharedHttp.Handler, handler is not null)
        { Timeout = TimeSpan.FromSeconds(25) };
        listener.Start();
        // Starting the accept loop here means the relay answers as soon as the constructor
        // returns; the task is kept so DisposeAsync can await it.
        accept = Accept();
    }

    internal string Url => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}{path}";

    private async Task Accept()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stop.Token);
                // A ninth simultaneous connection is closed at once without any response.
                if (clients.Count >= 8) { client.Dispose(); continue; }
                clients.TryAdd(client, 0);
                var worker = Handle(client);
                // Finished handler tasks are pruned on each accept so the list holds only recent
                // work.
                lock (workers) { workers.RemoveAll(t => t.IsCompleted); workers.Add(worker); }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (SocketException) when (stop.IsCancellationRequested) { }
    }

    // A DNS failure or a refused connection is a verdict about the endpoint.
    internal static bool IsConnectionFailure(Exception error)
    {
        // Walks the inner-exception chain, so a SocketException wrapped by HttpClient still
        // counts.
        for (Exception? current = error; current is not null; current = current.InnerException)
            if (current is SocketException or HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError })
                return true;
        return false;
    }

    private async Task<HttpResponseMessage> Fetch(string? range, bool head, CancellationToken ct)
    {
        var uri = source.Uri;
        // Three sends at most: the first request plus two redirects; a redirect on the third send
        // fails.
        for (int hop = 0; hop <= 2; hop++)
        {
            using var request = new HttpRequestMessage(head ? HttpMethod.Head : HttpMethod.Get, uri);
            // Identity keeps bodies byte-transparent; any other upstream encoding is refused.
            request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
            foreach (var item in source.Headers) request.Headers.TryAddWithoutValidation(item.Key, item.Value);
            // The range string has already passed TryParse in Handle, so Parse here does not throw
            // on client input.
            if (range is not null) request.Headers.Range = RangeHeaderValue.Parse(range);
            var latency = System.Diagnostics.Stopwatch.StartNew();
            // Counted per send, so a redirected open adds one for each hop; Serve's parking test
            // depends on this count.
            Interlocked.Increment(ref Requests);
            HttpResponseMessage response;
            try
            {
                response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                // A send that reaches headers clears the flag, so ConnectionFailed reflects only
                // the latest attempt.
                ConnectionFailed = false;
            }
            catch (Exception error) when (IsConnectionFailure(error))
            {
                ConnectionFailed = true;
                throw;
            }
            // Only the first answered send sets the latency; zero means not yet measured.
            if (FirstResponseMs == 0) FirstResponseMs = latency.Elapsed.TotalMilliseconds;
            int status = (int)response.StatusCode;
            LastStatus = status;
            if (status is 301 or 302 or 303 or 307 or 308)
            {
                var location = response.Headers.Location;
                response.Dispose();
                if (hop == 2 || location is null) throw new InvalidDataException();
                var next = VodSource.SafeUri(uri, location.ToString(), false);
                // A redirect must keep the source's scheme, host and port; anything else is
                // recorded as redirect-scope.
                if (next.Scheme != source.Uri.Scheme || next.Authority != source.Uri.Authority)
                { Failure = "redirect-scope"; throw new InvalidDataException(); }
                uri = next;
                continue;
            }
            if (status is not 200 and not 206)
            { response.Dispose(); throw new HttpRequestException(null, null, (HttpStatusCode)status); }
            var mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
            // Playlist media types and any non-identity encoding are refused because the relay
            // forwards bytes unchanged.
            if (mediaType.Contains("mpegurl", StringComparison.OrdinalIgnoreCase)
                || mediaType.Contains("dash", StringComparison.OrdinalIgnoreCase)
                || response.Content.Headers.ContentEncoding.Any(x => x != "identity"))
            { response.Dispose(); Failure = "unsupported-playlist"; throw new InvalidDataException(); }
            // A body without a declared length is refused.
            var length = response.Content.Headers.ContentLength;
            if (length is null or < 0)
            {
                response.Dispose();
                throw new InvalidDataException();
            }
            // A partial answer to an unranged request would hand the player a body that does not
            // start at zero.
            if (status == 206 && range is null)
            {
                response.Dispose();
                throw new InvalidDataException();
            }
            if (range is not null)
            {
                var requested = RangeHeaderValue.Parse(range).Ranges.Single();
                var returned = response.Content.Headers.ContentRange;
                // A 200 is accepted for a range only when it starts at zero or is a suffix. A 206
                // needs a complete Content-Range that starts where asked, matches Content-Length,
                // ends no later than a bounded request, and for a suffix ends at the last byte:
                // bytes=-500 on a 1000-byte file needs From 500, since 1000 - 500 equals min(500,
                // 1000).
                if (status == 200 && requested.From is not null and not 0
                    || status == 206 && (returned?.From is null || returned.To is null || returned.Length is null
                        || requested.From is not null && returned.From != requested.From
                        || returned.To - returned.From + 1 != length
                        || requested.To is not null && returned.To > requested.To
                        || requested.From is null && requested.To is not null
                            && returned.Length.Value - returned.From.Value != Math.Min(requested.To.Value, returned.Length.Value)))
                { response.Dispose(); throw new InvalidDataException(); }
            }
            return response;
        }
        throw new InvalidDataException();
    }

    /// <summary>
    /// Scans newest first, dropping bodies that can no longer be parked, and removes and returns
    /// the first whose window covers start, so only one request owns it; the -1 that Serve passes
    /// for bounded or suffix ranges is never covered.
    /// </summary>
    private ParkedBody? TakeParked(long start)
    {
        lock (parked)
        {
            ExpireParked();
            for (int index = parked.Count - 1; index >= 0; index--)
            {
                var candidate = parked[index];
                if (!candidate.CanPark) { parked.RemoveAt(index); candidate.Dispose(); }
                else if (candidate.Covers(start))
                { parked.RemoveAt(index); return candidate; }
            }
            return null;
        }
    }

    private bool Park(ParkedBody body)
    {
        lock (parked)
        {
            if (!body.CanPark || stop.IsCancellationRequested) return false;
            ExpireParked();
            // A third entry evicts and disposes the oldest.
            if (parked.Count == 2) { parked[0].Dispose(); parked.RemoveAt(0); }
            body.Expires = Environment.TickCount64 + ParkMilliseconds;
            parked.Add(body);
            // Re-aims the single timer at the earliest expiry, which is the front entry.
            ScheduleExpiry();
            return true;
        }
    }

    private void ExpireParked()
    {
        // Stops at the first unexpired entry, which is enough because entries are ordered by
        // expiry.
        while (parked.Count > 0 && parked[0].Expires <= Environment.TickCount64)
        { parked[0].Dispose(); parked.RemoveAt(0); }
    }

    private void ScheduleExpiry()
    {
        // Created once and reused; the callback takes the same lock, expires due entries and
        // re-arms itself while any remain.
        parkTimer ??= new System.Threading.Timer(_ =>
        {
            lock (parked)
            {
                ExpireParked();
                if (parked.Count > 0) ScheduleExpiry();
            }
        });
        // One-shot: due at the front entry's expiry, clamped to zero when that is already past.
        parkTimer.Change(Math.Max(0, parked[0].Expires - Environment.TickCount64), Timeout.Infinite);
    }

    private void CloseParked()
    {
        lock (parked)
        {
            // Nulled under the lock so a later ScheduleExpiry would build a new timer; Park
            // refuses bodies once stop is cancelled.
            parkTimer?.Dispose();
            parkTimer = null;
            foreach (var body in parked)
                body.Dispose();
            parked.Clear();
        }
    }

    /// <summary>
    /// Serves one request per connection and always closes it afterwards; exceptions are sorted
    /// into Failure kinds, with a 401 or 403 upstream read as source-access and anything
    /// unclassified as source-format unless a kind is already set.
    /// </summary>
    private async Task Handle(TcpClient client)
    {
        Interlocked.Increment(ref Active);
        try
        {
            using (client)
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
            {
                // Each connection, including its streamed body, gets 30 s in total before the
                // linked token cancels it.
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                var ct = timeout.Token;
                var stream = client.GetStream();
                // Read one byte at a time to stop at the boundary of this request. Reading more would
                // risk consuming an embedded request from a pipelined client.
                var bytes = new List<byte>();
                var one = new byte[1];
                // Headers over 16 KiB end the loop without the blank line, and parsing goes on
                // with what was read.
                while (bytes.Count < 16_384)
                {
                    if (await stream.ReadAsync(one, ct) == 0) return;
                    bytes.Add(one[0]);
                    if (bytes.Count >= 4 && bytes.TakeLast(4).SequenceEqual(new byte[] { 13, 10, 13, 10 })) break;
                }
                var lines = Encoding.ASCII.GetString(bytes.ToArray()).Split("\r\n");
                var request = lines[0].Split(' ');
                // Anything but GET or HEAD on this relay's path closes the connection without a
                // reply.
                if (request.Length != 3 || request[0] is not ("GET" or "HEAD") || request[1] != path) return;
                // Read whether the player opens the stream at zero or scans into it.
                var header = lines.FirstOrDefault(x => x.StartsWith("Range:", StringComparison.OrdinalIgnoreCase));
                string? range = null;
                long? openStart = 0;
                if (header is not null)
                {
                    // Drops the six characters of "Range:" to keep the value, such as bytes=1000-.
                    range = header[6..].Trim();
                    // Only a single byte range is forwarded; several ranges or another unit close
                    // the connection.
                    if (!RangeHeaderValue.TryParse(range, out var parsedRange) || parsedRange.Unit != "bytes" || parsedRange.Ranges.Count != 1) return;
                    var requested = parsedRange.Ranges.Single();
                    // openStart is the start of an open-ended range, 1000 for bytes=1000-, and 0
                    // with no Range header; bounded and suffix ranges give null.
                    openStart = requested.To is null ? requested.From : null;
                }
                await Serve(client, stream, range, request[0] == "HEAD", openStart, timeout);
                return;
            }
        }
        catch (OperationCanceledException) { }
        catch (HttpRequestException) when (LastStatus is 401 or 403) { Failure = "source-access"; }
        catch (HttpRequestException) { Failure = "transport"; }
        catch (IOException) { }
        catch (SocketException) { }
        catch (ObjectDisposedException) when (stop.IsCancellationRequested) { }
        catch { if (Failure.Length == 0) Failure = "source-format"; }
        finally
        {
            clients.TryRemove(client, out _);
            client.Dispose();
            Interlocked.Decrement(ref Active);
        }
    }

    /// <summary>
    /// Copies body bytes from offset to the client up to End, replaying consumed bytes from history
    /// and reading upstream only past them. Returns true when delivery stopped early with the body
    /// still sound, making it a parking candidate, and false when End was reached or the body broke
    /// after the client had gone.
    /// </summary>
    private async Task<bool> Pipe(TcpClient client, NetworkStream stream, ParkedBody body, long offset, Task closed, CancellationToken ct)
    {
        while (offset < body.End && !closed.IsCompleted && !ClientClosed(client) && !ct.IsCancellationRequested)
        {
            ReadOnlyMemory<byte> bytes;
            if (offset < body.Position) bytes = body.Replay(offset);
            else
            {
                int count;
                try
                {
                    // Null means the watch task finished because the client closed; the pending
                    // upstream read stays attached to the body.
                    if (await body.Read(closed, ct) is not int read) return true;
                    count = read;
                }
                catch (Exception error) when (IsBodyError(error))
                {
                    // A failing read after the client or relay is gone is not reported as an
                    // interruption.
                    if (stop.IsCancellationRequested || closed.IsCompleted || ClientClosed(client))
                        return false;
                    BodyInterrupted = true;
                    throw;
                }
                // Skips the part of the new block before offset: with Position 1000, count 500 and
                // offset 1200 it sends block bytes 200 to 499.
                bytes = body.Block.AsMemory((int)(offset - body.Position), (int)(body.Position + count - offset));
                body.Consume(count);
            }
            try { await stream.WriteAsync(bytes, ct); }
            catch (Exception error) when (error is IOException or SocketException) { return true; }
            offset += bytes.Length;
            Interlocked.Add(ref Bytes, bytes.Length);
        }
        return offset < body.End;
    }

    private static bool IsBodyError(Exception error)
        => error is IOException or HttpRequestException or OperationCanceledException;

    private static byte[] Header(int status, long length, string? range)
    {
        // Connection: close matches Handle serving one request and then closing the socket.
        var text = $"HTTP/1.1 {status} OK\r\nContent-Length: {length}\r\nAccept-Ranges: bytes\r\nConnection: close\r\nContent-Type: application/octet-stream\r\n";
        // For a 206 the upstream Content-Range is passed through unchanged.
        if (range is not null) text += $"Content-Range: {range}\r\n";
        return Encoding.ASCII.GetBytes(text + "\r\n");
    }

    // A half-closed HTTP request still has a readable socket. Only readable-with-no-data means the
    // peer disappeared; an opening or keep-alive request that has data is live.
    private static bool ClientClosed(TcpClient client)
    {
        try { return client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0; }
        catch (SocketException) { return true; }
        catch (ObjectDisposedException) { return true; }
    }

    /// <summary>
    /// Stops intake first, then frees parked bodies and closes live sockets so blocked reads in
    /// Handle end with errors its catches absorb.
    /// </summary>
    internal void Cancel()
    {
        stop.Cancel();
        listener.Stop();
        CloseParked();
        foreach (var client in clients.Keys) client.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        Cancel();
        // The accept loop ends once Cancel has stopped the listener and the token.
        await accept;
        Task[] tasks;
        lock (workers) tasks = workers.ToArray();
        // Handlers get three seconds; on timeout WaitAsync throws, but the totals are still traced
        // and the client and token source disposed.
        try { await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(3)); }
        finally { TraceTotals(); http.Dispose(); stop.Dispose(); }
    }

    /// <summary>
    /// Owns one upstream response while it streams, keeping the read position, a ring of recent
    /// bytes and any read in flight, so a later request can continue from where the last one
    /// stopped.
    /// </summary>
    private sealed class ParkedBody(HttpResponseMessage response, Stream input, long start, long length, bool canPark, CancellationToken stop) : IDisposable
    {
        internal readonly byte[] Block = new byte[131072];
        /// <summary>
        /// Ring indexed by (offset - firstOffset) modulo its length; it grows only before the first
        /// wrap, so resizing never moves stored bytes.
        /// </summary>
        private byte[] history = [];
        private HttpResponseMessage? response = response;
        private Stream? input = input;
        private bool canPark = canPark;
        private readonly CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(stop);
        /// <summary>
        /// The in-flight upstream read; it outlives a departing client, so the next owner awaits
        /// the same read instead of losing its bytes.
        /// </summary>
        private Task<(int Count, System.Runtime.ExceptionServices.ExceptionDispatchInfo? Error)>? pending;
        private bool shortBody;
        private readonly long firstOffset = start;
        internal long Position = start;
        internal long End { get; } = start + length;
        /// <summary>
        /// The whole resource's length: the upstream Content-Range total, or End for a 200.
        /// </summary>
        internal long Total { get; } = response.Content.Headers.ContentRange?.Length ?? start + length;
        internal long Expires;
        /// <summary>
        /// Parkable only while allowed, not cut short, and not holding a finished read that hit EOF
        /// or an error.
        /// </summary>
        internal bool CanPark => canPark && !shortBody && pending is not (
        { IsCompletedSuccessfully: true,
          Result: { Count: <= 0 } or { Error: not null } });
        /// <summary>
        /// With firstOffset 0, Position 10 MiB and an 8 MiB history, offsets from 2 MiB up to 12
        /// MiB, and below End, are covered.
        /// </summary>
        internal bool Covers(long offset) => offset >= Math.Max(firstOffset, Position - history.Length) && offset < End && offset - Position <= SkipBytes;

        internal ReadOnlyMemory<byte> Replay(long offset)
        {
            // The span stops at the array's end, so callers loop for wrapped data: with an 8 MiB
            // history, Position 9 MiB and offset 1.5 MiB it returns 6.5 MiB, then from index 0 the
            // last 1 MiB.
            int index = (int)((offset - firstOffset) % history.Length);
            return history.AsMemory(index, (int)Math.Min(Position - offset, history.Length - index));
        }

        internal async Task<int?> Read(Task closed, CancellationToken ct)
        {
            if (closed.IsCompleted) return null;
            pending ??= ReadUpstream();
            // Races the read against the client closing, bounded by ct; if closed wins, the read
            // is left pending for later.
            var completed = await (Task.WhenAny(pending, closed).WaitAsync(ct));
            if (ReferenceEquals(completed, closed)) return null;
            var (count, error) = await pending;
            // Throw keeps the original stack; marking the body short makes CanPark refuse it.
            if (error is not null) { shortBody = true; error.Throw(); }
            // Zero bytes before End means upstream ended early; zero at End is returned as-is.
            shortBody = count == 0 && Position < End;
            if (shortBody) throw new EndOfStreamException();
            return count;
        }

        // Retain the same delivered bytes the consumer may need to scan back into, up to an 8 MiB
        // newest window.
        internal void Consume(int count)
        {
            // Clearing pending lets the next Read start a new upstream read.
            pending = null;
            if (canPark && count > 0)
            {
                // The ring follows bytes seen so far, capped at 8 MiB, and at least doubles: 128
                // KiB after the first block, 256 KiB after the second, then 512 KiB.
                int want = (int)Math.Min(HistoryBytes, Position - firstOffset + count);
                if (history.Length < want) Array.Resize(ref history, Math.Min(HistoryBytes, Math.Max(want, Math.Max(Block.Length, history.Length * 2))));
                int index = (int)((Position - firstOffset) % history.Length);
                int first = Math.Min(count, history.Length - index);
                // Copies in at most two pieces, wrapping the remainder to the start of the ring.
                Block.AsSpan(0, first).CopyTo(history.AsSpan(index));
                Block.AsSpan(first, count - first).CopyTo(history);
            }
            Position += count;
        }

        /// <summary>
        /// Errors are captured rather than thrown so the task always succeeds and CanPark can
        /// inspect its result; each read gets its own 30 s limit.
        /// </summary>
        private async Task<(int Count, System.Runtime.ExceptionServices.ExceptionDispatchInfo? Error)> ReadUpstream()
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                return (await input!.ReadAsync(Block, timeout.Token), null);
            }
            catch (Exception error)
            {
                return (0, System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error));
            }
        }

        public void Dispose()
        {
            // Cancelling the lifetime ends any pending upstream read before the response is
            // released.
            lifetime.Cancel();
            response!.Dispose();
            lifetime.Dispose();
        }
    }

    private async Task Serve(TcpClient client, NetworkStream stream, string? range, bool head, long? openStart, CancellationTokenSource timeout)
    {
        // -1 stands for any request that is not an open-ended range.
        var body = TakeParked(openStart ?? -1);
        Task? disconnect = null;
        if (body is not null)
        {
            disconnect = WatchClient(stream, timeout.Token);
            try
            {
                // Reads up to the requested offset before answering, so a body that broke while it
                // was parked is replaced by a fresh request instead of cutting a begun reply short.
                while (!head && openStart >= body.Position && await body.Read(disconnect, timeout.Token) is int count) body.Consume(count);
            }
            catch (Exception error) when (IsBodyError(error) && !timeout.Token.IsCancellationRequested)
            {
                body.Dispose();
                body = null;
            }
        }
        if (body is not null)
        {
            reuseRequests++;
            bool keep;
            try
            {
                // The reply describes the rest of the parked body from the requested offset.
                var start = openStart!.Value;
                await stream.WriteAsync(Header(range is null ? 200 : 206, body.End - start,
                    range is null ? null : $"bytes {start}-{body.End - 1}/{body.Total}"), timeout.Token);
                keep = head || await Pipe(client, stream, body, start, disconnect!, timeout.Token);
            }
            catch
            {
                if (Failure.Length == 0
                    && !timeout.Token.IsCancellationRequested)
                    Failure = "truncated-upstream";
                // After an error the body still counts as done if the client is connected and
                // every byte has been read.
                keep = client.Connected && body.End <= body.Position;
            }
            // Kept for another request only when it stopped early, still parkable, with no further
            // client data and accepted by Park; otherwise the upstream response is released.
            if (!keep || !body.CanPark || client.Available != 0 || !Park(body)) body.Dispose();
            return;
        }
        // Counts this open's sends, so a redirected open (several sends) is told apart.
        var sends = Volatile.Read(ref Requests);
        var response = await Fetch(range, head, timeout.Token);
        var mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
        if (mediaType.Contains("mpegurl", StringComparison.OrdinalIgnoreCase)
            || mediaType.Contains("dash", StringComparison.OrdinalIgnoreCase)
            || response.Content.Headers.ContentEncoding.Any(x => x != "identity"))
        {
            response.Dispose();
            Failure = "unsupported-playlist";
            return;
        }
        int status = (int)response.StatusCode;
        if (status is < 200 or > 399)
        {
            response.Dispose();
            Failure = "unsupported-playlist";
            return;
        }
        var length = response.Content.Headers.ContentLength;
        if (length is null or < 0)
        {
            response.Dispose();
            throw new InvalidDataException();
        }
        System.Net.Http.Headers.ContentRangeHeaderValue? rangeMetadata = null;
        long firstBodyOffset;
        if (status == 206 && length is not null && range is not null)
        {
            var requested = RangeHeaderValue.Parse(range).Ranges.Single();
            var returned = response.Content.Headers.ContentRange;
            rangeMetadata = returned;
            if (status == 200 && requested.From is not null and not 0
                || status == 206 && (returned?.From is null || returned.To is null || returned.Length is null
                    || requested.From is not null && returned.From != requested.From
                    || returned.To - returned.From + 1 != length
                    // A bounded request must not come back wider than asked (RFC 7233 §4.1).
                    || requested.To is not null && returned.To > requested.To
                    || requested.From is null && requested.To is not null
                        && returned.Length.Value - returned.From.Value != Math.Min(requested.To.Value, returned.Length.Value)))
                { response.Dispose(); throw new InvalidDataException(); }
        }
        // Serve the body exactly as the open described it: a full response for a plain open, nothing
        // but the requested span for a range open. Content-Range stays the upstream's own.
        if (status == 206 && length is not null && range is not null)
        {
            var requested = RangeHeaderValue.Parse(range).Ranges.Single();
            // The body starts at the range start, or for a suffix range at the total minus the
            // suffix, floored at 0: bytes=-500 on a 1000-byte file starts at 500.
            firstBodyOffset = requested.From ?? Math.Max(0, rangeMetadata!.Length!.Value - requested.To!.Value);
        }
        else
        {
            firstBodyOffset = 0;
        }
        // Only a 206 carries the upstream Content-Range; a 200 header declares the full length
        // alone.
        string? contentRange = status == 206 ? rangeMetadata!.ToString() : null;
        var header = Header(status, length ?? 0, contentRange);
        try
        {
            await stream.WriteAsync(header, timeout.Token);
            if (head)
            {
                response.Dispose();
                return;
            }
            var input = await response.Content.ReadAsStreamAsync(timeout.Token);
            // Parking is allowed only for a known length when this open took a single upstream
            // send and the source is Verified, so a redirected open, which counts several sends,
            // never parks.
            var fresh = new ParkedBody(response, input, firstBodyOffset, length!.Value, length is not null && Requests - sends == 1 && source.Verified, stop.Token);
            // Completes when the player closes its side, which lets Pipe stop waiting on upstream.
            var disconnected = WatchClient(stream, timeout.Token);
            // Returns without disposing only when Park took ownership of the unfinished body.
            if (await Pipe(client, stream, fresh, firstBodyOffset, disconnected, timeout.Token) && fresh.CanPark && client.Available == 0 && Park(fresh)) return;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // The body was abandoned mid-stream after the header committed a declared length. A
            // consumer must read that as truncation at once, never as a complete upstream to retry.
            BodyInterrupted = true;
            throw;
        }
        // Reached when the body was fully sent or could not be parked, so the response is released
        // here.
        response.Dispose();
    }

    private void TraceTotals()
    {
        // One line for the whole session.
        var path = Environment.GetEnvironmentVariable("NORREVEL_PERF_TRACE");
        // Tracing is off unless NORREVEL_PERF_TRACE names a file.
        if (path is null) return;
        // Failures to write the trace are ignored so disposal still finishes.
        try { System.IO.File.AppendAllText(path, $"relay totals new={Requests} reuse={reuseRequests}\n"); }
        catch { }
    }

    // This task ends only because the consumer closed the stream (a read error or EOF) or the
    // session dropped it.
    private static async Task WatchClient(NetworkStream stream, CancellationToken ct)
    {
        try
        {
            var one = new byte[1];
            // Discards anything the player sends; a zero-byte read means it closed its side.
            while (await stream.ReadAsync(one, ct) != 0) { }
        }
        catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
        {
        }
    }
}
