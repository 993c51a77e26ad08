/*
 * Sets the video surface's cursor, and adds up watched milliseconds from monotonic timestamps
 * taken at each Sample call, counting an interval only when playback ran at both its ends and it
 * was under 1.5 seconds. Discontinuity makes the next interval uncounted. A record holds the parts
 * of a prepared on-demand session.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

/// The player's video surface.
internal sealed class PlaybackSurface : Grid
{
    // ProtectedCursor is protected (subclass-only): the arrow when visible, `null`
    // hands the cursor back to the default.
    internal void CursorVisible(bool visible) => ProtectedCursor = visible ? InputSystemCursor.Create(InputSystemCursorShape.Arrow) : null;

}

/// Stopwatch (a monotonic clock) measures watched‑time deltas while playing.
///   Never a wall clock.
internal sealed class VodClock
{
    long last = System.Diagnostics.Stopwatch.GetTimestamp();
    double milliseconds;
    bool wasPlaying;
    /// <summary>
    /// Truncates toward zero; the fractional milliseconds stay in the running total.
    /// </summary>
    internal long Watched => (long)milliseconds;
    internal void Sample(bool playing, double speed = 1.0)
    {
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        // Converts ticks to milliseconds: at a Frequency of 10,000,000, a 5,000,000-tick delta
        // gives 500.
        double elapsed = (now - last) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        // Only counted while playing across both samples; a gap of 1.5s or more is not counted.
        if (wasPlaying && playing && elapsed < 1500) milliseconds += elapsed;
        last = now;
        wasPlaying = playing;
    }
    /// <summary>
    /// Resetting both fields means the next Sample counts nothing, since wasPlaying is false, and
    /// timing restarts from here.
    /// </summary>
    internal void Discontinuity() { wasPlaying = false; last = System.Diagnostics.Stopwatch.GetTimestamp(); }
}

internal sealed record VodPrepared(long PartId, long MetadataId, string SessionId, JsonElement Decision, HttpClient Client, DateTime Created, VersionRow[] Options);
