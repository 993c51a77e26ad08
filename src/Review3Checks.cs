/*
 * Runs a chain of self-checks and returns a summary object listing every check that passed; the
 * first failing check throws and stops the run. The checks first require set image-link resizing
 * results, then drive PosterCache through fake HTTP handlers that count requests. Those counts
 * show whether downloads are shared, reused from memory or kept apart per view. Later checks cover
 * stripping, refreshing and gating of local poster tickets, and batched minting of lazy tickets
 * through LazyImageTickets with a clock the test controls. Each check relies on the shared handler
 * and cache state left by the checks before it, so their order matters.
 */
using System.Net;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

/// <summary>
/// Holds every request for the browse-token path until Release is completed, then answers with a
/// JSON token pointing at target. Any other path goes on to a real HttpClientHandler.
/// </summary>
internal sealed class RedesignStartGate(Uri target) : DelegatingHandler(new HttpClientHandler())
{
    /// <summary>
    /// Counts requests made to the browse-token path.
    /// </summary>
    internal int Requests;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code waiting on these signals from running inline
    /// inside the handler's own TrySetResult call.
    /// </summary>
    internal readonly TaskCompletionSource Entered = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal readonly TaskCompletionSource Release = new(TaskCreationOptions.RunContinuationsAsynchronously);
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (request.RequestUri!.AbsolutePath == "/federation/servers/1/browse-token")
        {
            Interlocked.Increment(ref Requests);
            Entered.TrySetResult();
            // Passing ct lets a canceled request stop waiting even if Release never completes.
            await Release.Task.WaitAsync(ct);
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(JsonSerializer.Serialize(new {
                    token = "fixture-api-token", base_url = target.AbsoluteUri, scope = "browse" }), System.Text.Encoding.UTF8, "application/json"),
            };
        }
        return await base.SendAsync(request, ct);
    }
}

