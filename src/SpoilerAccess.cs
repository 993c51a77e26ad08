/*
 * Unlocks hidden libraries for a timed window. Available probes the home server and caches whether
 * it has views of its own. Unlock verifies the PIN on the home server and on each available remote
 * server, and registers a per-library HTTP client that carries that server's unlock token. For,
 * IsOpen and RefreshDue read this shared static state, Refresh keeps each unlocked client alive,
 * and Lock or Clear drop it. Available must run before Unlock, because Unlock reads the cached
 * home-server flag.
 */
namespace Norrevel.Windows.Dev;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;

internal static class SpoilerAccess {
    /// <summary>
    /// Length of an unlock window; Unlock sets Until one minute short of it.
    /// </summary>
    internal static readonly TimeSpan OpenFor = TimeSpan.FromHours(2);
    internal static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Maps a library row key to the client that carries its server's unlock header. Only Libraries
    /// fills it, so an entry exists only for servers that accepted the PIN.
    /// </summary>
    private static readonly Dictionary<string, HttpClient> clients = [];
    /// <summary>
    /// Each client that accepted the PIN, so Refresh and Lock reach every server once, however many
    /// libraries it served.
    /// </summary>
    private static readonly List<HttpClient> unlocked = [];
    /// <summary>
    /// Set by Available from the home server's status, and read by Unlock to decide whether the
    /// home server is unlocked too.
    /// </summary>
    private static bool mainHasViews;
    internal static DateTime Until { get; private set; }
    private static DateTime refreshedAt;
    /// <summary>
    /// Due once ten minutes have passed since the last unlock or refresh attempt, and never while
    /// the window is closed.
    /// </summary>
    internal static bool RefreshDue => IsOpen && DateTime.UtcNow - refreshedAt >= RefreshEvery;
    /// <summary>
    /// Needs both a registered client and an unexpired window, so Clear closes the window even
    /// before Until passes.
    /// </summary>
    internal static bool IsOpen => clients.Count > 0 && DateTime.UtcNow < Until;

    /// <summary>
    /// Public rows, unknown keys and an expired window all get null.
    /// </summary>
    internal static HttpClient? For(LibraryRow row) => row.Spoiler && IsOpen && clients.TryGetValue(row.Key, out var client) ? client : null;

    internal static void Clear() {
        clients.Clear();
        unlocked.Clear();
        Until = default;
    }

    /// <summary>
    /// Any failed status, parse error or network error gives (false, false), while cancellation
    /// still propagates. When the home server has no views, the server list is fetched as well.
    /// </summary>
    internal static async Task<(bool Available, bool PinSet)> Available(HttpClient main, CancellationToken ct) {
        try {
            using var response = await main.GetAsync("spoiler/client/status", ct);
            if (!response.IsSuccessStatusCode) return (false, false);
            using var data = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var pinSet = data.RootElement.TryGetProperty("pin_enabled", out var pin) && pin.ValueKind == JsonValueKind.True;
            mainHasViews = data.RootElement.TryGetProperty("available", out var available) && available.ValueKind == JsonValueKind.True;
            if (mainHasViews) return (true, pinSet);
            using var servers = JsonDocument.Parse(await main.GetStringAsync("spoiler/client/servers", ct));
            return (servers.RootElement.GetProperty("servers").EnumerateArray()
                .Any(x => x.TryGetProperty("available", out var ok) && ok.ValueKind == JsonValueKind.True), pinSet);
        } catch (OperationCanceledException) {
            throw;
        } catch {
            return (false, false);
        }
    }

    internal static async Task CreatePin(HttpClient main, string pin, CancellationToken ct) {
        // The PIN is sent both as the value and as its confirmation.
        using var response = await main.PutAsJsonAsync("users/me/pin", new { pin, confirm_pin = pin }, ct);
        if (!response.IsSuccessStatusCode)
            throw new SpoilerException($"PIN을 만들지 못했습니다. ({(int)response.StatusCode})");
    }

