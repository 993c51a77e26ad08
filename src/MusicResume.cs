/*
 * Saves and restores a music player's queue as JSON and checks it against the current libraries on
 * load. Restore keeps only the tracks whose view key still maps to the same id, then re-anchors
 * the index and the position. The store runs all disk access under one semaphore. Save calls
 * collapse so that one background loop writes only the newest state. A generation counter makes
 * Clear void any write captured before it.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Norrevel.Windows.Dev;

// The playback queue kept on disk so that it can be resumed on the next launch.
internal sealed record MusicResume(
    string Account,
    List<MusicResumeTrack> Queue,
    int Index,
    long PositionMs,
    int Repeat,
    bool Shuffle)
{
    /// <summary>
    /// Returns null for another account, an out-of-range index or a dropped current track;
    /// otherwise returns a copy holding the filtered queue.
    /// </summary>
    internal MusicResume? Restore(string account, IReadOnlyList<LibraryRow> views)
    {
        if (Account != account || Index < 0 || Index >= this.Queue.Count)
        {
            return null;
        }

        var ids = new Dictionary<string, long>();
        foreach (var view in views)
        {
            ids[view.Key] = view.Id;
        }

        // Each track keeps its original position so the saved index can still be found after
        // tracks with a missing or changed view are dropped.
        var playable = this.Queue
            .Select((track, i) => (track, i))
            .Where(x => x.track.PartId > 0
                        && x.track.TrackId > 0
                        && ids.TryGetValue(x.track.ViewKey, out var id)
                        && id == x.track.ViewId)
            .ToList();
        // For example, with five tracks, Index 3 and track 1 dropped, the playable positions are
        // 0, 2, 3 and 4, so the new index is 2.
        var index = playable.FindIndex(x => x.i == this.Index);
        if (index < 0)
        {
            return null;
        }

        var durationMs = playable[index].track.DurationMs;
        // A track within three seconds of its end counts as finished and moves to the next track
        // at 0, or restarts at 0 if it is last; a null or zero duration never finishes.
        var finished = durationMs is > 0 && this.PositionMs >= durationMs.Value - 3000;
        return this with
        {
            Queue = playable.Select(x => x.track).ToList(),
            Index = finished && index + 1 < playable.Count ? index + 1 : index,
            PositionMs = finished ? 0 : Math.Max(0, this.PositionMs),
            Repeat = Math.Clamp(this.Repeat, 0, 2),
        };
    }

    internal List<MusicQueueItem> Items(IReadOnlyList<LibraryRow> views)
    {
        // The first row per key is used, and every queued track's key must be present, as it is
        // after Restore.
        var byKey = views.GroupBy(x => x.Key).ToDictionary(x => x.Key, x => x.First());
        return this.Queue.Select(x => x.Item(byKey[x.ViewKey])).ToList();
    }
}

internal sealed class MusicResumeStore(string path)
{
    // Writes go to a temporary file first and replace the saved state in one move.
    private static readonly JsonSerializerOptions options = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly SemaphoreSlim gate = new(1, 1);
    private MusicResume? waiting;
    private string? written;
    private bool writing;
    private long generation;

    internal string Path { get; } = path;

    internal async Task<MusicResume?> Read()
    {
        await this.gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!File.Exists(Path))
            {
                return null;
            }

            return JsonSerializer.Deserialize<MusicResume>(
                await File.ReadAllBytesAsync(Path).ConfigureAwait(false),
                options);
        }
        catch (IOException)
        {
            return null;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // An unreadable file is discarded.
            this.Delete();
            return null;
        }
        finally
        {
            this.gate.Release();
        }
    }

    /// <summary>
    /// While a write is running, the newer state just replaces the waiting one and the running loop
    /// picks it up, so only one drain runs at a time.
    /// </summary>
    internal void Save(MusicResume state)
    {
        lock (options)
        {
            this.waiting = state;
            if (this.writing)
            {
                return;
            }

            this.writing = true;
        }

        _ = Task.Run(this.Drain);
    }

    private async Task Drain()
    {
        while (true)
        {
            MusicResume? state;
            long saveGeneration;
            lock (options)
            {
                state = this.waiting;
                saveGeneration = this.generation;
                this.waiting = null;
                if (state == null)
                {
                    this.writing = false;
                    return;
                }
            }

            await this.Write(state, saveGeneration).ConfigureAwait(false);
        }
    }

    private async Task Write(MusicResume state, long stamp)
    {
        var json = JsonSerializer.Serialize(state, options);
        await this.gate.WaitAsync().ConfigureAwait(false);
        var temp = Path + ".tmp";
        try
        {
            // Skips a state identical to the last one written, or one captured before a Clear.
            if (json == this.written || stamp != Interlocked.Read(ref this.generation))
            {
                return;
            }

            await using (var stream = new FileStream(
                             temp,
                             FileMode.Create,
                             FileAccess.Write,
                             FileShare.None,
                             4096,
                             FileOptions.WriteThrough))
            {
                var data = Encoding.UTF8.GetBytes(json);
                await stream.WriteAsync(data).ConfigureAwait(false);
                // The data reaches the disk before the move replaces the saved file.
                stream.Flush(true);
            }

            File.Move(temp, Path, true);
            this.written = json;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try
            {
                // The old file stays, and written is unchanged, so the same state is retried on
                // the next save.
                File.Delete(temp);
            }
            catch
            {
            }
        }
        finally
        {
            this.gate.Release();
        }
    }

    internal async Task Clear()
    {
        lock (options)
        {
            this.waiting = null;
            // Bumping the generation makes Write drop a state the drain loop has already taken.
            this.generation++;
        }

        await this.gate.WaitAsync().ConfigureAwait(false);
        try
        {
            this.Delete();
        }
        finally
        {
            this.gate.Release();
        }
    }

    private void Delete()
    {
        // Resetting written keeps a later save of the same state from being skipped as a
        // duplicate.
        this.written = null;
        foreach (var path in new[] { Path, Path + ".tmp" })
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