internal static class Review3Checks
{
    internal static async Task<object> Run()
    {
        var passed = new List<string>();
        // Records each passed check by name, in run order. A failed check throws
        // InvalidDataException carrying its name, so the name of the first failure is what
        // surfaces.
        var require = (bool ok, string name) =>
        {
            if (!ok) throw new InvalidDataException(name);
            passed.Add(name);
        };
        Uri Resize(string raw, int w, bool wide = false) => ImageRequest.Resize(new Uri(raw), w, wide);
        // "original" asked at 320 px must become the w342 tier. This suggests the resizer picks a
        // tier at or above the asked width rather than passing 320 through.
        require(Resize("https://image.tmdb.org/t/p/original/a.jpg", 320, false).AbsolutePath ==
            "/t/p/w342/a.jpg", "poster-nearest-supported-tier");
        // A wide (hero) image asked at 2560 px, above the largest numbered tier, must switch from
        // w780 to original.
        require(Resize("https://image.tmdb.org/t/p/w780/a.jpg", 2560, true).AbsolutePath ==
            "/t/p/original/a.jpg", "hero-original-over-1280");
        require(Resize("https://image.tving.com/ntgs/contents/a.jpg/dims/resize/780", 384, false)
            .AbsolutePath.EndsWith("/resize/384"), "tving-display-width");
        require(Resize("https://image.wavve.com/v1/thumbnails/720_1080/meta/image/a.jpg", 384, false)
            .AbsolutePath.Contains("480_720"), "wavve-poster-aspect-preserved");
        // For a wide request at 2560 px, the thumbnails/480_270 prefix must be dropped entirely,
        // leaving the plain /meta/image path.
        require(Resize("https://image.wavve.com/v1/thumbnails/480_270/meta/image/a.jpg", 2560, true)
            .AbsolutePath == "/meta/image/a.jpg", "wavve-hero-original");
        // The same input is resized twice: the width must be rewritten to 2560 and the signature
        // parameter must survive the rewrite.
        require(Resize("https://disney.images.edge.bamgrid.com/a?width=780&signature=fixture", 2560, true)
            .Query.Contains("width=2560")
            && Resize("https://disney.images.edge.bamgrid.com/a?width=780&signature=fixture", 2560, true)
                .Query.Contains("signature=fixture"), "disney-width-preserves-other-query");
        require(Resize("https://drive.google.com/thumbnail?id=fixture&sz=w1920", 384, false)
            .Query.Contains("sz=w384"), "drive-display-width");
        // An existing w_1920 transform must be replaced in place by w_384, not joined by a second
        // transform.
        require(Resize("https://res.cloudinary.com/fixture/image/upload/c_scale,w_1920/v1/a.jpg", 384, false)
            .AbsolutePath == "/fixture/image/upload/c_scale,w_384/v1/a.jpg", "cloudinary-replaces-existing-transform");
        // A proxied link whose real image sits escaped in src, with a ticket beside it.
        var raw = "https://fixture.invalid/media-assets/image?ticket=fixture&src=" +
            Uri.EscapeDataString("https://image.tving.com/ntgs/contents/a.jpg/dims/resize/780");
        var proxy = Resize(raw, 384);
        // The query is unescaped first because the resized width lives inside the escaped src
        // value. The ticket must stay in the outer query.
        require(Uri.UnescapeDataString(proxy.Query).Contains("resize/384") &&
            proxy.Query.Contains("ticket=fixture"), "proxy-resizes-source-keeps-ticket-and-route");
        // A link on an unrecognized host must come back byte-for-byte unchanged, signature
        // included.
        require(Resize("https://cdn.fixture.invalid/private.jpg?signature=fixture", 384, false).AbsoluteUri ==
            "https://cdn.fixture.invalid/private.jpg?signature=fixture", "unknown-signed-source-unchanged");

        using var handler = new Images();
        using var http = new HttpClient(handler);
        var origin = new Uri("https://fixture.invalid/");
        // 128 << 20 is 134,217,728.
        var cache = new PosterCache(128 << 20, 2048);
        using var canceled = new CancellationTokenSource();
        // The first caller's token is canceled while the shared download is still in flight,
        // because Images waits 20 ms before it answers.
        var first = cache.Get(http, origin, 1, raw, canceled.Token, 384, false);
        var shared = cache.Get(http, origin, 1, raw, CancellationToken.None, 384, false);
        canceled.Cancel();
        // Only the canceled caller may observe cancellation. The shared waiter must still
        // complete.
        try { await first; } catch (OperationCanceledException) { }
        await shared;
        await cache.Get(http, origin, 1, raw, CancellationToken.None, 384, false);
        // One HTTP call serves both concurrent callers, and the third Get is the single memory
        // hit.
        require(handler.Calls == 1 && cache.Hits == 1, "same-size-shared-cancel-and-memory-reentry-no-http");
        await cache.Get(http, origin, 1, raw, CancellationToken.None, 512, false);
        // Calls goes from 1 to 2 because the pixel width is part of the cache entry.
        require(handler.Calls == 2, "different-pixel-size-has-distinct-cache-entry");
        await cache.Get(http, origin, 2, raw, CancellationToken.None, 384, false);
        // View 2 fetches again even for an identical link and size, so entries are not shared
        // across views.
        require(handler.Calls == 3, "view-scopes-stay-isolated");
        cache.Clear();
        await cache.Get(http, origin, 1, raw, CancellationToken.None, 384, false);
        // After Clear, even the first entry needs a fourth request.
        require(handler.Calls == 4, "account-clear-requires-new-request");

        await CheckSpoilerPosters(require);
        await CheckLazyTickets(require);
        return new { success = true, performed_by = "Antigravity", checks = passed, production_server_requests = 0 };
    }

