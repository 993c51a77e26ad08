/*
 * Requests per-track stream tickets from a server node, judges when they go stale, and builds the
 * stream source that carries one. Issue records the last part ticketed for each node base address.
 * ClaimReplaced uses that record to tell a caller that a later request on the same node has taken
 * over.
 */
using System.Text.Json;

namespace Norrevel.Windows.Dev;

// A ticket authorises streaming one track.
internal sealed class MusicTickets {
    private readonly Func<long> nowMs;
    private readonly Dictionary<string, MusicPart> latestClaim = [];

    internal sealed record Ticket(string Value, long IssuedAt) {
        /// <summary>
        /// Formatting a Ticket prints a fixed label, never its Value.
        /// </summary>
        public override string ToString() => "MusicTicket";
    }
    private const long TicketMs = 3000000;
    internal int Issued;
    public MusicTickets(Func<long> nowMs) => this.nowMs = nowMs;

    private static string Node(HttpClient client) => client.BaseAddress!.AbsoluteUri;

    internal bool ClaimReplaced(HttpClient node, MusicPart part) {
        lock (latestClaim) return latestClaim.TryGetValue(Node(node), out var claimed) && claimed != part;
    }

    /// <summary>
    /// Tickets are given 3,000,000 ms, and one counts as fresh only for the first 90% of that,
    /// 2,700,000 ms after issue.
    /// </summary>
    internal bool Fresh(Ticket ticket) => nowMs() - ticket.IssuedAt < TicketMs * 0.9;

    internal async Task<Ticket> Issue(HttpClient node, MusicPart part, CancellationToken ct = default) {
        using var content = new ByteArrayContent([]);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using var response = await node.PostAsync($"stream-ticket/{part.PartId}?library_view_id={part.ViewId}", content, timeout.Token).ConfigureAwait(false);
        // A non-success response throws MusicHttpException carrying its status code.
        if (!response.IsSuccessStatusCode) throw new MusicHttpException((int)response.StatusCode, true);
        var body = await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
        string? value;
        try {
            using var parsed = JsonDocument.Parse(body);
            value = parsed.RootElement.ValueKind == JsonValueKind.Object ? CatalogRules.String(parsed.RootElement, "ticket") : null;
        } catch (JsonException) { value = null; }
        // A body that is not JSON, is not an object, or lacks a non-blank ticket string throws
        // InvalidDataException, which MusicFailures.Of maps to Failed.
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException();
        lock (latestClaim) latestClaim[Node(node)] = part;
        Interlocked.Increment(ref Issued);
        return new Ticket(value, nowMs());
    }

    internal static VodSource Source(HttpClient node, MusicPart part, Ticket ticket) {
        var uri = VodSource.SafeUri(node.BaseAddress!, $"stream/{part.PartId}?ticket={Uri.EscapeDataString(ticket.Value)}", true);
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Copies the client's default headers and joins multiple values with a comma.
        foreach (var header in node.DefaultRequestHeaders) headers[header.Key] = string.Join(", ", header.Value);
        return new VodSource(uri, headers, "ready", "", null, null, null, 0);
    }
}
