/*
 * Runs a loopback HTTP relay that hands a player local addresses made of a random capability token
 * and a hashed route key, each standing for one validated upstream address. The constructor starts
 * the listener, maps the entry address and launches the accept loop. Each connection runs Handle,
 * which looks up its route, fetches upstream with at most two validated redirects, and then either
 * rewrites a playlist through Rewrite and Map or streams bytes through unchanged. The routes table
 * is shared by Map and Handle under a lock, and the counters are updated with Interlocked. Cancel
 * stops everything, and DisposeAsync then waits briefly for workers.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Norrevel.Windows.Dev;

internal sealed class LiveRelay : IAsyncDisposable
{
    private readonly Uri origin;
    private readonly string prefix;
    /// <summary>
    /// Forty-eight hex characters from 24 random bytes; a request path that does not start with "/"
    /// + cap + "/" is dropped without a reply.
    /// </summary>
    private readonly string cap;
    private readonly TcpListener listener;
    private readonly CancellationTokenSource stop = new();
    private readonly HttpClient http;
    private readonly ConcurrentDictionary<TcpClient, byte> clients = new();
    /// <summary>
    /// Keyed by the SHA-256 hex of the absolute URI, so one upstream address always gets the same
    /// key; Seen is refreshed on every map and every hit.
    /// </summary>
    private readonly Dictionary<string, (Uri Uri, DateTime Seen)> routes = [];
    private readonly List<Task> workers = [];
    private readonly Task accept;
    /// <summary>
    /// Requests counts accepted connections, not upstream fetches; FailureStatus keeps the last
    /// upstream status that was neither 200 nor 206.
    /// </summary>
    internal int Requests, FailureStatus;
    internal int Active;
    internal long Bytes;
    internal string Failure = "";
    internal LiveRelay(Uri origin, long channel, Uri entry, HttpMessageHandler? handler = null)
    {
        this.origin = origin;
        prefix = $"/schedule/{channel}/";
        cap = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        // Port 0 lets the system choose a port, and Map reads it back from LocalEndpoint, so
        // listener.Start must run before Map.
        listener = new(IPAddress.Loopback, 0);
        // Redirects are off so Handle can validate every hop itself, and decompression is off so
        // Content-Length and Content-Range pass through unchanged.
        http = new(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = SharedHttp.UseProxy, AutomaticDecompression = DecompressionMethods.None }) { Timeout = TimeSpan.FromSeconds(45) };
        listener.Start();
        try { Url = Map(Validate(entry)); }
        catch { listener.Stop(); http.Dispose(); stop.Dispose(); throw; }
        accept = Accept();
    }
    internal string Url { get; }
    internal Uri Validate(Uri uri)
    {
        Uri value = VodSource.SafeUri(origin, uri.AbsoluteUri, true);
        // The path must begin with /schedule/{channel}/ and may not contain '%' or '\', so the
        // prefix check runs on the literal path.
        if (!value.AbsolutePath.StartsWith(prefix, StringComparison.Ordinal) || value.AbsolutePath.Contains('%') || value.AbsolutePath.Contains('\\')) throw new InvalidDataException();
        return value;
    }
    private string Map(Uri uri)
    {
        Validate(uri);
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri)));
        lock (routes)
        {
            DateTime now = DateTime.UtcNow;
            foreach (string old in routes.Where(x => now - x.Value.Seen > TimeSpan.FromMinutes(10)).Select(x => x.Key).ToArray()) routes.Remove(old);
            // Entries idle for more than 10 minutes are pruned first; once 2048 remain, only
            // existing keys can be refreshed, and a new key throws, which fails the whole Rewrite.
            if (routes.Count >= 2048 && !routes.ContainsKey(key)) throw new InvalidDataException();
            routes[key] = (uri, now);
        }
        return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/{cap}/{key}";
    }
    internal string Rewrite(string text, Uri from)
    {
        // Accepts at most 2,097,152 characters, and the text must start with #EXTM3U once a
        // leading BOM, spaces and line breaks are skipped.
        if (text.Length > 2097152 || !text.TrimStart('\uFEFF', ' ', '\r', '\n').StartsWith("#EXTM3U", StringComparison.Ordinal)) throw new InvalidDataException();
        // Carriage returns are dropped, so output lines are joined by '\n' only; blank lines are
        // kept as they were.
        return string.Join('\n', text.Replace("\r", "").Split('\n').Select(line =>
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0) return line;
            // On tag lines only URI="..." attributes are replaced, each resolved against the
            // playlist's own address; other tags pass through unchanged.
            if (trimmed[0] == '#') return Regex.Replace(line, "\\bURI=\"([^\"\\r\\n]+)\"", m => $"URI=\"{Map(Validate(new Uri(from, m.Groups[1].Value)))}\"", RegexOptions.IgnoreCase);
            // Any other non-blank line is treated as a URI, and one address outside the prefix
            // throws, rejecting the whole playlist.
            return Map(Validate(new Uri(from, trimmed)));
        }));
    }
    private async Task Accept()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client = await listener.AcceptTcpClientAsync(stop.Token);
                // When 12 connections are already open, a new one is closed at once with no
                // response.
                if (clients.Count >= 12) { client.Dispose(); continue; }
                clients.TryAdd(client, 0);
                Task worker = Handle(client);
                // Finished tasks are removed so DisposeAsync waits only on running workers.
                lock (workers) { workers.RemoveAll(t => t.IsCompleted); workers.Add(worker); }
            }
        }
        catch (OperationCanceledException) { }
        catch (SocketException) when (stop.IsCancellationRequested) { }
    }
    /// <summary>
    /// The reason phrase is always "OK" whatever the status; extra must end each header with CRLF,
    /// and Connection: close means one request per connection.
    /// </summary>
    private static async Task Header(Stream stream, int status, long? length, string type, string extra, CancellationToken ct) =>
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} OK\r\nConnection: close\r\nCache-Control: no-store\r\nContent-Type: {type}\r\n{(length is { } value ? $"Content-Length: {value}\r\n" : "")}{extra}\r\n"), ct);
    /// <summary>
    /// Cancellation and socket errors end quietly; HttpRequestException sets Failure to
    /// "transport", and any other exception, including the InvalidDataException from validation,
    /// sets "manifest-scope".
    /// </summary>
    private async Task Handle(TcpClient client)
    {
        Interlocked.Increment(ref Active);
        Interlocked.Increment(ref Requests);
        try
        {
            using (client)
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
            {
                // The 50-second limit covers the whole exchange, including streaming a segment
                // body.
                timeout.CancelAfter(TimeSpan.FromSeconds(50));
                CancellationToken ct = timeout.Token;
                var stream = client.GetStream();
                List<byte> raw = [];
                byte[] one = new byte[1];
                // Reads one byte at a time until CRLFCRLF so no byte past the headers is consumed;
                // after 16384 bytes it parses whatever arrived.
                while (raw.Count < 16384) { if (await stream.ReadAsync(one, ct) == 0) return; raw.Add(one[0]); if (raw.Count >= 4 && raw.TakeLast(4).SequenceEqual<byte>([13, 10, 13, 10])) break; }
                string[] lines = Encoding.ASCII.GetString(raw.ToArray()).Split("\r\n");
                string[] requestLine = lines[0].Split(' ');
                if (requestLine is not [var method, _, _] || method is not ("GET" or "HEAD") || !requestLine[1].StartsWith("/" + cap + "/", StringComparison.Ordinal)) return;
                // With a 48-character cap, the key starts at index 50; a query string would stay
                // in the key, and the lookup would then fail.
                string key = requestLine[1][(cap.Length + 2)..];
                Uri uri;
                // A hit refreshes Seen, so routes in active use survive the 10-minute pruning.
                lock (routes) { if (!routes.TryGetValue(key, out var found)) return; uri = found.Uri; routes[key] = (uri, DateTime.UtcNow); }
                string? range = lines.FirstOrDefault(x => x.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))?[6..].Trim();
                // A malformed Range, a unit other than bytes, or more than one range closes the
                // connection without a reply.
                if (range is not null && (!RangeHeaderValue.TryParse(range, out RangeHeaderValue? parsed) || parsed.Unit != "bytes" || parsed.Ranges.Count != 1)) return;
                // hops 0 to 2 allows two redirects; a redirect on the third response throws.
                for (int hops = 0; hops <= 2; hops++)
                {
                    using HttpRequestMessage request = new(HttpMethod.Get, uri);
                    if (range is not null) request.Headers.Range = RangeHeaderValue.Parse(range);
                    request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                    using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                    int statusNumber = (int)response.StatusCode;
                    if (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.RedirectKeepVerb or HttpStatusCode.RedirectMethod or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
                    {
                        if (hops == 2 || response.Headers.Location is null) throw new InvalidDataException();
                        // Location is resolved against the current address and must pass the same
                        // prefix check; the stored route still points to the original address.
                        uri = Validate(new Uri(uri, response.Headers.Location));
                        continue;
                    }
                    // Other upstream statuses are passed on as an empty response with the same
                    // code.
                    if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.PartialContent)) { FailureStatus = statusNumber; await Header(stream, statusNumber, 0, "application/octet-stream", "", ct); return; }
                    if (response.Content.Headers.ContentEncoding.Any(x => x != "identity")) throw new InvalidDataException();
                    string type = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
                    // A playlist is detected by media type or by the .m3u8 extension, buffered up
                    // to 2 MiB, rewritten and always answered with 200.
                    if (type.Contains("mpegurl", StringComparison.OrdinalIgnoreCase) || uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
                    {
                        using Stream body = await response.Content.ReadAsStreamAsync(ct);
                        using MemoryStream memory = new();
                        byte[] bytes = new byte[16384];
                        for (int count; (count = await body.ReadAsync(bytes, ct)) > 0;) { if (memory.Length + count > 2_097_152) throw new InvalidDataException(); memory.Write(bytes, 0, count); }
                        string text = Encoding.UTF8.GetString(memory.ToArray());
                        byte[] rewritten = Encoding.UTF8.GetBytes(Rewrite(text, uri));
                        await Header(stream, 200, rewritten.Length, "application/vnd.apple.mpegurl", "", ct);
                        if (requestLine[0] != "HEAD") await stream.WriteAsync(rewritten, ct);
                        Interlocked.Add(ref Bytes, rewritten.Length);
                        return;
                    }
                    // Copying Content-Range lets a 206 partial response pass through intact.
                    string contentRange = response.Content.Headers.ContentRange is null ? "" : "Content-Range: " + response.Content.Headers.ContentRange + "\r\n";
                    // Content-Length is left out when upstream omits it, and the client then reads
                    // until the connection closes.
                    await Header(stream, statusNumber, response.Content.Headers.ContentLength, type, contentRange, ct);
                    if (requestLine[0] == "HEAD") return;
                    using Stream binary = await response.Content.ReadAsStreamAsync(ct);
                    byte[] buffer = new byte[131072];
                    for (int count; (count = await binary.ReadAsync(buffer, ct)) > 0;) { await stream.WriteAsync(buffer.AsMemory(0, count), ct); Interlocked.Add(ref Bytes, count); }
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (SocketException) { }
        catch (HttpRequestException) { Failure = "transport"; }
        catch { Failure = "manifest-scope"; }
        finally { clients.TryRemove(client, out _); client.Dispose(); Interlocked.Decrement(ref Active); }
    }
    internal void Cancel()
    {
        // A second call does nothing, so both Cancel and DisposeAsync can run it.
        if (stop.IsCancellationRequested) return;
        stop.Cancel();
        listener.Stop();
        // Disposing the sockets unblocks pending reads in Handle.
        foreach (TcpClient client in clients.Keys) client.Dispose();
    }
    public async ValueTask DisposeAsync()
    {
        Cancel();
        await accept;
        Task[] active; lock (workers) active = workers.ToArray();
        // Waits at most 3 seconds; on timeout WaitAsync throws, but finally still disposes the
        // client and token source.
        try { await Task.WhenAll(active).WaitAsync(TimeSpan.FromSeconds(3)); }
        finally { http.Dispose(); stop.Dispose(); }
    }
}