    // Local poster tickets must not outlive their card list.
    private static async Task CheckSpoilerPosters(Action<bool, string> require)
    {
        var origin = new Uri("https://fixture.invalid/");
        // The ticket is the credential — StripTicket may remove only it, never the route.
        var stripped = SpoilerPosterTickets.StripTicket(
            new Uri("https://fixture.invalid/image-proxy/local/abc?ticket=t1"));
        require(stripped.AbsoluteUri == "https://fixture.invalid/image-proxy/local/abc", "spoiler-strip-ticket-only");
        var kept = SpoilerPosterTickets.StripTicket(
            new Uri("https://fixture.invalid/image-proxy/local/abc?v=2&ticket=t1"));
        require(kept.AbsoluteUri == "https://fixture.invalid/image-proxy/local/abc?v=2", "spoiler-strip-ticket-keeps-other-query");
        var keptForeign = SpoilerPosterTickets.StripTicket(
            new Uri("https://fixture.invalid/media-assets/image?ticket=t1&src=x"));
        // Only the local image-proxy route has its ticket stripped. A media-assets link keeps
        // ticket=t1.
        require(keptForeign.Query.Contains("ticket=t1", StringComparison.Ordinal), "non-local-ticket-unchanged");
        // Cache key = decoded target, so a refreshed ticket reuses the bytes.
        require(SpoilerPosterTickets.CacheKeyPart(origin, "/image-proxy/local/abc?ticket=t1") ==
            SpoilerPosterTickets.CacheKeyPart(origin, "/image-proxy/local/abc?ticket=t2"), "spoiler-decoded-key-ignores-ticket");

        var t0 = new DateTimeOffset(2026, 11, 26, 12, 0, 0, TimeSpan.Zero);
        // 239 s is still fresh and 240 s (4 minutes) is stale, so the boundary is reached at
        // exactly 240 s.
        require(!SpoilerPosterTickets.IsStale(t0, t0.AddSeconds(239)), "spoiler-list-fresh-before-4-min");
        require(SpoilerPosterTickets.IsStale(t0, t0.AddMinutes(4)), "spoiler-list-stale-at-4-min");

        var gate = new SpoilerPosterTickets.RefreshGate();
        // The gate key joins a spoiler scope and a page name with a newline.
        const string key = "spoiler/local/1" + "\n" + "movies";
        gate.RecordFetched(key, t0);
        require(!gate.IsStale(key, t0.AddMinutes(3)), "gate-fresh-before-4-min");
        require(gate.IsStale(key, t0.AddMinutes(4)), "gate-stale-at-4-min");
        // Refreshes of one page never overlap: only one wins the gate.
        require(gate.TryBegin(key, t0.AddMinutes(4)), "gate-allows-first-refresh");
        require(!gate.TryBegin(key, t0.AddMinutes(4).AddSeconds(1)), "gate-blocks-concurrent-refresh");
        gate.End(key);
        // End takes no time, so the 30 s spacing counts from a recorded begin. It must count from
        // the winner at 4:00, because a window starting at the refused 4:01 attempt would still
        // block 4:30.
        require(!gate.TryBegin(key, t0.AddMinutes(4).AddSeconds(29)), "gate-blocks-within-30s");
        require(gate.TryBegin(key, t0.AddMinutes(4).AddSeconds(30)), "gate-allows-after-30s");
        gate.End(key);

        using var handler = new LocalTicketImages();
        using var http = new HttpClient(handler);
        // FetchDecoded hands the cache both the body and the status, which lets the cache notice a
        // 404.
        var cache = new PosterCache(128 << 20, 2048, FetchDecoded);
        long? notifiedView = null;
        cache.OnLocalNotFound = (view, _) => notifiedView = view;
        // A 404 notifies the owner (which refreshes the list) and still attempts once.
        var missed = await cache.Get(http, origin, 7, "/image-proxy/local/abc?ticket=expired", CancellationToken.None, 384);
        // The expired ticket itself must have reached the server, which proves the request was
        // tried once before the view owner was told.
        require(missed == null && notifiedView == 7 && handler.Last!.Query.Contains("ticket=expired",
            StringComparison.Ordinal), "spoiler-404-notifies-and-sends-ticket");
        // The fresh same-id record swaps in place …
        var session = new ImageSession(http, origin);
        var stale = new CardRow("제목", "2026", "제목", "/image-proxy/local/abc?ticket=expired", 7, 10, session, 1);
        var fresh = new CardRow("제목", "2026", "제목", "/image-proxy/local/abc?ticket=fresh1", 7, 10, session, 2);
        // Records are matched by the same id, so stale is updated in place and not replaced in the
        // list.
        SpoilerPosterTickets.ApplyFreshTickets([stale], [fresh]);
        require(stale.CurrentPoster == "/image-proxy/local/abc?ticket=fresh1", "spoiler-ticket-updated-in-place");
        var refetched = await cache.Get(http, origin, 7, stale.CurrentPoster!, CancellationToken.None, 384);
        // Calls is 2: one 404 plus one success with fresh1. Three bytes are the handler's fixed
        // image.
        require(refetched != null && refetched.Length == 3 && handler.Calls == 2 &&
            handler.Last.Query.Contains("ticket=fresh1", StringComparison.Ordinal), "spoiler-retry-fetches-once-with-fresh-ticket");
        // … and the retried bytes are reused across tickets of the same asset.
        var reused = await cache.Get(http, origin, 7, "/image-proxy/local/abc?ticket=fresh2", CancellationToken.None, 384);
        // fresh2 is never sent, because Calls stays 2. The bytes come from memory, keyed on the
        // ticket-free target.
        require(reused != null && reused.Length == 3 && handler.Calls == 2 && cache.Hits == 1, "spoiler-cache-reuses-across-tickets");
        // Paired slots share one record: the landscape ticket travels with the poster.
        var dual = new CardRow("제목", "2026", "제목", "/image-proxy/local/p?ticket=old", 7, 11, session, 1,
            Landscape: "/image-proxy/local/l?ticket=old");
        var dualFresh = new CardRow("제목", "2026", "제목", "/image-proxy/local/p?ticket=new", 7, 11, session, 2,
            Landscape: "/image-proxy/local/l?ticket=new");
        SpoilerPosterTickets.ApplyFreshTickets([dual], [dualFresh]);
        // The alternate landscape link must also take the fresh record's ticket.
        require(dual.Art.CurrentPoster == "/image-proxy/local/l?ticket=new", "spoiler-art-uses-fresh-landscape");
    }

