/*
 * Builds one outgoing HTTP path for the app: the proxy choice is read once from the user's Windows
 * settings, a single SocketsHttpHandler is created with it, and UpdateGate wraps that handler so
 * every PooledClient shares one pool and one check for the server's update demand. Poster images
 * take a separate path that shares the proxy flag but limits concurrency, follows redirects by
 * hand and caps body size. DetailCache and SourceAccess hold process-wide state under their own
 * locks, keyed by base address and authorization parameter, and both offer Clear for when the
 * account or server changes.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;
namespace Norrevel.Windows.Dev;
internal static class SharedHttp
{
    // Read once and shared across every connection.
    static bool ConfiguredProxy()
    {
        try
        {
            // True when ProxyEnable is a nonzero DWORD or AutoConfigURL holds a non-blank string;
            // a missing key makes both tests fail, so the answer is false.
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
            // Direct unless the user configured a proxy. Reading only the
            // explicit settings keeps the no-proxy path direct without
            // disabling a configured proxy.
            return key?.GetValue("ProxyEnable") is int enabled && enabled != 0
                || !string.IsNullOrWhiteSpace(key?.GetValue("AutoConfigURL") as string);
        }
        catch { return true; }           // cannot tell — keep the system path
    }
    /// <summary>
    /// Evaluated once during type initialisation, so a proxy change made while the app runs takes
    /// effect only after a restart; PosterTransport's public client reads the same value.
    /// </summary>
    internal static readonly bool UseProxy = ConfiguredProxy();

    // A pooled connection can go stale during a long session, so connections
    // are recycled after five minutes and idle ones let go after two.
    internal static readonly SocketsHttpHandler Handler = new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseProxy = UseProxy,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
    };
}
// Every call on the app goes through this, so one place recognises the
// gate's answer rather than every screen correlating 426 with its own
// exception type — the screen simply sees a failure like any other and
// the notice explains it.
internal sealed class UpdateGate : DelegatingHandler
{
    /// <summary>
    /// Static, so any subscriber hears a required update from any request; it is raised on the
    /// thread that completed the response, with Min exactly as Parse returned it.
    /// </summary>
    internal static event Action<string>? Required;
    /// <summary>
    /// Private: the only instance is Handler below, so every PooledClient shares it.
    /// </summary>
    UpdateGate(HttpMessageHandler inner) : base(inner) { }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Only 426 is inspected; every other status passes through untouched.
        if (response.StatusCode == HttpStatusCode.UpgradeRequired)
        {
            // Buffered first so the body can be read here and still be
            // available to the caller afterwards.
            await response.Content.LoadIntoBufferAsync().ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);
            // Parse checks the status again; a 426 whose body fails its checks raises nothing.
            if (Parse((int)response.StatusCode, body) is { } required)
                Required?.Invoke(required.Min);
        }
        // The response is returned as is either way, so the caller still sees a 426 failure.
        return response;
    }

    // Exposed as pure functions so the classification is testable without a server.
    // A 426 that is not the gate's JSON is an ordinary error — never an
    // update prompt, which would let any misbehaving server pop the link.
    internal static (string Min, bool Required)? Parse(int status, string body)
    {
        if (status != (int)HttpStatusCode.UpgradeRequired) return null;
        try
        {
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            // The flag must be the JSON literal true; a string "true" or the number 1 yields null,
            // and so does a body that is an array or a scalar.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("norrevel_update_required", out var flag)
                || flag.ValueKind != JsonValueKind.True) return null;
            return (CatalogRules.String(root, "min_version"), true);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A null or blank min gives the shorter text, which shows only the running version.
    /// </summary>
    internal static string Message(string? min) =>
        string.IsNullOrWhiteSpace(min)
            ? $"업데이트가 필요합니다 (지금 {AppUpdate.CurrentVersion})"
            : $"업데이트가 필요합니다 (최소 {min}, 지금 {AppUpdate.CurrentVersion})";

    /// <summary>
    /// Chain order is PooledClient, then UpdateGate, then the shared SocketsHttpHandler.
    /// </summary>
    internal static readonly UpdateGate Handler = new(SharedHttp.Handler);
}
internal sealed class PooledClient : HttpClient
{
    /// <summary>
    /// disposeHandler false leaves the shared chain alone, and the Dispose override below does
    /// nothing, so wrapping a PooledClient in using neither closes it nor the pool.
    /// </summary>
    internal PooledClient() : base(UpdateGate.Handler, disposeHandler: false) { }
    protected override void Dispose(bool disposing) { /* never the per-request path */ }
}
internal static class PosterTransport
{
    // Each card pulls its image the moment it appears, so image requests are
    // capped at eight at a time to leave room for the actual data requests.
    static readonly SemaphoreSlim Slots = new(8);

