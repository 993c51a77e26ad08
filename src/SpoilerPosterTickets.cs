/*
 * Keeps private poster links fresh on existing cards. Local proxy URLs are recognized by path, and
 * their ticket and lazy query parts are stripped to give a stable cache key. Posters from freshly
 * fetched rows are copied onto matching cards in place. RefreshGate tracks, per key, when posters
 * were fetched and whether a refresh is running, and callers pair each successful TryBegin with
 * End.
 */
namespace Norrevel.Windows.Dev;

/// <summary>
/// The bits of the ticket refresh that don't touch a card.
/// </summary>
internal static class SpoilerPosterTickets {
    /// <summary>How old cached posters may get before they are replaced.</summary>
    internal static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(4);
    /// <summary>The shortest time between two refreshes of the same key.</summary>
    internal static readonly TimeSpan MinRefreshGap = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Path prefix that marks a poster as private; only URLs under it are treated that way.
    /// </summary>
    internal const string LocalProxyPrefix = "/image-proxy/local/";

    /// <summary>
    /// Matched on the path alone with an ordinal comparison, so host and query play no part.
    /// </summary>
    internal static bool IsLocalPrivate(Uri? uri) =>
        uri is not null && uri.AbsolutePath.StartsWith(LocalProxyPrefix, StringComparison.Ordinal);

    internal static bool IsLocalPrivate(Uri origin, string? raw) {
        // raw is resolved against origin first; a value that cannot be resolved counts as public.
        var uri = CatalogRules.ImageUri(origin, raw);
        return uri is not null && IsLocalPrivate(uri);
    }

    /// <summary>The poster URL with its ticket and lazy flag removed.</summary>
    internal static Uri StripTicket(Uri uri) {
        if (!IsLocalPrivate(uri) || string.IsNullOrEmpty(uri.Query)) return uri;
        // Names are unescaped before comparison, values stay as written, and order is kept.
        // Example: ?w=300&ticket=abc&lazy=1 becomes ?w=300.
        var kept = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(part => Uri.UnescapeDataString(part.Split('=', 2)[0]) is not ("ticket" or "lazy"))
            .ToArray();
        // If nothing is kept, the query becomes empty.
        return new UriBuilder(uri) { Query = string.Join("&", kept) }.Uri;
    }

    /// <summary>
    /// What the image cache keys on: the private URL itself. Public
    /// images keep the raw string, so their keys - and the files behind
    /// them - do not change.
    /// </summary>
    internal static string CacheKeyPart(Uri origin, string? raw) {
        var uri = CatalogRules.ImageUri(origin, raw);
        // Example: a private poster with ticket=abc keys on its absolute URL without the ticket,
        // so a new ticket hits the same entry. A public image keys on raw, or on an empty string
        // for null.
        return uri is not null && IsLocalPrivate(uri) ? StripTicket(uri).AbsoluteUri : raw ?? "";
    }

    /// <summary>True once the cached posters are old enough to replace.</summary>
    internal static bool IsStale(DateTimeOffset fetchedAt, DateTimeOffset now) => now - fetchedAt >= StaleAfter;

    /// <summary>
    /// Same cards, same order. Check this before and after the fetch;
    /// either side differing drops it.
    /// </summary>
    internal static bool SameItems(
        IReadOnlyList<CardRow> oldRows,
        IReadOnlyList<CardRow> freshRows)
        => oldRows.Count == freshRows.Count && oldRows.Zip(freshRows).All(pair =>
            pair.First.ViewId == pair.Second.ViewId &&
            pair.First.ItemId == pair.Second.ItemId &&
            pair.First.MetadataId == pair.Second.MetadataId &&
            pair.First.Title == pair.Second.Title);

    /// <summary>
    /// Cards are matched by view, item and metadata id, ignoring title. For duplicate identities in
    /// freshRows the last row wins, and cards without a match keep their poster.
    /// </summary>
    internal static void ApplyFreshTickets(
        IReadOnlyList<CardRow> target,
        IReadOnlyList<CardRow> freshRows) {
        if (target.Count == 0 || freshRows.Count == 0) return;
        var byIdentity = new Dictionary<(long View, long Item, long Metadata), CardRow>(freshRows.Count);
        foreach (var row in freshRows)
            byIdentity[(row.ViewId, row.ItemId, row.MetadataId)] = row;
        foreach (var row in target)
            if (byIdentity.TryGetValue((row.ViewId, row.ItemId, row.MetadataId), out var fresh))
                row.UpdatePoster(fresh.Poster, fresh.Landscape);
    }

    /// <summary>
    /// What a refresh pass remembers per source.
    /// </summary>
    internal sealed class RefreshGate {
        /// <summary>
        /// One lock guards all three collections, so each check-and-update on a key happens as one
        /// step across threads.
        /// </summary>
        private readonly object gate = new();
        private readonly Dictionary<string, DateTimeOffset> fetchedAt = [];
        private readonly Dictionary<string, DateTimeOffset> lastStarted = [];
        private readonly HashSet<string> inFlight = [];

        internal void RecordFetched(string key, DateTimeOffset now) {
            lock (gate) fetchedAt[key] = now;
        }

        /// <summary>True once the posters fetched for this key are old enough to replace.</summary>
        internal bool IsStale(string key, DateTimeOffset now) {
            lock (gate) {
                // A key that was never recorded is not stale; at exactly four minutes it is.
                return fetchedAt.TryGetValue(key, out var old) && StaleAfter <= now - old;
            }
        }

        internal bool TryBegin(string key, DateTimeOffset now) {
            lock (gate) {
                if (inFlight.Contains(key)) return false;
                // Example: a start at t blocks new starts until t plus 30 seconds, even if End ran
                // sooner.
                if (lastStarted.TryGetValue(key, out var last) && now - last < MinRefreshGap) return false;
                // Every true result must be matched by End, or the key stays blocked until
                // ForgetPrefix or Clear runs.
                inFlight.Add(key);
                lastStarted[key] = now;
                return true;
            }
        }

        internal void End(string key) {
            lock (gate) inFlight.Remove(key);
        }

        internal void ForgetPrefix(string prefix) {
            lock (gate) {
                // Keys are copied first because a dictionary cannot be changed while it is being
                // enumerated.
                foreach (var key in fetchedAt.Keys.Where(x => x.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
                    fetchedAt.Remove(key);
                foreach (var key in lastStarted.Keys.Where(x => x.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
                    lastStarted.Remove(key);
                inFlight.RemoveWhere(x => x.StartsWith(prefix, StringComparison.Ordinal));
            }
        }

        internal void Clear() {
            lock (gate) {
                fetchedAt.Clear();
                lastStarted.Clear();
                inFlight.Clear();
            }
        }
    }
}