    // Lazy poster tokens are minted in visible batches and refreshed after 4 minutes.
    private static async Task CheckLazyTickets(Action<bool, string> require)
    {
        var origin = new Uri("https://fixture.invalid/");
        require(LazyImageTickets.IsLazy(new Uri("https://fixture.invalid/image-proxy/local/abc?lazy=m1")),
            "lazy-detected");
        require(!LazyImageTickets.IsLazy(new Uri("https://fixture.invalid/image-proxy/local/abc?ticket=t1")),
            "ticket-not-lazy");
        // lazy on a non-local route does not count as lazy.
        require(!LazyImageTickets.IsLazy(new Uri("https://fixture.invalid/media-assets/x?lazy=m1")),
            "non-local-not-lazy");
        // lazy is a credential too: stripped from the cache key, never cached.
        require(SpoilerPosterTickets.StripTicket(
            new Uri("https://fixture.invalid/image-proxy/local/abc?lazy=m1")).AbsoluteUri ==
            "https://fixture.invalid/image-proxy/local/abc", "lazy-stripped-from-cache-key");

        var clock = new DateTimeOffset(2026, 11, 26, 12, 0, 0, TimeSpan.Zero);
        var posts = new List<string[]>();
        // When set, the minting delegate answers with an empty map, so every token is left without
        // a ticket.
        var reject = false;
        var tickets = new LazyImageTickets(
            (_, urls, _) =>
            {
                // Concurrent Resolve calls may reach the delegate, so the batch log is locked.
                lock (posts) posts.Add(urls.ToArray());
                Dictionary<string, string> minted = reject
                    ? []
                    : urls.ToDictionary(x => x, x => x.Split('?')[0] + "?ticket=t" + posts.Count);
                return Task.FromResult(minted);
            },
            () => clock);
        // Neither the minting delegate nor the cache's fetch delegate below uses this client.
        using var http = new HttpClient();
        // Three cards ask at once and one batch answers all of them.
        var gathered = await Task.WhenAll(new[] { "a", "b", "c" }.Select(k =>
            tickets.Resolve(http, origin, LazyPoster(k), CancellationToken.None)));
        // Three concurrent Resolve calls must be merged into one post of three links.
        require(posts.Count == 1 && posts[0].Length == 3, "lazy-visible-posters-one-batch");
        require(gathered.All(x => x != null && x.Query.StartsWith("?ticket=t1", StringComparison.Ordinal)),
            "lazy-batch-returns-tickets");
        await tickets.Resolve(http, origin, LazyPoster("a"), CancellationToken.None);
        require(posts.Count == 1, "lazy-ticket-reused-within-4-min");
        // Four minutes reaches the 240 s refresh point, so the cached ticket is no longer used.
        clock = clock.AddMinutes(4); // past the 240 s proactive refresh
        var renewed = await tickets.Resolve(http, origin, LazyPoster("a"), CancellationToken.None);
        require(posts.Count == 2 && renewed!.Query == "?ticket=t2", "lazy-ticket-refetched-after-4-min");
        // Forget drops the exact ticket handed out, so the next Resolve must post a third batch.
        tickets.Forget(origin, renewed); // a reported 404 drops that exact ticket
        await tickets.Resolve(http, origin, LazyPoster("a"), CancellationToken.None);
        require(posts.Count == 3, "lazy-ticket-forgotten-after-404");

        // A token the proxy cannot place comes back answerless: load fails (null).
        reject = true;
        // An empty mint answer must produce null rather than an untouched lazy link.
        require(await tickets.Resolve(http, origin, LazyPoster("z"), CancellationToken.None) == null, "lazy-rejected-returns-null");
        reject = false;

        // End to end: a lazy request is minted, attaches, and a rejection re-enters the spoiler
        // ticket refresh exactly like the 404 path.
        var asked = new List<Uri>();
        // This fetch delegate records each target and returns two bytes, so asked.Count shows
        // whether a fetch happened at all.
        var cache = new PosterCache(128 << 20, 2048, (_, _, target, _) =>
        {
            asked.Add(target);
            return Task.FromResult<(byte[]?, HttpStatusCode?)>(([1, 2], HttpStatusCode.OK));
        }, tickets);
        long? notified = null;
        cache.OnLocalNotFound = (view, _) => notified = view;
        var poster = await cache.Get(http, origin, 9, "/image-proxy/local/p1?lazy=m", CancellationToken.None, 256);
        // The fetched target must carry a ticket in place of lazy.
        require(poster != null && poster.Length == 2 && asked.Count == 1 &&
            asked[0].Query.StartsWith("?ticket=", StringComparison.Ordinal), "lazy-poster-fetched-with-ticket");
        reject = true;
        var missing = await cache.Get(http, origin, 9, "/image-proxy/local/p2?lazy=m", CancellationToken.None, 256);
        // A rejected lazy token must skip the fetch entirely (asked stays at 1) yet still notify
        // view 9, as the 404 path does.
        require(missing == null && notified == 9 && asked.Count == 1, "lazy-rejected-refreshes-list");
    }

