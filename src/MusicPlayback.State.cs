/*
 * Holds one playback position and turns it into the JSON body for put_playback_state, adding
 * source fields only when Peer is set, the code only when it is non-blank and the duration only
 * when it is positive. RecentThreshold splits durationMs into tenths and a remainder before
 * multiplying by 9, so durationMs is never multiplied by 9 whole. For 200000 ms it gives
 * max(180000, 170000) = 180000, and for 400000 ms it gives max(360000, 370000) = 370000.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Streams;
using System;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Norrevel.Windows.Dev;

/// <summary>One reported playback position.</summary>
internal sealed record MusicPlaybackState(
    MusicPart Track,
    long? Peer,
    string Code,
    long? DurationMs,
    long PositionMs,
    bool Shuffle,
    string Repeat)
{
    /// <summary>The body put_playback_state receives; peer identifies a copy on another server.</summary>
    internal JsonObject Body()
    {
        JsonObject body = new()
        {
            ["track_id"] = Track.TrackId,
            ["position_ms"] = PositionMs,
            ["origin_type"] = "track",
            ["playback_order"] = Shuffle ? "shuffle" : "sequential",
            ["repeat_mode"] = Repeat
        };
        if (Peer is { } peer)
        {
            body["source_server_id"] = peer;
            // The same TrackId fills both track_id and source_track_id.
            body["source_track_id"] = Track.TrackId;
        }
        if (!string.IsNullOrWhiteSpace(Code))
        {
            body["track_code"] = Code;
        }
        // Null, zero and negative durations are all left out of the body.
        if (DurationMs is > 0)
        {
            body["duration_ms"] = DurationMs;
        }
        return body;
    }

    /// <summary>The point where a pass counts as a listen: the later of 90% and thirty
    /// seconds before the end.</summary>
    internal static long RecentThreshold(long durationMs) =>
        Math.Max(durationMs / 10 * 9 + durationMs % 10 * 9 / 10, durationMs - 30000);

    /// <summary>The wire names for the repeat modes.</summary>
    internal static string RepeatName(int repeat) => repeat switch
    {
        1 => "all",
        2 => "one",
        _ => "off"
    };
}