    /// <summary>
    /// A 401 means the current PIN did not match; any other failure puts its status code in the
    /// message.
    /// </summary>
    internal static async Task VerifyPin(HttpClient main, string pin, CancellationToken ct) {
        using var response = await main.PostAsJsonAsync("users/me/pin/verify", new { pin }, ct);
        if (!response.IsSuccessStatusCode)
            throw new SpoilerException(response.StatusCode == HttpStatusCode.Unauthorized
                ? "지금 PIN이 다릅니다."
                : $"PIN을 확인하지 못했습니다. ({(int)response.StatusCode})");
    }

    internal static async Task RemovePin(HttpClient main, string pin, CancellationToken ct) {
        // A DELETE with a JSON body needs a hand-built request, because HttpClient's DeleteAsync
        // takes no content.
        using var request = new HttpRequestMessage(HttpMethod.Delete, "users/me/pin") { Content = JsonContent.Create(new { pin }) };
        using var response = await main.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
            throw new SpoilerException(response.StatusCode == HttpStatusCode.Unauthorized
                ? "지금 PIN이 다릅니다."
                : $"PIN을 지우지 못했습니다. ({(int)response.StatusCode})");
    }
    /// <summary>
    /// Posts the PIN to one server and returns the token from a success body. A success without a
    /// token string throws.
    /// </summary>
    private static async Task<string> UnlockOn(HttpClient client, string pin, CancellationToken ct) {
        using var response = await client.PostAsJsonAsync("spoiler/client/unlock", new { pin }, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (response.IsSuccessStatusCode) {
            using var data = JsonDocument.Parse(body);
            return data.RootElement.GetProperty("token").GetString() ?? throw new InvalidDataException();
        }
        // Error bodies may not be JSON or may lack detail.code. Any parse failure leaves the code
        // empty, so the status-code fallback applies.
        var code = "";
        try {
            using var data = JsonDocument.Parse(body);
            if (data.RootElement.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.Object)
                code = CatalogRules.String(detail, "code") ?? "";
        } catch { }
        // Known codes map to fixed messages and statuses. Only the logout case passes true as the
        // second argument, and it reports status 0.
        throw code switch {
            "spoiler_pin_required" => new SpoilerException("나 → 계정 PIN에서 먼저 만들어 주세요.", false, 403),
            "spoiler_pin_locked" => new SpoilerException("PIN을 여러 번 틀려 잠시 막혔습니다. 15분 뒤 다시 시도해 주세요.", false, 429),
            "spoiler_pin_logout" => new SpoilerException("PIN을 3번 틀려 로그아웃됐습니다.", true, 0),
            "spoiler_pin_invalid" => new SpoilerException("PIN이 다릅니다. 3번 틀리면 로그아웃됩니다.", false, 401),
            _ => new SpoilerException($"인강을 열 수 없습니다. ({(int)response.StatusCode})", false, (int)response.StatusCode)
        };
    }

    /// <summary>
    /// Keeps only tv and movie libraries and registers the client under each row key. Example:
    /// source local with id 7 gives key spoiler/local/7; a missing id becomes 0.
    /// </summary>
    private static async Task<List<LibraryRow>> Libraries(HttpClient client, long peer, string source, CancellationToken ct) {
        using var data = JsonDocument.Parse(await client.GetStringAsync("spoiler/client/libraries", ct));
        var rows = new List<LibraryRow>();
        foreach (var item in data.RootElement.GetProperty("libraries").EnumerateArray()) {
            var type = CatalogRules.String(item, "type") ?? "";
            if (type != "tv" && type != "movie") continue;
            var id = CatalogRules.Number(item, "id").GetValueOrDefault();
            var row = new LibraryRow($"spoiler/{source}/{id}", CatalogRules.String(item, "name") ?? "인강", type, id,
                peer, $"spoiler-{source}", client.BaseAddress!.AbsoluteUri, true);
            clients[row.Key] = client;
            rows.Add(row);
        }
        return rows;
    }

    internal static async Task<(LibraryRow[] Rows, int Skipped)> Unlock(HttpClient main, string pin, Func<Uri?, string?, HttpClient> create, CancellationToken ct) {
        // Starting from a cleared state means a failed unlock leaves the window closed.
        Clear();
        var rows = new List<LibraryRow>();
        // Records whether any server has accepted the PIN. While it is false, a PIN error aborts
        // the whole unlock.
        var checkedPin = mainHasViews;
        // The home server gets a new client with the same base address and bearer parameter, plus
        // its unlock token as a header, and its rows use peer -1 and source local.
        if (mainHasViews) { var local = create(main.BaseAddress, main.DefaultRequestHeaders.Authorization?.Parameter); local.DefaultRequestHeaders.TryAddWithoutValidation("X-Obritec-Spoiler", await UnlockOn(main, pin, ct)); unlocked.Add(local); rows.AddRange(await Libraries(local, -1, "local", ct)); }

        var skipped = 0;
        try {
            using var servers = JsonDocument.Parse(await main.GetStringAsync("spoiler/client/servers", ct));
            foreach (var server in servers.RootElement.GetProperty("servers").EnumerateArray()) {
                // Servers with remote false, or without available true, are passed over. A server
                // with no remote field is still tried.
                if (server.TryGetProperty("remote", out var remote) && remote.ValueKind != JsonValueKind.True ||
                    !server.TryGetProperty("available", out var available) || available.ValueKind != JsonValueKind.True)
                    continue;
                try {
                    var id = CatalogRules.String(server, "server_id") ?? throw new InvalidDataException();
                    using var issued = await main.PostAsync($"spoiler/client/servers/{Uri.EscapeDataString(id)}/token", null, ct);
                    issued.EnsureSuccessStatusCode();
                    using var grant = JsonDocument.Parse(await issued.Content.ReadAsStringAsync(ct));
                    // The server's base_url becomes the new client's address. The client
                    // authenticates with the token the home server just issued.
                    var origin = SourceAccess.Origin(new LibraryRow("", "", "", 0, 0, "", CatalogRules.String(server, "base_url"), false));
                    var local = create(origin, CatalogRules.String(grant.RootElement, "token"));
                    local.DefaultRequestHeaders.TryAddWithoutValidation("X-Obritec-Spoiler", await UnlockOn(local, pin, ct));
                    checkedPin = true;
                    unlocked.Add(local);
                    rows.AddRange(await Libraries(local, long.Parse(id), id, ct));
                } catch (OperationCanceledException) { throw; } catch (SpoilerException) when (!checkedPin) { throw; } catch { skipped++; }
            }
        } catch (OperationCanceledException) { throw; } catch (SpoilerException) { throw; } catch { skipped++; }

        // No server accepted the PIN here, so clients is still empty and the window stays closed.
        if (!checkedPin) throw new SpoilerException("열 수 있는 인강이 없습니다.", false, 404);
        // Example: unlocking at time t keeps the window open until t plus 1 hour 59 minutes.
        Until = DateTime.UtcNow + OpenFor - TimeSpan.FromMinutes(1);
        refreshedAt = DateTime.UtcNow;
        return (rows.ToArray(), skipped);
    }

    internal static async Task<bool> Refresh(CancellationToken ct) {
        // Taken before the calls, so RefreshDue turns false even when every request fails.
        refreshedAt = DateTime.UtcNow;
        foreach (var client in unlocked.ToArray())
            try { using var response = await client.PostAsync("spoiler/client/refresh", null, ct); if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return false; } catch (HttpRequestException) { } catch (IOException) { } catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        return true;
    }

    internal static async Task Lock() {
        // The list is copied and Clear runs first, so IsOpen is false before any lock request goes
        // out. The requests are best effort and ignore all errors.
        var locking = unlocked.ToArray();
        Clear();
        foreach (var client in locking)
            try { using var response = await client.PostAsync("spoiler/client/lock", null); } catch { }
    }
}
