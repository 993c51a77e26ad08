/*
 * Turns lazy local image URIs into ticketed ones by asking the server in batches. Resolve first
 * answers from minted while an answer is younger than Fresh. Otherwise it adds the path to the
 * open Batch for that HttpClient, which is sent by FlushLater after Gather, or at once when it
 * reaches MaxBatch. Send posts through the injected delegate and completes the batch's task for
 * every waiter, with null on any failure. Clear bumps generation so that answers arriving
 * afterwards are not remembered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Norrevel.Windows.Dev;

// One POST carries every distinct lazy local poster URL gathered within a short window (or until the batch
// is full); a cancelled waiter leaves the batch's task untouched. Answers are reused while fresh.
internal sealed class LazyImageTickets
{
    internal const string Header = "X-Norrevel-Lazy-Image-Tickets";
    internal const string Endpoint = "auth/norrevel/image-tickets";
    internal const int MaxBatch = 200;
    internal static readonly TimeSpan Fresh = TimeSpan.FromMinutes(4), Gather = TimeSpan.FromMilliseconds(30);
    readonly Func<HttpClient, IReadOnlyList<string>, CancellationToken, Task<Dictionary<string, string?>?>> post;
    readonly Func<DateTimeOffset> now;
    readonly object gate = new();
    /// <summary>
    /// Maps authority plus path and query to the returned ticket path and the moment it arrived.
    /// </summary>
    readonly Dictionary<string, (string Url, DateTimeOffset At)> minted = new();
    /// <summary>
    /// At most one gathering batch per HttpClient; a batch leaves this map before it is sent, so
    /// later callers start a new one.
    /// </summary>
    readonly Dictionary<HttpClient, Batch> open = new();
    long generation;
    internal int Posts;

    sealed class Batch
    {
        internal readonly List<string> Urls = new();
        internal readonly TaskCompletionSource<Dictionary<string, string?>?> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    internal LazyImageTickets(Func<HttpClient, IReadOnlyList<string>, CancellationToken, Task<Dictionary<string, string?>?>>? post = null, Func<DateTimeOffset>? now = null)
    { this.post = post ?? Post; this.now = now ?? (() => DateTimeOffset.UtcNow); }

    // a local private URI asking for a ticket it does not carry yet
    internal static bool IsLazy(Uri uri)
    {
        if (!SpoilerPosterTickets.IsLocalPrivate(uri)) return false;
        // Only parameter names count: lazy must be present and ticket absent whatever their
        // values, so ?lazy=1&w=300 is lazy and ?lazy&ticket=x is not.
        var names = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=', 2)[0]).ToArray();
        return names.Contains("lazy") && !names.Contains("ticket");
    }

    /// <summary>
    /// Scheme, host and port of the origin come first, so the same path on another server gets its
    /// own ticket.
    /// </summary>
    static string Key(Uri origin, string raw) => origin.GetLeftPart(UriPartial.Authority) + raw;

    internal async Task<Uri?> Resolve(HttpClient client, Uri origin, Uri lazy, CancellationToken cancellation)
    {
        var raw = lazy.PathAndQuery;
        var key = Key(origin, raw);
        Batch batch;
        bool send = false;
        Dictionary<string, string?>? map;
        long stamp;
        object gate = this.gate; Monitor.Enter(gate);
        try
        {
            // The generation read here is compared again after the await, so an answer to a
            // request made before Clear is not stored.
            stamp = generation;
            // Example: an answer minted at time t is reused by calls made before t plus four
            // minutes; after that the path is batched again.
            if (minted.TryGetValue(key, out var remembered) && now() - remembered.At < Fresh)
                return CatalogRules.ImageUri(origin, remembered.Url);
            if (!open.TryGetValue(client, out batch!))
            {
                batch = new Batch();
                open[client] = batch;
                // whichever fires first sends; the other finds the batch gone
                _ = FlushLater(client, batch);
            }
            // A path asked for twice in one batch is posted once, and all its callers share the
            // answer.
            if (!batch.Urls.Contains(raw)) batch.Urls.Add(raw);
            // A full batch leaves open here and is sent below, outside the lock; its FlushLater
            // later finds it gone and does nothing.
            if (batch.Urls.Count >= MaxBatch) { open.Remove(client); send = true; }
        }
        finally { Monitor.Exit(gate); }
        if (send) _ = Send(client, batch);
        // The caller's token only abandons its own wait, and the batch and its POST carry on for
        // others.
        map = await batch.Done.Task.WaitAsync(cancellation).ConfigureAwait(false);
        // A failed post, a missing key or a null answer all yield null, which the cache reports as
        // not found.
        if (map is null || !map.TryGetValue(raw, out var answer) || answer is null) return null;
        gate = this.gate; Monitor.Enter(gate);
        try { if (stamp == generation) minted[key] = (answer, now()); }
        finally { Monitor.Exit(gate); }
        return CatalogRules.ImageUri(origin, answer);
    }

    async Task FlushLater(HttpClient client, Batch batch)
    {
        // Callers arriving within this window join the same batch.
        await Task.Delay(Gather).ConfigureAwait(false);
        lock (gate)
        {
            // full, already sent, or flushed by a newer batch: any of those
            if (!open.TryGetValue(client, out var current) || !ReferenceEquals(current, batch)) return;
            open.Remove(client);
        }
        await Send(client, batch).ConfigureAwait(false);
    }

    async Task Send(HttpClient client, Batch batch)
    {
        try
        {
            Interlocked.Increment(ref Posts);
            string[] urls;
            lock (gate) urls = batch.Urls.ToArray();
            // The POST gets CancellationToken.None so that no single caller can cancel a request
            // others depend on; any exception becomes a null result rather than a fault seen by
            // waiters.
            batch.Done.TrySetResult(await post(client, urls, CancellationToken.None).ConfigureAwait(false));
        }
        catch { batch.Done.TrySetResult(null); }
    }

    // one bounded POST per batch, independent of the caller's token; only local proxy paths are trusted
    static async Task<Dictionary<string, string?>?> Post(HttpClient client, IReadOnlyList<string> urls, CancellationToken cancellation)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The twelve-second limit covers both the request and reading the body.
        timeout.CancelAfter(TimeSpan.FromSeconds(12));
        using var response = await client.PostAsJsonAsync(Endpoint, new { urls }, timeout.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        using var json = await JsonDocument.ParseAsync(stream, cancellationToken: timeout.Token).ConfigureAwait(false);
        if (!json.RootElement.TryGetProperty("urls", out var map) || map.ValueKind != JsonValueKind.Object) return null;
        Dictionary<string, string?> answer = new(StringComparer.Ordinal);
        // Values that are not strings, are empty, are longer than 2048 characters or fall outside
        // /image-proxy/local/ are left out, so their callers get null.
        foreach (var item in map.EnumerateObject())
            if (item.Value.ValueKind == JsonValueKind.String && item.Value.GetString() is { } url && url.Length is > 0 and <= 2048
                && url.StartsWith("/image-proxy/local/", StringComparison.Ordinal))
                answer[item.Name] = url;
        return answer;
    }

    internal void Forget(Uri origin, Uri uri)
    {
        var path = origin.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath;
        lock (gate)
        {
            // Keys are compared without their query, so every remembered variant of the path is
            // forgotten, whatever its parameters.
            foreach (var key in minted.Keys.Where(x => x.Split('?', 2)[0] == path).ToArray())
                minted.Remove(key);
        }
    }

    /// <summary>
    /// Bumping generation keeps answers to requests made before this call out of minted.
    /// </summary>
    internal void Clear()
    {
        KeyValuePair<HttpClient, Batch>[] pending;
        lock (gate) { generation++; minted.Clear(); pending = open.ToArray(); open.Clear(); }
        // Batches that were still gathering are sent now, so their callers still get an answer.
        foreach (var pair in pending) _ = Send(pair.Key, pair.Value);
    }
}
