/*
 * Fetches the rankings document with a conditional GET and keeps the last good copy in memory and
 * in a protected file per server and account. A semaphore lets one caller at a time read or
 * replace the in-memory copy and the file. Get loads the file when the scope changed, sends the
 * stored tag as If-None-Match, and returns the cached document on a 304 or on any failure other
 * than cancellation. A new body replaces the cache only when its computed revision differs from
 * the stored tag. Clear drops the in-memory copy so the next Get reloads it from disk.
 */
using System.Text.Json;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.BadgeNotifications;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI.ApplicationSettings;

namespace Norrevel.Windows.Dev;

// Keep the last known rankings in a protected per-account cache and revalidate them with ETags.
internal sealed class PopularityFeed {
    readonly SemaphoreSlim gate = new(1);
    Stored current;
    /// <summary>
    /// Null until a response has been seen; true after a 304, or after a success only when that
    /// response carried an ETag header.
    /// </summary>
    internal bool? ConditionalSupported;
    /// <summary>
    /// Builds a quoted 32-hex-character tag from the SHA-256 of fetched_at and matched_at joined by
    /// a pipe, so two bodies with the same timestamps get the same tag even when their other fields
    /// differ.
    /// </summary>
    internal static string Revision(JsonElement data) {
        var value = CatalogRules.String(data, "fetched_at") + "|" + CatalogRules.String(data, "matched_at");
        return $"\"{Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant()[..32]}\"";
    }
    internal void Clear() { current = null; ConditionalSupported = null; }
    internal async Task<JsonElement?> Get(HttpClient api, string directory, string device, string account, CancellationToken cancellation) {
        // The scope hashes the API base address and account together, so each server and account
        // pair gets its own file name and protection purpose string.
        var scope = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(api.BaseAddress.AbsoluteUri + "\n" + account))).ToLowerInvariant();
        var path = Path.Combine(directory, "popularity-" + scope + ".dpapi");
        await gate.WaitAsync(cancellation);
        try {
            // The file is read only when no document for this scope is in memory, for example
            // after Clear or an account switch.
            if (current?.Scope != scope) {
                current = null;
                try {
                    if (File.Exists(path)) {
                        var size = new FileInfo(path).Length;
                        // Only files between 1 byte and 2 MiB that are not reparse points are
                        // read; any other file, a failed transform or bad JSON leaves current
                        // null, so the request is sent without a tag.
                        if (size is > 0 and < 2_097_152 && (File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) == 0) {
                            var bytes = CredentialProtector.Transform(File.ReadAllBytes(path), device + "|popularity|" + scope, false);
                            // The transformed bytes are zeroed whether or not parsing succeeds; a
                            // schema other than 1 or a different scope is ignored.
                            try { var restored = JsonSerializer.Deserialize<Stored>(bytes); if (restored is { Schema: 1 } && restored.Scope == scope) current = restored; }
                            finally { CryptographicOperations.ZeroMemory(bytes); }
                        }
                    }
                } catch { }
            }
            using var request = new HttpRequestMessage(HttpMethod.Get, "auth/norrevel/rankings");
            // The stored tag is the server ETag when one was sent, otherwise the computed
            // revision.
            if (current is not null) request.Headers.TryAddWithoutValidation("If-None-Match", current.Tag);
            // Cancellation propagates; any other failure, including a non-success status, an
            // oversized body or unparsable JSON, returns the last cached document, or null when
            // there is none.
            try {
                using var response = await api.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
                if (response.StatusCode == System.Net.HttpStatusCode.NotModified) { ConditionalSupported = true; return Decode(current?.Json); }
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync(cancellation);
                // Ignore an unexpectedly large payload without replacing the last good list.
                if (json.Length > 1_048_576) throw new InvalidDataException();
                using var document = JsonDocument.Parse(json);
                var tag = Revision(document.RootElement);
                ConditionalSupported = response.Headers.ETag is not null;
                cancellation.ThrowIfCancellationRequested();
                // A body whose computed revision equals the stored tag keeps the existing entry
                // and leaves the file untouched.
                if (current?.Tag != tag) {
                    current = new Stored(1, scope, response.Headers.ETag?.ToString() ?? tag, json);
                    // Persistence errors are swallowed, so the new list is still returned from
                    // memory. The bytes go to a uniquely named pending file, which is flushed and
                    // then moved over the old file, so a reader never sees a partly written cache.
                    try {
                        Directory.CreateDirectory(directory);
                        var plain = JsonSerializer.SerializeToUtf8Bytes(current);
                        byte[] bytes;
                        try { bytes = CredentialProtector.Transform(plain, device + "|popularity|" + scope, true); }
                        finally { CryptographicOperations.ZeroMemory(plain); }
                        // Do not replace a protected cache file that resolves outside the profile.
                        if (!File.Exists(path) || (File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) == 0) { var pending = path + "." + Guid.NewGuid().ToString("N") + ".pending"; using (var stream = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); } File.Move(pending, path, true); }
                    } catch { }
                }
                return Decode(current.Json);
            } catch (OperationCanceledException) { throw; } catch { return Decode(current?.Json); }
        } finally { gate.Release(); }
    }
    /// <summary>
    /// Clones the root so the returned element outlives its disposed JsonDocument; null input gives
    /// null.
    /// </summary>
    static JsonElement? Decode(string json) { if (json is null) return null; using var document = JsonDocument.Parse(json); return document.RootElement.Clone(); }
    /// <summary>
    /// Schema is the version checked on load; Json is the raw response body that is decoded again
    /// on every return.
    /// </summary>
    sealed record Stored(int Schema, string Scope, string Tag, string Json);
}
