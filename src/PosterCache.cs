/*
 * Serves image bytes from an in-memory least-recently-used store and joins concurrent callers for
 * one key onto a single fetch. The client-facing Get builds the key and a fetch delegate. That
 * delegate first swaps a lazy local URI for a ticketed one through LazyImageTickets, then
 * downloads through the injected reader. The key-based Get either returns stored bytes or waits on
 * the shared Entry, and Fill stores the result and evicts. One lock guards the entry map, the
 * recency list and the byte total, and Remove must only be called while holding it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Norrevel.Windows.Dev;

// Posters in memory within a byte budget and an entry count, least recently used first out. Callers asking
// for the same key share one download; the last waiter to give up cancels it.
internal sealed class PosterCache
{
    readonly int budget;
    readonly int maxEntries;
    readonly Func<HttpClient, Uri, Uri, CancellationToken, Task<(byte[]?, HttpStatusCode?)>> reader;
    /// <summary>
    /// Sum of stored body lengths only; an in-flight entry adds nothing until Fill stores it.
    /// </summary>
    long bytes;
    /// <summary>
    /// Requests counts fetches actually started and Hits counts callers served from memory; a
    /// caller that joins a download already in flight counts as neither.
    /// </summary>
    internal int Requests;
    internal int Hits;
    internal Action<long, Uri>? OnLocalNotFound;
    internal readonly LazyImageTickets Tickets;
    readonly object gate = new();
    /// <summary>
    /// entries holds both stored and in-flight items, while recent lists only stored keys, oldest
    /// first, and each stored Entry keeps its node so removal needs no search.
    /// </summary>
    readonly Dictionary<string, Entry> entries = new();
    readonly LinkedList<string> recent = new();

    internal PosterCache(int budget = 128 * 1024 * 1024, int maxEntries = 2048, Func<HttpClient, Uri, Uri, CancellationToken, Task<(byte[]?, HttpStatusCode?)>>? reader = null, LazyImageTickets? tickets = null)
    {
        Tickets = tickets ?? new LazyImageTickets();
        this.budget = budget;
        this.maxEntries = maxEntries;
        this.reader = reader ?? PosterTransport.ReadWithStatus;
    }

    internal Task<byte[]?> Get(HttpClient client, Uri origin, long view, string raw, CancellationToken cancellation, int width = 0, bool landscape = false)
    {
        var original = CatalogRules.ImageUri(origin, raw);
        if (original is null) return Task.FromResult<byte[]?>(null);
        var target = ImageRequest.Resize(original, width, landscape);
        // The key combines origin, view and the StripTicket form of the resized URI, so different
        // width or landscape choices get separate entries.
        var keyed = SpoilerPosterTickets.StripTicket(target);
        return Get(origin.AbsoluteUri + "\n" + view + "\n" + keyed.AbsoluteUri, async ct =>
        {
            Interlocked.Increment(ref Requests);
            // A lazy URI is swapped for a ticketed one before download; when no ticket comes back,
            // the image is reported and null is returned, which Fill never stores, so a later call
            // tries again.
            if (LazyImageTickets.IsLazy(target))
            {
                var resolved = await Tickets.Resolve(client, origin, target, ct);
                if (resolved is null)
                {
                    OnLocalNotFound?.Invoke(view, target);
                    return null;
                }
                target = resolved;
            }
            var (body, status) = await reader(client, origin, target, ct);
            // A 404 on a local private image makes the ticket store forget that path, so the next
            // request asks the server for a fresh ticket.
            if (body is null && status == HttpStatusCode.NotFound && SpoilerPosterTickets.IsLocalPrivate(target))
            {
                Tickets.Forget(origin, target);
                OnLocalNotFound?.Invoke(view, target);
            }
            ReviewTrace.Write("image-download", new { provider = ImageRequest.Provider(target), pixels = width, landscape, resized = original != target, bytes = body?.Length ?? 0 });
            return body;
        }, cancellation);
    }

    internal async Task<byte[]?> Get(string key, Func<CancellationToken, Task<byte[]?>> fetch, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var start = false;
        Entry item;
        lock (gate)
        {
            // A hit moves the key to the end of recent, making it the last candidate for eviction.
            if (entries.TryGetValue(key, out var cached) && cached.Bytes is not null)
            {
                recent.Remove(cached.Position!);
                recent.AddLast(cached.Position!);
                Hits++;
                return cached.Bytes;
            }
            // An entry without Bytes is a download in flight, and joining it instead of starting
            // another is what shares one download.
            if (!entries.TryGetValue(key, out item!))
            {
                item = new Entry();
                entries[key] = item;
                start = true;
            }
            item.Waiters++;
        }
        // Fill starts outside the lock and is not awaited; its outcome reaches every waiter
        // through item.Done.
        if (start) _ = Fill(key, item, fetch);
        try
        {
            // WaitAsync lets this caller stop waiting on its own token without cancelling the
            // shared fetch.
            return await item.Done.Task.WaitAsync(cancellation).ConfigureAwait(false);
        }
        finally
        {
            lock (gate)
            {
                item.Waiters--;
                // Only the last waiter to leave an unfinished fetch cancels it; the
                // ReferenceEquals check keeps a newer entry under the same key from being removed.
                if (item.Waiters == 0 && !item.Done.Task.IsCompleted && entries.TryGetValue(key, out var current) && ReferenceEquals(current, item))
                {
                    Remove(key, item);
                    item.Cancel.Cancel();
                }
            }
        }
    }

    async Task Fill(string key, Entry item, Func<CancellationToken, Task<byte[]?>> fetch)
    {
        try
        {
            var body = await fetch(item.Cancel.Token).ConfigureAwait(false);
            lock (gate)
            {
                if (entries.TryGetValue(key, out var current) && ReferenceEquals(current, item))
                {
                    // Empty bodies, bodies larger than the whole budget and fetches cancelled
                    // meanwhile are still handed to waiters but not kept.
                    if (body is { Length: > 0 } && body.Length <= budget && !item.Cancel.IsCancellationRequested)
                    {
                        item.Bytes = body;
                        item.Stored = DateTime.UtcNow;
                        item.Position = recent.AddLast(key);
                        bytes += body.Length;
                        // Example: budget 100, stored 70, new body 50 gives 120, so the oldest
                        // keys go until the total is at most 100; the new key is last and fits
                        // alone, so it stays.
                        while (bytes > budget || recent.Count > maxEntries)
                        {
                            var oldest = recent.First!.Value;
                            Remove(oldest, entries[oldest]);
                        }
                    }
                    else Remove(key, item);
                }
            }
            // Done is completed outside the lock, and with asynchronous continuations no waiter
            // runs inside it.
            item.Done.TrySetResult(body);
        }
        catch (OperationCanceledException)
        {
            // A cancelled or failed fetch drops its entry so the next Get starts over, while
            // waiters see the cancellation or the exception.
            lock (gate)
            {
                if (entries.TryGetValue(key, out var current) && ReferenceEquals(current, item)) Remove(key, item);
            }
            item.Done.TrySetCanceled();
        }
        catch (Exception exception)
        {
            lock (gate)
            {
                if (entries.TryGetValue(key, out var current) && ReferenceEquals(current, item)) Remove(key, item);
            }
            item.Done.TrySetException(exception);
        }
        finally
        {
            // The token source is disposed when the fetch ends, which is why Clear cancels only
            // entries whose task is still incomplete.
            item.Cancel.Dispose();
        }
    }

    void Remove(string key, Entry item)
    {
        entries.Remove(key);
        // Only stored entries have a Position, so only they leave recent and the byte total.
        if (item.Position is not null)
        {
            recent.Remove(item.Position);
            bytes -= item.Bytes!.Length;
        }
    }

    /// <summary>
    /// Cancels in-flight fetches and empties the store; waiters already holding an entry still
    /// receive its outcome, but Fill keeps nothing because the key is gone from the map.
    /// </summary>
    internal void Clear()
    {
        lock (gate)
        {
            foreach (var entry in entries.Values)
                if (!entry.Done.Task.IsCompleted) entry.Cancel.Cancel();
            entries.Clear();
            recent.Clear();
            bytes = 0;
        }
        Tickets.Clear();
    }

    internal (long Bytes, int Entries) Size
    {
        // Counts stored images only; downloads still in flight are not included.
        get { lock (gate) return (bytes, recent.Count); }
    }

    sealed class Entry
    {
        internal byte[]? Bytes;
        internal int Waiters;
        internal DateTime Stored;
        internal LinkedListNode<string>? Position;
        internal readonly CancellationTokenSource Cancel = new();
        internal readonly TaskCompletionSource<byte[]?> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
