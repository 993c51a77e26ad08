/*
 * Sends playback reports to the server off the caller's thread. Report stamps each state with the
 * current generation and queues it. A single loop, started in the constructor, drains the queue in
 * order and PUTs each body. Clear bumps the generation, so queued reports are skipped and an
 * in-flight recent report raises no notification. Sent and Failed count outcomes, and
 * RecentChanged fires after a successful recent report.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Streams;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Norrevel.Windows.Dev;

/// <summary>Reports go out on the main HttpClient, each with its own eight-second timeout.
/// A bounded queue drops the oldest report when the network stalls.</summary>
internal sealed class MusicHistory
{
    /// <summary>
    /// At most five reports wait; when a sixth arrives the oldest is discarded, so TryWrite neither
    /// blocks nor fails on a full queue.
    /// </summary>
    private readonly Channel<(MusicPlaybackState State, bool Recent, long Generation)> pending =
        Channel.CreateBounded<(MusicPlaybackState, bool, long)>(new BoundedChannelOptions(5)
        { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private readonly Func<System.Net.Http.HttpClient> main;
    // Incremented on Clear so reports already queued under the old session do not write.
    private long generation;
    internal Action RecentChanged;
    internal int Sent;
    internal int Failed;

    internal MusicHistory(Func<System.Net.Http.HttpClient> main)
    {
        this.main = main;
        // No member here completes the channel, so the pump loop runs for the object's lifetime.
        Task.Run(Pump);
    }

    internal void Report(MusicPlaybackState state, bool recent) =>
        pending.Writer.TryWrite((state, recent, Interlocked.Read(ref generation)));

    internal void Clear() => Interlocked.Increment(ref generation);

    private async Task Pump()
    {
        await foreach ((MusicPlaybackState state, bool recent, long stamped) in pending.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // A report with a stale generation, or one arriving when no client is available, is
            // dropped without being counted as sent or failed.
            if (stamped != Interlocked.Read(ref generation) || main() is not { } client)
            {
                continue;
            }
            // Reports go out one at a time; the next waits until this PUT returns or times out.
            bool ok = await Write(client, state).ConfigureAwait(false);
            if (ok) { Interlocked.Increment(ref Sent); } else { Interlocked.Increment(ref Failed); }
            MusicTrace.Write($"state put {(ok ? "ok" : "failed")} {state.PositionMs / 1000}s{(recent ? " recent" : "")}");
            // The generation is read again after the await, so a Clear during the PUT suppresses
            // the notification.
            if (ok && recent && stamped == Interlocked.Read(ref generation))
            {
                // This runs on the pump's thread-pool thread, not the UI thread.
                RecentChanged?.Invoke();
            }
        }
    }

    internal static async Task<bool> Write(System.Net.Http.HttpClient client, MusicPlaybackState state)
    {
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(8));
            using StringContent content = new(state.Body().ToJsonString(), Encoding.UTF8, "application/json");
            // The relative path resolves against the client's BaseAddress; when the eight-second
            // token fires, the cancellation lands in the catch and counts as a failure.
            using var response = await client.PutAsync("music-playback/state", content, timeout.Token).ConfigureAwait(false);
            // Any non-success status counts as a failure.
            return response.IsSuccessStatusCode;
        }
        catch (Exception exception) when (exception is System.Net.Http.HttpRequestException or IOException or OperationCanceledException)
        {
            return false;
        }
    }
}
