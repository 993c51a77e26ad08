/*
 * Builds the JSON frames the playback socket sends and reads force-stop frames from the server. It
 * also holds small shared rules: which close codes mean denial, how the reconnect delay grows, and
 * when the next track should be prepared.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Norrevel.Windows.Dev;

internal static class MusicFrames {
    internal static JsonObject Frame(string type, MusicPart part, MusicSlotSample? sample, string deviceName) {
        var frame = new JsonObject { ["type"] = type, ["part_id"] = part.PartId, ["library_view_id"] = part.ViewId, ["media_kind"] = "music" };
        // A null sample gives a frame with only the identifying fields, which is the shape used
        // for stop frames.
        if (sample is not null) {
            frame["state"] = "playing";
            frame["position_ms"] = sample.PositionMs;
            frame["duration_ms"] = sample.DurationMs;
            frame["platform"] = "general";
            frame["player"] = "libmpv";
            frame["device_name"] = deviceName;
            frame["decision"] = "direct_stream";
            frame["delivery_mode"] = "server_proxy";
        }
        return frame;
    }

    internal static string? StopReason(string text, string fallback = "재생이 중지되었습니다.") {
        // Text that is not valid JSON returns null, so malformed server messages are ignored
        // rather than treated as stops.
        try {
            using var parsed = JsonDocument.Parse(text);
            return StopReason(parsed.RootElement, fallback);
        } catch (JsonException) { return null; }
    }

    internal static string? StopReason(JsonElement root, string fallback) {
        if (root.ValueKind != JsonValueKind.Object || CatalogRules.String(root, "type") != "force_stop") return null;
        // The message is trimmed, and a missing or blank message falls back to the default text.
        return CatalogRules.String(root, "message")?.Trim() is { Length: > 0 } message ? message : fallback;
    }

    internal static bool Denied(int close) => close is 4401 or 4403;
    /// <summary>
    /// Doubles the delay and caps it at 60, so retries wait 5, 10, 20, 40, 60, 60 seconds.
    /// </summary>
    internal static int Backoff(int seconds) => Math.Min(60, seconds * 2);
    /// <summary>
    /// True once 30 seconds or less remain: duration 200 and position 175 leave 25. A zero duration
    /// never triggers.
    /// </summary>
    internal static bool PrepareNext(double position, double duration, bool hasNext, bool prepared) => hasNext && !prepared && duration > 0 && duration - position <= 30;
}
