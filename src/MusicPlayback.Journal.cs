/*
 * Decides when a playback position becomes a report and hands each accepted one to send, along
 * with whether it first crossed the recent threshold. The caller supplies the clock and the
 * sender. Reset starts a pass, Report receives each position, and Finished replays the last state
 * at a final position. The last sent position and time, the recent flag and the last state seen
 * are kept between calls.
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

/// <summary>The report cadence, as a pure decision: PUT when the position moved and either
/// the report is forced, at least thirty seconds have passed, or the pass crosses the recent
/// threshold for the first time.</summary>
internal sealed class MusicJournal
{
    private readonly Func<long> nowMs;
    private readonly Action<MusicPlaybackState, bool> send;

    internal const long IntervalMs = 30000;

    private long lastReportAt;
    private long? reportedPosition;

    private bool recentReported;
    private MusicPlaybackState previous;

    public MusicJournal(Func<long> nowMs, Action<MusicPlaybackState, bool> send)
    {
        this.nowMs = nowMs;
        this.send = send;
    }

    internal void Reset()
    {
        reportedPosition = null;
        recentReported = false;
        previous = null;
        // Starting the clock here means the first periodic report waits a full interval; anything
        // earlier needs force or a threshold crossing.
        lastReportAt = nowMs();
    }

    /// <summary>The cadence decision, callable on its own.</summary>
    internal void Report(MusicPlaybackState state, bool force = false, bool seek = false)
    {
        // This is stored before any early return, so Finished can resend even a state that was
        // never itself reported.
        previous = state;
        // A backward seek re-arms the recent report.
        bool recent = state.DurationMs is > 0 and var duration && state.PositionMs >= MusicPlaybackState.RecentThreshold(duration);
        // Only a seek landing before the threshold clears the flag; a seek past it keeps the flag,
        // so no second recent report follows.
        if (seek && !recent)
        {
            recentReported = false;
        }
        bool passed = recent && !recentReported;
        long now = nowMs();
        // With lastReportAt at 10000, an ordinary call at 39999 is skipped and one at 40000 goes out.
        bool attempt = force | passed | (now - lastReportAt >= IntervalMs);
        // A position equal to the last one sent is never resent, even when forced; after Reset
        // reportedPosition is null, so the first report always passes this check.
        if (state.PositionMs == reportedPosition || !attempt)
        {
            return;
        }
        reportedPosition = state.PositionMs;
        lastReportAt = now;
        recentReported |= passed;
        send(state, passed);
    }

    /// <summary>The end-of-pass report, made at the given position rather than zero.</summary>
    internal void Finished(long positionMs)
    {
        if (previous is { } last)
        {
            // This call is forced, so the end report faces only the same-position check.
            Report(last with { PositionMs = positionMs }, force: true);
        }
    }
}