    // One lazily shared client for images that need no credentials, rather
    // than a new handler with its own connection pool for every request.
    static readonly HttpClient PublicImages = new(new HttpClientHandler
    {
        AllowAutoRedirect = false, UseCookies = false, UseProxy = SharedHttp.UseProxy,
        MaxConnectionsPerServer = 8,
    }) { Timeout = TimeSpan.FromSeconds(12) };

    /// <summary>
    /// Convenience form that drops the status and keeps only the body or null.
    /// </summary>
    internal static async Task<byte[]?> Read(
        HttpClient scoped, Uri origin, Uri uri, CancellationToken cancellation) =>
        (await ReadWithStatus(scoped, origin, uri, cancellation).ConfigureAwait(false)).Body;

    // The status is carried out rather than inferred from a null result so
    // the caller can tell an answer from the server apart from a request
    // that never concluded. `Status` is null when the redirect limit was
    // exhausted.
    internal static async Task<(byte[]? Body, HttpStatusCode? Status)> ReadWithStatus(
        HttpClient scoped, Uri origin, Uri uri, CancellationToken cancellation)
    {
        // Waited on before the try, so a cancellation during the wait throws without releasing a
        // slot it never took.
        await Slots.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
        // hop runs 0 to 3, so the first request plus at most three redirects; a fourth answer that
        // is still a redirect leaves the loop.
        for (var hop = 0; hop <= 3; hop++)
        {
            // The client is chosen again on every hop, because a redirect can move the image to an
            // origin for which the rules give a different answer.
            using var response = await (CatalogRules.ImageCredentials(origin, uri)
                ? scoped : PublicImages)
                .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellation)
                .ConfigureAwait(false);
            if ((int)response.StatusCode is >= 300 and < 400)
            {
                // Manual and capped so each hop is checked again and the
                // credentials go only where the rules allow them.
                var next = response.Headers.Location;
                // A redirect without a Location header ends the fetch but reports the redirect
                // status.
                if (next is null) return (null, response.StatusCode);
                var target = CatalogRules.ImageUri(uri, next.ToString());   // scheme-checked
                // A target that CatalogRules.ImageUri rejects ends the fetch the same way.
                if (target is null) return (null, response.StatusCode);
                uri = target;
                continue;
            }
            // A missing Content-Length counts as 0 and passes here; the limit is then enforced by
            // the read loop. A non-image type or a declared length over 8 MiB stops the fetch
            // before any body is read.
            if (!response.IsSuccessStatusCode
                || response.Content.Headers.ContentType?.MediaType?
                    .StartsWith("image/", StringComparison.OrdinalIgnoreCase) != true
                || (response.Content.Headers.ContentLength ?? 0) > 8 * 1024 * 1024)
                return (null, response.StatusCode);
            // The declared length is not trustworthy — so the body is held
            // only while it fits, and a response that turns out larger is
            // dropped rather than buffered whole.
            await using var stream = await response.Content
                .ReadAsStreamAsync(cancellation).ConfigureAwait(false);
            using var held = new MemoryStream();
            var buffer = new byte[32 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer, cancellation).ConfigureAwait(false)) != 0)
            {
                // Example: 8,380,000 bytes held plus a 32,768-byte read makes 8,412,768, which is
                // over 8,388,608, so the whole image is dropped and only the status is returned.
                if (held.Length + read > 8 * 1024 * 1024)
                    return (null, response.StatusCode);
                await held.WriteAsync(buffer.AsMemory(0, read), cancellation)
                    .ConfigureAwait(false);
            }
            return (held.ToArray(), response.StatusCode);
        }
        // Reached only when the redirect limit was exhausted, so Status is null.
        return (null, null);
        }
        finally { Slots.Release(); }
    }
}
/// <summary>
/// Holds response bodies for title paths, each with the UTC time it was stored; entries count as
/// fresh for three minutes after that time.
/// </summary>
static class DetailCache
{
    // A title screen reads the same show over and over within a session.
    // 3 minutes: long enough that coming back to a title does not hit the
    // network, short enough that its state stays reasonably current.
    static readonly Dictionary<string, (string Body, DateTime At)> kept = new();
    static readonly object sync = new();
    // The key includes the account: a title carries account-specific state,
    // so a body fetched under one login must not be served after switching
    // accounts.
    internal static string? Key(HttpClient client, string path) =>
        path.Contains("/shows/") || path.Contains("/movies/")
            ? client.BaseAddress + "\n" + client.DefaultRequestHeaders.Authorization?.Parameter + "\n" + path
            : null;
    internal static string? Get(string key)
    {
        // An expired hit returns null but stays in the dictionary until a full Put sweeps it.
        lock (sync)
            return kept.TryGetValue(key, out var hit) && DateTime.UtcNow - hit.At < TimeSpan.FromMinutes(3)
                ? hit.Body : null;
    }
    internal static void Put(string key, string body)
    {
        lock (sync)
        {
            // Expired entries are purged only once 300 are held; if all of them are still fresh
            // the write is skipped, and this applies even when the key already exists.
            if (kept.Count >= 300)                 // bounded: drop expired entries first
                foreach (var spent in kept.Where(x =>
                    DateTime.UtcNow - x.Value.At >= TimeSpan.FromMinutes(3)).Select(x => x.Key).ToArray())
                    kept.Remove(spent);
            if (kept.Count < 300) kept[key] = (body, DateTime.UtcNow);
        }
    }
    internal static void Clear() { lock (sync) kept.Clear(); }
}
// One browse session per library, shared across every page fetch for it.
//
// A token is requested from the main server and the opened source serves
// pages until the session expires. A fresh session is issued whenever the
// origin or the account changes.
//
// Opening is single-flight: concurrent callers for the same library share
// one pending request instead of each issuing its own token.
static class SourceAccess
{
    /// <summary>
    /// Trailing slashes are trimmed and one is added back, so the result always ends in a single
    /// slash. Any path segment, user info, query or fragment is rejected, and plain http is allowed
    /// only for loopback hosts. Any other value, including a null BaseUrl, throws
    /// InvalidDataException.
    /// </summary>
    internal static Uri Origin(LibraryRow row)
    {
        var trimmed = row.BaseUrl?.TrimEnd('/');
        if (trimmed is not null
            && Uri.TryCreate(trimmed + "/", UriKind.Absolute, out var uri)
            && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0
            && uri.AbsolutePath == "/"
            && (uri.Scheme == Uri.UriSchemeHttps
                || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            return uri;
        throw new InvalidDataException();
    }

    static readonly Dictionary<string, Entry> opened = new();
    static readonly object sync = new();
    /// <summary>
    /// Wraps the task; record equality compares that Task by reference, so two entries are equal
    /// only when they share the same pending request.
    /// </summary>
    private sealed record Entry(Task<(HttpClient Client, DateTime Expires)> Task);
    /// <summary>
    /// Admin sessions omit library_id, so one token covers the whole peer. A non-success status
    /// throws from EnsureSuccessStatusCode, and a missing token property throws from GetProperty.
    /// </summary>
    static async Task<(HttpClient Client, DateTime Expires)> Issue(
        HttpClient main, LibraryRow row, bool admin, Func<Uri, string, HttpClient> create)
    {
        using var issued = await main.PostAsync(
            "federation/servers/" + row.Peer + "/browse-token" + (admin ? "" : "?library_id="
                + row.Id), null);
        issued.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await issued.Content.ReadAsStringAsync());
        var token = json.RootElement.GetProperty("token").GetString();
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidDataException();
        // 30 minutes applies when expires_at is absent, is not a string, or does not parse.
        var expires = DateTime.UtcNow.AddMinutes(30);
        if (json.RootElement.TryGetProperty("expires_at", out var stamp)
            && stamp.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(stamp.GetString(), out var declaredExpiry))
        {
            // The declared expiry minus ten minutes, capped at six hours from now. A server time
            // one hour ahead gives 50 minutes; two days ahead gives 6 hours. A server time under
            // ten minutes ahead is already past, so the next Open issues again.
            expires = new[]
            {
                declaredExpiry.UtcDateTime.AddMinutes(-10),
                DateTime.UtcNow.AddHours(6),
            }.Min();
        }
        // Origin is checked only after the token is issued, so a bad BaseUrl faults the task and
        // the entry is replaced on the next call.
        return (create(Origin(row), token), expires);
    }

    internal static async Task<HttpClient> Open(
        HttpClient main, LibraryRow row, bool admin,
        Func<Uri, string, HttpClient> create, CancellationToken cancellation)
    {
        // A spoiler-gated library uses its own grant rather than a browse
        // session.
        if (row.Spoiler)
            return SpoilerAccess.For(row)
                ?? throw new HttpRequestException("인강이 잠겼습니다.", null, HttpStatusCode.Forbidden);
        // Keyed on the origin and account as well as the library.
        var key = main.BaseAddress + "\n" + main.DefaultRequestHeaders.Authorization?.Parameter
            + "\n" + row.Peer + "\n" + (admin ? "*" : row.Id.ToString());
        // Admin sessions use "*" in the key, so one entry serves every library on that peer.
        Entry entry;
        lock (sync)
        {
            // A pending task is reused whatever its age; faulted, cancelled or expired ones are
            // replaced. Issue starts inside the lock without the caller's token, so one caller's
            // cancellation cannot cancel the request for the others.
            if (!opened.TryGetValue(key, out entry!) || entry.Task.IsFaulted
                || entry.Task.IsCanceled
                || (entry.Task.IsCompletedSuccessfully
                    && entry.Task.Result.Expires <= DateTime.UtcNow))
                opened[key] = entry = new Entry(Issue(main, row, admin, create));
        }
        // WaitAsync cancels only this caller's wait; the shared task keeps running.
        try { return (await entry.Task.WaitAsync(cancellation)).Client; }
        catch when (entry.Task.IsFaulted || entry.Task.IsCanceled)
        {
            // The entry is removed only if it is still this one, so a newer entry that another
            // caller has already put in place survives.
            lock (sync)
                if (opened.TryGetValue(key, out var current) && current == entry)
                    opened.Remove(key);
            throw;
        }
    }

    // A browse session is bound to the account and server that opened it,
    // so all sessions are dropped when either of those changes or the user
    // signs out.
    internal static void Clear() { lock (sync) opened.Clear(); }
}
internal sealed class SpoilerException : Exception
{
    /// <summary>
    /// Logout defaults to false and Status to 0 when a caller passes only the message.
    /// </summary>
    public SpoilerException(string message, bool logout = false, int status = 0) : base(message)
    {
        Logout = logout;
        Status = status;
    }

    internal bool Logout { get; }
    internal int Status { get; }
}
