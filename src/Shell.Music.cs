/*
 * Ties the music section into the shell window. It builds the home page, repository, playback
 * session, favorites and saved stores once per epoch, drops them when the epoch changes, and
 * clears them on logout. Playback changes come from the session through MusicChanged, which merges
 * them onto the UI thread and passes each snapshot to the home page, player, play bar, now-playing
 * panel, side menu and system media panel. MusicWidth turns the window width into wide, compact
 * and room flags. UpdateMusicBar and ShowMusicPanel use those flags, plus whether the player or a
 * video layer is visible, to pick the compact bar, the play bar and the side panel. Lyrics,
 * favorite toggles and radio reach both player surfaces through one MusicExtras.
 */
using System.Linq;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Windows.AppLifecycle;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    /// <summary>
    /// Rebuilds the home page only when none exists, the epoch moved, or the set of music view keys
    /// changed. Otherwise the existing page is reused and simply shown again.
    /// </summary>
    private void ShowMusic()
    {
        // The side menu lives inside 음악. Other services keep using the window width.
        if (sidebarColumn is not null) sidebarColumn.Width = new GridLength(0);
        if (sidebarPanel is not null) sidebarPanel.Visibility = Visibility.Collapsed;
        // Only registry rows accepted by MusicRepository.IsMusicView count. With none, or without
        // an api or page frame, only the subtitle message is set.
        var musicRows = registry.Where(MusicRepository.IsMusicView).ToList();
        if (musicRows.Count == 0 || api is null || pageFrame is null)
        {
            subtitle.Text = "제공되는 음악이 없습니다.";
            return;
        }
        // The newline-joined keys are the identity compared with musicViews: keys "a" and "b" give
        // "a\nb", so any added, removed or reordered key forces a rebuild.
        var views = string.Join("\n", musicRows.Select(x => x.Key));
        var replaceQueue = false;
        if (musicHome is null || musicEpoch != epoch || musicViews != views)
        {
            // Only an epoch change shuts down the session, drops the cached client and stores,
            // clears covers and asks for the saved queue to be restored. A change in views alone
            // keeps playback running.
            if (musicEpoch != epoch)
            {
                music?.Shutdown();
                music = null;
                musicMain = null;
                musicFavorites = null;
                musicSaved = null;
                MusicCover.Clear();
                replaceQueue = true;
            }
            // The old page leaves the frame before the new one is added, so column 1 never holds
            // two home pages.
            if (musicHome is not null) musicFrame!.Children.Remove(musicHome);
            // The repository receives factories rather than clients, so HTTP clients are only
            // created when a source is first opened.
            musicRepository = new(OpenMusicSource, MainMusicClient);
            musicHome = new(
                musicRepository,
                musicRows,
                (queue, start, shuffled) => PlayMusic(queue, start, shuffled))
            {
                Lists = Favorites(),
                Saved = SavedMusic(),
                RadioFrom = MusicRadioFrom
            };
            // Seeds the new page with the current item, so it marks what is already playing
            // without waiting for the next change.
            musicHome.NowPlaying(musicState?.Item);
            musicHome.PageChanged = () => musicMenu?.Mark(musicHome?.ShownPage() ?? "");
            musicHome.SetWide(musicWide);
            Grid.SetColumn(musicHome, 1);
            musicFrame!.Children.Add(musicHome);
            // The frame is attached to the page grid only once; later rebuilds keep its place in
            // row 1.
            if (musicFrame.Parent is null)
            {
                Grid.SetRow(musicFrame, 1);
                pageFrame.Children.Add(musicFrame);
            }
            musicEpoch = epoch;
            musicViews = views;
            musicViewRows = musicRows;
        }
        catalog.Root.Visibility = Visibility.Collapsed;
        musicFrame!.Visibility = Visibility.Visible;
        // Flags are recomputed from the current window width; MusicWidth returns early when none
        // of them changed.
        MusicWidth(window.Bounds.Width);
        ShowMusicMenu();
        MusicSpin();
        PerfTrace.Shown("music");
        musicHome.Show();
        // Fire-and-forget with the epoch captured, so a later epoch change stops the restore at
        // its Current checks.
        if (replaceQueue) _ = RestoreMusic(musicRows, epoch);
    }

    /// <summary>
    /// One client per epoch is cached in musicMain, built from the api base address and its
    /// authorization parameter (null when there is none). Throws when no api exists.
    /// </summary>
    private HttpClient MainMusicClient()
    {
        var source = api ?? throw new InvalidOperationException();
        return musicMain ??= Client(source.BaseAddress, source.DefaultRequestHeaders.Authorization?.Parameter);
    }

    /// <summary>
    /// Rows without a Peer share the main client; rows with one get their client from
    /// SourceAccess.Open.
    /// </summary>
    private async Task<HttpClient> OpenMusicSource(LibraryRow view, CancellationToken ct)
    {
        var source = api ?? throw new InvalidOperationException();
        return view.Peer is null
            ? MainMusicClient()
            : await SourceAccess.Open(source, view, false, Client, ct);
    }

    /// <summary>
    /// Created lazily and reused until an epoch change or logout clears it. Returns null before the
    /// repository exists. The captured stamp makes the validity callback and Account stop answering
    /// once the epoch moves on.
    /// </summary>
    private MusicSession? EnsureMusic()
    {
        if (musicRepository is null || api is null) return null;
        var stamp = epoch;
        return music ??= new MusicSession(
            musicRepository,
            device,
            DeviceLabel,
            () => Current(stamp))
        {
            Changed = MusicChanged,
            History = musicHistory,
            ResumeStore = musicResume,
            Account = () => Current(stamp) ? remembered?.Username : null,
            Level = MusicLevel,
            Output = StoredMusicOutput()
        };
    }

    /// <summary>
    /// Plays from the start of the chosen track.
    /// </summary>
    private Task PlayMusic(IReadOnlyList<MusicQueueItem> queue, int start, bool shuffled) =>
        PlayMusic(queue, start, shuffled, 0);

    private async Task PlayMusic(IReadOnlyList<MusicQueueItem> queue, int start, bool shuffled, double startAt)
    {
        // Counted before the session is looked up, so MusicRadioFrom notices every play attempt,
        // even one that finds no session.
        musicStarts++;
        var session = EnsureMusic();
        if (session is not null) await session.Play(queue, start, shuffled, startAt);
    }

    private void MusicChanged(MusicSnapshot state)
    {
        // Changes can arrive off the UI thread. Coalesce the newest one plus one
        // queued dispatcher op.
        lock (musicSync)
        {
            musicPending = state;
            // An op is already queued and will read musicPending, so storing the newest snapshot
            // is enough. Three snapshots arriving before the op runs yield one op that applies
            // only the third.
            if (musicQueued) return;
            musicQueued = true;
        }
        window.DispatcherQueue.TryEnqueue(() =>
        {
            MusicSnapshot? next;
            lock (musicSync)
            {
                next = musicPending;
                // Clearing the flag inside the lock lets a snapshot that arrives after this read
                // queue a fresh op instead of being lost.
                musicQueued = false;
            }
            // Dropped until ShowMusic has rebuilt the page for the current epoch.
            if (musicEpoch != epoch) return;
            // ApplyPendingMusic applies the newest snapshot to every music view and tells home of a new part.
            ApplyPendingMusic();
            musicMenu?.Mark(musicHome?.ShownPage() ?? "");
            ShowMusicMenu();
            UpdateMusicPanel();
            MusicSpin();
        });
    }

    private void OpenMusicPlayer()
    {
        // Opens only while music is active, and always starts with its queue closed.
        if (musicPlayer is null || !musicActive) return;
        musicPlayer.CloseQueue();
        musicPlayer.Visibility = Visibility.Visible;
        musicPlayer.Opened(true);
        var lists = Favorites();
        // Favorites that have not loaded yet are refreshed on the thread pool.
        if (lists is not null && !lists.Loaded) _ = Task.Run(lists.Refresh);
        UpdateMusicBar();
    }

    private void CloseMusicPlayer()
    {
        if (musicPlayer is null || musicPlayer.Visibility != Visibility.Visible) return;
        musicPlayer.Visibility = Visibility.Collapsed;
        musicPlayer.Opened(false);
        // The now-playing panel is brought back to the current state when it is shown.
        if (musicPanelShown && musicState is not null) musicNow?.Show(musicState);
        UpdateMusicBar();
    }

    private bool MusicBack()
    {
        // Each back press peels one layer, in order: cover, lyrics, queue, then the player itself.
        // Returning true means the press was consumed.
        if (musicPlayer?.Visibility == Visibility.Visible)
        {
            if (musicPlayer.CoverOpen) musicPlayer.CloseCover();
            else if (musicPlayer.LyricsOpen) musicPlayer.CloseLyrics();
            else if (musicPlayer.QueueOpen) musicPlayer.CloseQueue();
            else CloseMusicPlayer();
            return true;
        }
        // With the player closed, only the 음악 tab's home page can consume back.
        return tab == "음악" && musicHome?.Back() == true;
    }

    private void UpdateMusicBar()
    {
        // The cached video flag is refreshed here; MusicSpin, the media panel and the network
        // callback read it later.
        musicVideo = vodLayer.Visibility == Visibility.Visible || liveLayer.Visibility == Visibility.Visible;
        var show = musicActive && musicPlayer?.Visibility != Visibility.Visible && !musicVideo;
        if (musicBar is not null)
        {
            // The compact bar serves the narrow layout, the play bar the wide one.
            musicBar.Visibility = show && !musicWide ? Visibility.Visible : Visibility.Collapsed;
        }
        if (musicPlayBar is not null)
        {
            musicPlayBar.Visibility = show && musicWide ? Visibility.Visible : Visibility.Collapsed;
        }
        ShowMusicPanel();
        UpdateMusicPanel();
        MusicSpin();
    }

    /// <summary>
    /// Waits for the pause at most 4 seconds; if the delay wins, the pause keeps running
    /// unobserved. Nothing is paused unless the session is playing or waiting to reconnect.
    /// </summary>
    private async Task PauseMusicForVideo()
    {
        CloseMusicPlayer();
        if (music is { } session && (session.Playing || session.ReconnectWaiting))
            await Task.WhenAny(session.Pause(), Task.Delay(4000));
    }

    private void InitializeMusicGo()
    {
        musicPlayer.Go = toArtist => MusicGo(toArtist);
        // The compact bar and the play bar always go to the artist; only the player chooses.
        musicBar.ArtistClick = () => MusicGo(true);
        musicPlayBar.ArtistClick = () => MusicGo(true);
    }

    private async Task MusicGo(bool toArtist)
    {
        var item = musicState?.Item;
        if (item is null) return;
        CloseMusicPlayer();
        // Switches to the 음악 tab first, so the home page that receives Go is the visible one.
        if (tab != "음악") await Navigate("음악");
        if (musicHome is not null) await musicHome.Go(item, toArtist);
    }

    private void InitializeMusicRecord()
    {
        // The resume record lives in a file under the profile root.
        musicResume = new(System.IO.Path.Combine(DevProfile.Root, "music-resume.json"));
        // The history store gets no client while there is no api. Its recent-list changes are
        // moved to the UI thread before the home page reloads.
        musicHistory = new(() => api is null ? null : MainMusicClient())
        {
            RecentChanged = () => window.DispatcherQueue.TryEnqueue(() => musicHome?.LoadRecentlyPlayed())
        };
        // Reconnection is forwarded with the current video flag.
        musicNetwork = new(() => music?.Reconnected(musicVideo));
    }

    private Task<MusicLyricsResult> MusicLyricsFor(MusicQueueItem item)
    {
        // A single-entry cache keyed by view key, newline and part text. Asking again for the same
        // track returns the same task, even while it is still pending; a different track replaces
        // the entry.
        var key = item.View.Key + "\n" + item.Part?.ToString();
        if (musicLyricsLast is { } last && last.Key == key) return last.Read;
        var read = LoadMusicLyrics(item, key);
        musicLyricsLast = (key, read);
        if (read.IsCompletedSuccessfully && read.Result.Load == MusicLyricsLoad.Failed) musicLyricsLast = null;
        return read;
    }

    private async Task<MusicLyricsResult> LoadMusicLyrics(MusicQueueItem item, string key)
    {
        // A failure is not cached: a later open may succeed once the source is back.
        var result = MusicLyricsResult.Failed;
        if (musicRepository is { })
        {
            try
            {
                var source = await musicRepository.Open(item.View, CancellationToken.None);
                // Loads on the thread pool with no cancellation.
                result = await Task.Run(() => MusicLyricsRequest.Load(source, item.Part, CancellationToken.None));
            }
            catch (Exception) when (!closed)
            {
            }
        }
        // Only an entry that still holds this key is dropped, so a late failure never evicts a
        // newer track's lookup.
        if (result.Load == MusicLyricsLoad.Failed && musicLyricsLast?.Key == key) musicLyricsLast = null;
        return result;
    }

    private MusicExtras MusicExtras()
    {
        // Both surfaces share one favorites owner and one set of click handlers.
        return new MusicExtras(
            (item, _) => MusicLyricsFor(item),
            item => musicFavorites?.Contains(item) ?? false,
            async item =>
            {
                // Without a favorites store a fixed retry message is returned. Otherwise Toggle
                // runs on the thread pool and its text is shown.
                var favorites = Favorites();
                return favorites is null
                    ? "처리하지 못했습니다. 잠시 뒤 다시 해 주세요."
                    : await Task.Run(() => favorites.Toggle(item));
            },
            MusicRadioAfter,
            on => { if (music is not null) music.Metering = on; });
    }

    private MusicSavedStore? SavedMusic()
    {
        if (api is null) return null;
        // One store per epoch, null without an api. Its change notices are moved to the UI thread
        // before the home page redraws.
        return musicSaved ??= new MusicSavedStore(MainMusicClient)
        {
            Changed = () => window.DispatcherQueue.TryEnqueue(() => musicHome?.ShowSaved())
        };
    }

    private MusicFavorites? Favorites()
    {
        if (api is null) return null;
        // Views are passed as a delegate, so a views-only rebuild is seen without recreating the
        // store. Changes refresh the hearts, the home lists and the side menu on the UI thread.
        return musicFavorites ??= new MusicFavorites(MainMusicClient, () => musicViewRows)
        {
            Changed = () => window.DispatcherQueue.TryEnqueue(() =>
            {
                musicPlayer?.ShowHeart();
                musicPlayBar?.ShowHeart();
                musicHome?.ShowLists();
                ShowMusicMenu();
            })
        };
    }

    private async Task<string?> MusicRadioAfter(MusicQueueItem item)
    {
        // Replaces the tracks after the given item with similar ones. The result is a message for
        // the UI; null means nothing to show.
        if (api is null || music is not { } session) return "라디오를 받지 못했어요. 잠시 뒤 다시 눌러 주세요";
        var main = MainMusicClient();
        var views = musicViewRows;
        // Runs on the thread pool with the main client and the views as they were at the call.
        var step = await Task.Run(() => MusicRadio.Similar(main, item.View, item.Part.TrackId, views));
        if (step.Entries is null) return step.Failure;
        // Entries whose QueueItem gives null are dropped by OfType.
        var items = step.Entries.Select(x => x.QueueItem()).OfType<MusicQueueItem>().ToList();
        if (items.Count == 0) return "비슷한 곡을 찾지 못했어요";
        MusicTrace.Write("radio " + items.Count + " tracks");
        // When ReplaceAfter reports false, no message is shown.
        return await session.ReplaceAfter(item.Part, items) ? "다음 곡 " + items.Count + "곡을 라디오로 바꿨어요" : null;
    }

    private async Task<string?> MusicRadioFrom(MusicTopEntry? seed)
    {
        // Home has no playing track here; the seed is that row itself. A new play
        // beginning while the request is in flight abandons it instead of starting.
        if (api is null || seed?.View is not { } view || seed.Part is not { } part)
            return "라디오를 받지 못했어요. 잠시 뒤 다시 눌러 주세요";
        var main = MainMusicClient();
        var views = musicViewRows;
        // PlayMusic increments musicStarts. If mark is 5 and the user starts an album during the
        // request, the counter reaches 6 and the radio result is discarded.
        var mark = musicStarts;
        var step = await Task.Run(() => MusicRadio.Similar(main, view, part.TrackId, views));
        if (mark != musicStarts) return null;
        if (step.Entries is null) return step.Failure;
        var items = step.Entries.Select(x => x.QueueItem()).OfType<MusicQueueItem>().ToList();
        if (items.Count == 0) return "비슷한 곡을 찾지 못했어요";
        MusicTrace.Write("home radio " + items.Count + " tracks");
        await PlayMusic(items, 0, false);
        return null;
    }

    private async Task RestoreMusic(IReadOnlyList<LibraryRow> views, long stamp)
    {
        // Needs a remembered username, since the record is matched against that account.
        if (musicResume is null || remembered?.Username is not { } account) return;
        var saved = await musicResume.Read();
        // Gives up if the epoch moved during the read, nothing was saved, or playback already
        // started meanwhile.
        if (!Current(stamp) || saved is null || music?.Active == true) return;
        var resume = saved.Restore(account, views);
        // A record that no longer fits this account or these views is deleted, not kept for later.
        if (resume is null)
        {
            await musicResume.Clear();
            return;
        }
        var items = resume.Items(views);
        HttpClient? node = null;
        try
        {
            // Opens the source of the start item ahead of time. A failure leaves node null, and
            // the queue is still restored.
            node = musicRepository is null ? null
                : await musicRepository.Open(items[resume.Index].View, CancellationToken.None);
        }
        catch (Exception) when (!closed)
        {
        }
        if (!Current(stamp) || EnsureMusic() is not { } session) return;
        // The saved position is in milliseconds; 90500 becomes 90.5 seconds.
        await session.Restore(
            items,
            resume.Index,
            resume.PositionMs / 1000.0,
            resume.Shuffle,
            resume.Repeat,
            node);
    }

    private void MusicLevel(double value)
    {
        // The level arrives off thread; keep only the newest and one queued dispatcher op.
        lock (musicSync)
        {
            // Same merging as MusicChanged under the same lock, but with its own value and flag,
            // so level updates and state updates queue independently.
            musicLevelValue = value;
            if (musicLevelQueued) return;
            musicLevelQueued = true;
        }
        window.DispatcherQueue.TryEnqueue(() =>
        {
            double value;
            lock (musicSync)
            {
                value = musicLevelValue;
                musicLevelQueued = false;
            }
            musicPlayer?.Level(value);
        });
    }

    // The media system panel is optional desktop chrome.
    private void UpdateMusicPanel()
    {
        // Built on the first active update. A failed construction sets musicPanelFailed, so it is
        // never tried again.
        if (musicPanel is null && musicActive && !musicPanelFailed)
        {
            try
            {
                musicPanel = new MusicMediaPanel(
                    WinRT.Interop.WindowNative.GetWindowHandle(window),
                    () => WithMusic(x => x.Resume()),
                    () => WithMusic(x => x.Pause()),
                    () => WithMusic(x => x.Next()),
                    () => WithMusic(x => x.Previous()));
            }
            catch (Exception e)
            {
                musicPanelFailed = true;
                MusicTrace.Write("media panel failed " + e.GetType().Name);
            }
        }
        if (musicPanel is null) return;
        // Reported as active only while no video layer is showing.
        musicPanel.Show(musicState, musicActive && !musicVideo);
        if (musicState?.Item is { } item && musicState.Node is { } node && item.Album.Thumb is { } thumb && MusicCover.Fetch is not null)
        {
            // The cover is fetched only when part plus thumb changes. The key is stored before the
            // fetch starts, so repeated updates for one track start no duplicate fetch.
            var key = item.Part?.ToString() + thumb;
            if (musicPanelCover == key) return;
            musicPanelCover = key;
            _ = MusicPanelCover(item, node, thumb);
        }
    }

    private async Task MusicPanelCover(MusicQueueItem item, HttpClient node, string thumb)
    {
        try
        {
            // Fetches the cover at size 300 through the node of the playing item. Errors are
            // ignored while the window is open.
            var image = await MusicCover.Fetch!(node, item.View.Id, thumb, 300, CancellationToken.None);
            if (musicPanel is not null) await musicPanel.Cover(item, item.Part?.ToString() + thumb, image);
        }
        catch (Exception) when (!closed)
        {
        }
    }

    private async Task LogoutMusic()
    {
        // History is cleared before the player closes and the session stops.
        musicHistory?.Clear();
        CloseMusicPlayer();
        if (music is { } session)
        {
            // Cleared before the wait, so code running during shutdown no longer sees this
            // session. Shutdown is awaited at most 4 seconds.
            music = null;
            await Task.WhenAny(session.Shutdown(), Task.Delay(4000));
        }
        // The resume record is deleted, so the next account restores nothing from it.
        if (musicResume is not null) await musicResume.Clear();
        musicFavorites = null;
        musicSaved = null;
        musicState = null;
        musicActive = false;
        // Resetting the cover key lets the panel fetch a cover again after the next login.
        musicPanelCover = null;
        UpdateMusicBar();
    }

    private static string MusicLayoutPath => System.IO.Path.Combine(DevProfile.Root, "music-layout.json");

    // The wide layout has three columns: the side menu, the page and the now-playing panel.
    // The play bar belongs to the window and stretches with it.
    // 큐 opens nothing of its own there: it toggles the queue of the panel.
    // Below MusicPanelMin the panel is not offered at all and 큐 opens the player's queue.
    private void InitializeMusicWide(MusicControls controls, MusicExtras extras)
    {
        // The play bar sits in row 2 of the window root, outside the music frame. Both its open
        // actions open the player.
        musicPlayBar = new MusicPlayBar(controls, extras,
            OpenMusicPlayer, OpenMusicPlayer,
            OpenMusicQueue, ToggleMusicPanel);
        Grid.SetRow(musicPlayBar, 2);
        root.Children.Add(musicPlayBar);
        musicMenu = new MusicSideMenu(
            key => musicHome?.Go(key),
            playlist => musicHome?.Go(playlist),
            () => musicHome?.Create())
        {
            Visibility = Visibility.Collapsed
        };
        musicNow = new MusicNowPanel(controls, extras, OpenMusicPlayer, ToggleMusicPanel)
        {
            Margin = new(24, 0, 0, 0), Visibility = Visibility.Collapsed
        };
        // Columns run side menu, star-sized page, now-playing panel; ShowMusic places the home
        // page in column 1.
        musicFrame!.ColumnDefinitions.Add(musicMenuColumn);
        musicFrame.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        musicFrame.ColumnDefinitions.Add(musicPanelColumn);
        musicFrame.Children.Add(musicMenu);
        Grid.SetColumn(musicNow, 2);
        musicFrame.Children.Add(musicNow);
        window.SizeChanged += (_, e) => MusicWidth(e.Size.Width);
        window.Activated += (_, e) =>
        {
            // Saved items are refreshed on the thread pool each time the window is activated while
            // music is visible.
            if (e.WindowActivationState != WindowActivationState.Deactivated && musicFrame!.Visibility == Visibility.Visible && musicSaved is { } saved) _ = Task.Run(saved.Refresh);
        };
        // Read last, after every control the stored layout applies to exists.
        ReadMusicLayout();
    }

    // The side menu shrinks to icons before it gives its column up.
    // A window that cannot be measured yet keeps the current layout.
    private void MusicWidth(double windowWidth)
    {
        if (windowWidth <= 0) return;
        // Thresholds apply to the width inside the frame margins: wide from MusicWideMin, icon
        // menu below MusicMenuFull, panel room from MusicPanelMin.
        var inner = windowWidth - MusicFrameMargins;
        var wide = inner >= MusicWideMin;
        var compact = inner < MusicMenuFull;
        var room = inner >= MusicPanelMin;
        // Resizing within one band changes no flag and costs nothing.
        if (wide == musicWide && compact == musicCompact && room == musicRoom) return;
        musicWide = wide;
        musicCompact = compact;
        musicRoom = room;
        MusicTrace.Write("music width " + Math.Round(inner) + (wide ? " wide" : " narrow") + (compact ? " icons" : "") + (room ? " panel" : ""));
        // The menu column is 220 when full, 72 with icons and 0 in the narrow layout.
        musicMenuColumn.Width = new(wide ? compact ? MusicSideMenu.IconWidth : MusicSideMenu.FullWidth : 0);
        if (musicMenu is not null)
        {
            musicMenu.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
            musicMenu.Compact(compact);
        }
        musicPlayer?.SetWide(wide);
        musicHome?.SetWide(wide);
        UpdateMusicBar();
    }

    private void MusicSpin()
    {
        // The home page counts as seen only when the frame is visible, the player is closed and no
        // video plays. It is told it is playing only while seen.
        var seen = musicFrame?.Visibility == Visibility.Visible &&
                   musicPlayer?.Visibility != Visibility.Visible &&
                   !musicVideo;
        musicHome?.Seen(seen);
        musicHome?.Playing(seen && musicState?.Playing == true);
    }

    private void ShowMusicPanel()
    {
        // The panel needs the wide layout, room, activity and no closing by the user. The play
        // bar's button is refreshed on every call, even when the panel itself does not change.
        var shown = musicWide && musicRoom && !musicPanelClosed && musicActive;
        musicPlayBar?.PanelButton(musicWide && musicRoom, shown);
        if (shown == musicPanelShown || musicNow is null) return;
        musicPanelShown = shown;
        // The panel column is 364 wide when shown and 0 when hidden.
        musicPanelColumn.Width = shown ? new GridLength(364) : new GridLength(0);
        musicNow.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        if (shown && musicState is not null) musicNow.Show(musicState);
    }

    private void ToggleMusicPanel()
    {
        // The user's choice is flipped and then saved with the layout.
        musicPanelClosed = !musicPanelClosed;
        ShowMusicPanel();
        SaveMusicLayout();
    }

    private void OpenMusicQueue()
    {
        // Only the wide 음악 layout with panel room uses the panel's queue. Every other case falls
        // back to the player's queue.
        if (tab == "음악" && musicWide && musicRoom && musicNow is not null)
        {
            // A closed panel reopens on its 큐 page; an open one toggles 큐.
            if (musicPanelClosed)
            {
                musicPanelClosed = false;
                SaveMusicLayout();
                ShowMusicPanel();
                musicNow.Queue(true);
                return;
            }
            musicNow.Queue(!musicNow.QueueOpen);
            return;
        }
        OpenMusicPlayer();
        musicPlayer?.ShowQueue();
    }

    private void ShowMusicMenu()
    {
        // With no favorites store the menu lists nothing. When no page is reported, "home" is
        // marked.
        musicMenu?.Lists(Favorites()?.Playlists ?? Array.Empty<MusicPlaylist>());
        musicMenu?.Mark(musicHome?.ShownPage() ?? "home");
    }
}