    internal static Uri LazyPoster(string key) =>
        new Uri("https://fixture.invalid/image-proxy/local/" + key + "?lazy=m");

    /// <summary>
    /// A failed status yields a null body but keeps the status, so callers can tell a 404 from
    /// other failures.
    /// </summary>
    private static async Task<(byte[]? Body, HttpStatusCode? Status)> FetchDecoded(HttpClient c, Uri origin, Uri target, CancellationToken ct)
    {
        using var response = await c.GetAsync(target, ct);
        return response.IsSuccessStatusCode
            ? (await response.Content.ReadAsByteArrayAsync(ct), response.StatusCode)
            : (null, response.StatusCode);
    }

    // Expired tickets answer 404; every other request gets a small image.
    private sealed class LocalTicketImages : HttpMessageHandler
    {
        internal int Calls;
        internal Uri? Last;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            // Interlocked keeps the count right if requests overlap.
            Interlocked.Increment(ref Calls);
            Last = request.RequestUri;
            // Any query holding ticket=expired gets 404, whatever the path.
            if (request.RequestUri!.Query.Contains("ticket=expired", StringComparison.Ordinal))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent([1, 2, 3]) { Headers = { ContentType = new("image/webp") } },
            });
        }
    }

    // A fake image endpoint that counts its requests.
    private sealed class Images : HttpMessageHandler
    {
        internal int Calls;
        internal Uri? Last;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            // The count stays correct when two callers reach the handler at once.
            Interlocked.Increment(ref Calls);
            Last = request.RequestUri;
            await Task.Delay(20, cancellation);
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent([1, 2, 3]) { Headers = { ContentType = new("image/png") } },
            };
        }
    }
}
