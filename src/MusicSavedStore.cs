/*
 * Holds the shared favourites list. Reads and swaps of the list are guarded by sync, while gate
 * lets only one server call run at a time. Toggle changes the list at once and raises Changed,
 * then sends the change; if the server refuses it, Toggle reverts the list and returns a message.
 * version lets a refresh that was started before a toggle drop its stale result. lastRead limits
 * refreshes to one in every three seconds.
 */
using System.Net.Http;

namespace Norrevel.Windows.Dev;

internal sealed class MusicSavedStore
{
    private readonly Func<HttpClient> client;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly object sync = new();
    /// <summary>
    /// The list is always swapped for a new one and never changed in place, so a reference taken
    /// under the lock stays valid.
    /// </summary>
    private List<MusicSavedItem> items = [];
    internal Action? Changed;
    private int version;
    /// <summary>
    /// Starting at -QuietMs lets the first Refresh run even right after boot, when TickCount64 is
    /// still small.
    /// </summary>
    private long lastRead = -QuietMs;
    private const long QuietMs = 3000;

    public MusicSavedStore(Func<HttpClient> main)
    {
        client = main;
    }

    internal bool Loaded { get; private set; }

    internal IReadOnlyList<MusicSavedItem> Items(MusicSavedKind kind)
    {
        lock (sync)
        {
            return items.Where(x => x.Key.Kind == kind).ToList();
        }
    }

    internal IReadOnlyList<MusicSavedItem> Shortcuts()
    {
        lock (sync)
        {
            return MusicSavedApi.Shortcuts(items);
        }
    }

    internal bool? Contains(MusicSavedKey key)
    {
        lock (sync)
        {
            // Null means not yet loaded, so callers can show an unknown state instead of "not
            // saved".
            return Loaded ? items.Any(x => x.Key == key) : null;
        }
    }

    internal async Task Refresh()
    {
        int started;

        lock (sync)
        {
            long checked_at = Environment.TickCount64;

            // Example: a read at 10000 ms makes a call at 12000 ms return at once. lastRead is set
            // before loading, so a failed load also blocks retries for three seconds.
            if ((checked_at - lastRead) < QuietMs)
            {
                return;
            }

            lastRead = checked_at;
            started = version;
        }

        await gate.WaitAsync().ConfigureAwait(false);

        try
        {
            List<MusicSavedItem>? loaded = await MusicSavedApi.Load(client())
                .ConfigureAwait(false);

            if (loaded == null)
            {
                return;
            }

            lock (sync)
            {
                // A toggle made during the load bumped version; taking the loaded list would erase
                // that toggle.
                if (version != started)
                {
                    return;
                }

                items = loaded;
                Loaded = true;
            }
        }
        finally
        {
            gate.Release();
        }

        // Reached only when the list was replaced; the early returns skip it. After
        // ConfigureAwait(false), Changed may run off the UI thread.
        Changed?.Invoke();
    }

    internal async Task<string?> Toggle(MusicSavedItem item)
    {
        List<MusicSavedItem> before;
        bool adding;

        lock (sync)
        {
            if (!Loaded)
            {
                return null;
            }

            // Bumped before the change so a refresh already in flight discards its result.
            version++;
            before = items;
            adding = !items.Any(x => x.Key == item.Key);
            items = MusicSavedApi.Toggled(items, item);
        }

        Changed?.Invoke();
        // Waiting comes after the local change, so the UI updates even while an earlier request is
        // still running.
        await gate.WaitAsync().ConfigureAwait(false);

        try
        {
            HttpClient main = client();

            MusicSavedResult result = adding
                ? await MusicSavedApi.Put(main, item).ConfigureAwait(false)
                : await MusicSavedApi.Delete(main, item.Key).ConfigureAwait(false)
                    ? MusicSavedResult.Done
                    : MusicSavedResult.Failed;

            if (result == MusicSavedResult.Done)
            {
                return null;
            }

            lock (sync)
            {
                // Reverts against the current list, so toggles made in the meantime are kept and
                // only this key goes back.
                items = MusicSavedApi.Reverted(items, before, item.Key);
            }

            Changed?.Invoke();
            return MusicSavedApi.Failure(result);
        }
        finally
        {
            gate.Release();
        }
    }

    internal Task<string?> Remove(MusicSavedItem item)
    {
        // Only an item known to be saved is toggled; otherwise nothing is sent and no message is
        // returned.
        return Contains(item.Key) == true
            ? Toggle(item)
            : Task.FromResult<string?>(null);
    }
}
