/*
 * Runs the music home screen and the pages stacked over it: the recently played row, the chart by
 * period, new albums, album and artist detail, search, playlists and saved items. Repository
 * results become cards through Cards, which awaits one client per entry, and Replace then pushes
 * the cards into observable collections that bound lists show. The shared pages list is the back
 * stack, and its last element is the visible page. Open, Close and ShowPage keep that list and the
 * page visibility in step, and Back pops the stack by calling the matching close method. Slow
 * async loads are dropped when they finish late, by a stamp, a cancellation token or a reference
 * check against the item still open. Feedback turns a status text block into a retry button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Norrevel.Windows.Dev;

internal sealed partial class MusicHome : Grid
{
    private async Task<List<MusicTopCard>> Cards(List<MusicTopEntry> entries)
    {
        // Cards keep their entry's position as Index, and clients are awaited one at a time, so
        // the card order always matches the entry order.
        var cards = new List<MusicTopCard>();
        for (var i = 0; i < entries.Count; i++)
            cards.Add(new MusicTopCard(entries[i], i, await Client(entries[i].View)));
        return cards;
    }

    // MARK: - recently played

    // The section is optional, so an error leaves it as it was.
    internal async Task LoadRecentlyPlayed()
    {
        // recentAll must be set first, because ShowRecent and ShowSeed both read it; a throw at
        // any step skips the steps after it.
        try { recentAll = await repository.RecentlyPlayed(views, CancellationToken.None); await ShowRecent(); await ShowSeed(); }
        catch { }
    }

    internal async Task NowPlaying(MusicQueueItem? item)
    {
        // Two nulls compare equal, so clearing an empty now-playing slot, or repeating the same
        // view key and part, does no work.
        if (item?.View.Key == nowPlaying?.View.Key && item?.Part == nowPlaying?.Part) return;
        nowPlaying = item;
        try { await ShowRecent(); } catch { }
    }

    private async Task ShowRecent()
    {
        // Each call takes a new stamp, and only the newest one may write after the await. Example:
        // a play takes 5 and the next play takes 6; if the cards for 5 finish last, 5 != 6 and
        // they are dropped.
        var stamp = ++recentStamp;
        var shown = RecentShown(recentAll, nowPlaying);
        var cards = await Cards(shown);
        if (stamp != recentStamp) return; // a later play arrived first
        recentEntries = shown;
        Replace(recentlyPlayed, cards);
        // The whole section hides when no cards are left.
        recentSection!.Visibility = cards.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task ShowSeed()
    {
        // The seed is the first playable recent entry; with none, the cover gets a null client and
        // null artwork.
        seed = recentAll.FirstOrDefault(x => x.Playable);
        seedCover!.Show(seed is { } ? await Client(seed.View) : null,
                        seed?.View?.Id ?? 0, seed?.Artwork);
        ShowTiles();
    }

    // MARK: - TOP 200

    private async Task LoadTop(int which)
    {
        // Only the period on screen shows loading text, so a background load of another period
        // cannot overwrite its status.
        if (which == period) Feedback(topStatus, "불러오는 중…");
        try { tops[which] = await repository.Top200(MusicTop.Periods[which].Period, views, CancellationToken.None); }
        catch { /* tops[which] stays null and shows the error */ }
        // The user may have switched period during the await, so the chart redraws only if this
        // period is still selected.
        if (which == period) await ShowTop();
    }

    private async Task ShowTop()
    {
        var entries = tops[period];
        if (entries is null)
        {
            // The retry lambda reads period when tapped, so it reloads whichever period is
            // selected at that time.
            Feedback(topStatus, "연결을 확인해 주세요.", () => _ = LoadTop(period));
            return;
        }
        Feedback(topStatus, null);
        // Takes the first 20 entries and drops any with a rank above 20; a missing rank counts as
        // 0 and is kept. Example: an entry with Rank 25 in the first 20 is dropped.
        var cards = await Cards([.. entries.Take(20).Where(x => (x.Rank ?? 0) <= 20)]);
        if (!ReferenceEquals(entries, tops[period])) return;
        // Four cards per page: 20 cards make 5 pages, and 18 make 5 pages with 2 on the last.
        Replace(topPages, [.. cards.Chunk(4).Select(x => new MusicTopPage(x))]);
        ShowTopTen(cards);
        // The full 200 list is refilled only while the chart page is open.
        if (topOpen) await FillTopList();
    }

    private async Task SetPeriod(int which)
    {
        if (which == period) return;
        period = which;
        MarkPeriod();
        // Periods load lazily the first time they are picked; after that the cached list is drawn.
        if (tops[which] is null) await LoadTop(which);
        else await ShowTop();
    }

    private void MarkPeriod()
    {
        for (var i = 0; i < periodLinks.Length; i++)
        {
            periodLinks[i].Foreground = i == period ? Theme.Ink : Theme.Sub;
            periodLinks[i].FontWeight = i == period ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.Normal;
        }
        MarkTopChips();
        // The same selection is mirrored on the chips of the chart page and on the wide layout.
        MarkWidePeriod();
    }

    private async Task LoadNewAlbums()
    {
        Feedback(newStatus, "불러오는 중…");
        var albums = await repository.RecentAlbums(views, CancellationToken.None);
        // A null result is the failure signal here, and nothing catches exceptions in this method.
        if (albums is null)
        {
            Feedback(newStatus, "연결을 확인해 주세요.", () => _ = LoadNewAlbums());
            return;
        }
        var cards = new List<object>();
        foreach (var (view, album) in albums)
        {
            var host = await Client(view);
            // Albums whose view has no client are left out, not shown broken.
            if (host is not null) cards.Add(new MusicAlbumCard(view, album, host));
        }
        Replace(newAlbums, cards);
        Feedback(newStatus, null);
    }

    private Task PlayEntries(IReadOnlyList<MusicTopEntry> entries, int selected)
    {
        // Each entry keeps its original index, so selected refers to positions in entries even
        // after entries without a queue item are dropped. Example: [a, b (no item), c] with
        // selected 2 keeps indexes 0 and 2, so start becomes 1.
        var items = entries.Select((entry, index) => new { Index = index, Item = entry.QueueItem() })
            .Where(x => x.Item is not null).ToList();
        // A negative selection plays from the first item. If the chosen entry has no queue item,
        // FindIndex gives -1 and nothing plays.
        var start = selected < 0 ? 0 : items.FindIndex(x => x.Index == selected);
        return start < 0 || items.Count == 0 ? Task.CompletedTask
            : play([.. items.Select(x => x.Item!)], start, false);
    }

    private static void Replace(
        System.Collections.ObjectModel.ObservableCollection<object> target, IEnumerable<object> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    private static void Feedback(TextBlock status, string? text, Action? retry = null)
    {
        status.Text = text is null ? "" : retry is null ? text : text + "  ·  다시 시도";
        status.Visibility = text is not null ? Visibility.Visible : Visibility.Collapsed;
        // Detaching first keeps repeated calls from stacking handlers, so one tap runs the retry
        // once.
        status.Tapped -= RetryTapped;
        // Tag carries the action that RetryTapped reads; a null Tag makes a tap do nothing.
        status.Tag = retry;
        if (retry is not null) status.Tapped += RetryTapped;
    }

    private static void RetryTapped(object sender, TappedRoutedEventArgs e)
    {
        if (sender is TextBlock { Tag: Action action }) action();
    }

    internal bool Back()
    {
        // Returns false when the stack is empty, that is, when home is showing.
        if (pages.Count == 0) return false;
        var page = pages[^1];
        // Any page not matched here is closed as the artist page, so a new page type must be added
        // to this chain.
        if (ReferenceEquals(page, albumPage)) CloseAlbum();
        else if (ReferenceEquals(page, topPage)) CloseTop();
        else if (ReferenceEquals(page, searchPage)) CloseSearch();
        else if (ReferenceEquals(page, playlistPage)) ClosePlaylist();
        else if (ReferenceEquals(page, savedPage)) CloseSaved();
        else CloseArtist();
        return true;
    }

    private void Open(FrameworkElement page)
    {
        // Removing before adding moves an already open page to the top instead of listing it
        // twice.
        pages.Remove(page);
        pages.Add(page);
        ShowPage(page);
    }

    private void Close(FrameworkElement? page)
    {
        if (page is not null) pages.Remove(page);
        // When the stack is empty, the home page shows.
        ShowPage(pages.Count > 0 ? pages[^1] : homePage);
    }

    private void ShowPage(FrameworkElement page)
    {
        foreach (var item in new FrameworkElement[] { homePage, topPage, albumPage, searchPage, artistPage, playlistPage, savedPage })
            if (item is not null) item.Visibility = ReferenceEquals(page, item) ? Visibility.Visible : Visibility.Collapsed;
        // Returning home starts a refresh of the saved items on the thread pool without awaiting
        // it.
        if (ReferenceEquals(page, homePage) && Saved is { } saved) _ = Task.Run(saved.Refresh);
        Moving();
        PageChanged?.Invoke();
    }

    private static TextBlock DetailLine() => new()
    { FontSize = 14, Foreground = Theme.Sub, TextWrapping = TextWrapping.Wrap,
      MaxLines = 2, Visibility = Visibility.Collapsed };

    private void ShowAlbumLine()
    {
        if (openAlbum is not { } card) return;
        // Fields from the server detail win over the card's own fields, and the card's Year is the
        // fallback date.
        var artist = albumInfo?.ArtistTitle ?? card.Album.ArtistTitle;
        var rest = new List<string>();
        if ((albumInfo?.Released ?? card.Album.Year?.ToString()) is { } date) rest.Add(date);
        if (albumInfo?.Genres is { Count: > 0 } g) rest.Add(string.Join(", ", g.Take(2)));
        if (albumTracks.Count > 0)
        {
            rest.Add($"{albumTracks.Count}곡");
            // Tracks without a duration count as 0, and a total of 0 leaves out the length part.
            var length = albumTracks.Sum(x => x.DurationSec ?? 0);
            if (length > 0) rest.Add(MusicTime.Clock(length));
        }
        var id = albumInfo?.ArtistId ?? card.Album.ArtistId;
        // The artist link exists only for albums that are not various-artists and have both an id
        // and a name; with no detail yet, the card's artist is used.
        var open = albumInfo?.Various != true && id is { } artistId && artist is not null
            ? (Action)(() => OpenArtist(card.View, new MusicArtist(artistId, artist, null, null)))
            : null;
        var text = string.Join(" · ", rest);
        albumLine!.Show(artist, text, open);
        albumWideLine!.Show(artist, text, open);
    }

    private async Task LoadAlbumInfo(MusicAlbumCard card, CancellationToken ct)
    {
        // The previous album's detail is cleared before the fetch so it never shows under a new
        // album.
        albumInfo = null;
        albumAbout!.Show(null);
        albumWideAbout!.Show(null);
        try
        {
            var info = await MusicDetail.Album(repository, card.View, card.Album.Id, ct);
            // The result is dropped if it was cancelled or another album was opened during the
            // await.
            if (ct.IsCancellationRequested || !ReferenceEquals(openAlbum, card)) return;
            albumInfo = info;
            ShowAlbumLine();
            albumAbout.Show(info.Summary);
            albumWideAbout.Show(info.Summary);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }
        catch (OperationCanceledException) { }
    }

    private async Task LoadArtistInfo(LibraryRow view, MusicArtist artist, HttpClient client, CancellationToken ct)
    {
        // The lines, summaries and similar lists are emptied first so nothing of the last artist
        // stays visible during the fetch.
        foreach (var line in new[] { artistLine, artistWideLine }) line!.Visibility = Visibility.Collapsed;
        artistAbout!.Show(null);
        artistWideAbout!.Show(null);
        artistSimilar!.Show(client, view.Id, []);
        artistWideSimilar!.Show(client, view.Id, []);
        try
        {
            var info = await MusicDetail.Artist(repository, view, artist.Id, ct);
            // The result is dropped when the open artist is no longer the one this call was
            // started for.
            if (ct.IsCancellationRequested || openArtist?.Item2 != artist) return;
            foreach (var line in new[] { artistLine, artistWideLine })
            {
                line!.Text = info.Line;
                line.Visibility = info.Line.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            artistAbout.Show(info.Summary);
            artistWideAbout.Show(info.Summary);
            // The artist is removed from its own similar list.
            var others = info.Similar.Where(x => x.Id != artist.Id).ToList();
            artistSimilar!.Show(client, view.Id, others);
            artistWideSimilar!.Show(client, view.Id, others);
            // An artist without a thumb of its own takes the detail's, so the
            // header still has a photo.
            if (artist.Thumb is null && info.Thumb is { } thumb)
            {
                artistPhoto?.Show(client, view.Id, thumb);
                ShowArtistWide(client, view.Id, thumb);
            }
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }
        catch (OperationCanceledException) { }
    }

    // The detail sits above the songs and the similar artists below them.
    private void AddArtistDetail(StackPanel head, int at, ListViewBase grid, bool wideShape)
    {
        var line = wideShape ? artistWideLine! : artistLine!;
        var about = wideShape ? artistWideAbout! : artistAbout!;
        line.Margin = new Thickness(wideShape ? 4 : 0, 12, 16, 0);
        about.Margin = new Thickness(wideShape ? 4 : 0, 8, 16, 0);
        head.Children.Insert(at, about);
        // Both go in at the same index, so the line ends up above the summary.
        head.Children.Insert(at, line);
        var similar = wideShape ? artistWideSimilar! : artistSimilar!;
        // The view is read when the similar artist is clicked, so it opens within the artist page
        // open at that moment, or not at all.
        similar.Open = artist => { if (openArtist is { Item1: { } view }) OpenArtist(view, artist); };
        grid.Footer = similar;
    }

    // Opens the album or the artist of a queued track.
    internal async Task Go(MusicQueueItem item, bool toArtist)
    {
        try
        {
            var context = await MusicDetail.Context(repository, item.View, item.Track.Id, CancellationToken.None);
            if (!toArtist)
            {
                // A view without a client throws, and the outer catch turns that into the notice.
                var client = await Client(item.View) ?? throw new InvalidOperationException();
                await OpenAlbum(new MusicAlbumCard(item.View, context.Album, client));
                return;
            }
            // Ask the server whether the album is a various-artists listing
            // only when the two names agree.
            var various = true;
            // Various-artists is assumed unless the names agree and the server says otherwise; a
            // failed lookup keeps that assumption.
            if (MusicDetail.SameName(item.Artist, context))
                try { various = (await MusicDetail.Album(repository, item.View, context.AlbumId, CancellationToken.None)).Various; }
                catch (Exception) { various = true; }
            var (artist, search) = MusicDetail.ArtistRoute(context, item.Artist, various);
            if (artist is not null) await OpenArtist(item.View, artist);
            else if (search is not null) SearchFor(search);
            else Notice("상세를 열 수 없어요");
        }
        catch (Exception) { Notice("상세를 열 수 없어요"); }
    }

    private void SearchFor(string name)
    {
        OpenSearch();
        searchBox!.Text = name;
        // Puts the caret after the pasted name.
        searchBox.SelectionStart = name.Length;
    }

    private List<(string Label, Action Run)> GoItems(MusicQueueItem item, bool album)
    {
        var items = new List<(string, Action)> { ("가수로 가기", () => _ = Go(item, true)) };
        // Inserting at 0 puts the album entry above the artist entry.
        if (album) items.Insert(0, ("앨범으로 가기", () => _ = Go(item, false)));
        return items;
    }

    // The page on top, as a key that Go(string) can open again.
    internal string ShownPage()
    {
        var page = pages.Count > 0 ? pages[^1] : homePage;
        if (ReferenceEquals(page, homePage)) return "home";
        if (ReferenceEquals(page, searchPage)) return "search";
        if (ReferenceEquals(page, savedPage)) return "saved";
        if (ReferenceEquals(page, playlistPage) && openPlaylist is { } list)
            return list.Id == Lists?.FavoritesList?.Id ? "favorites" : "playlist:" + list.Id;
        // The album, artist and chart pages give an empty key, and Go(string) opens home for it.
        return "";
    }

    internal void Go(string key)
    {
        switch (key)
        {
            case "search": OpenSearch(); break;
            // Without a favorites list this case does not match and the default opens home.
            case "favorites" when Lists?.FavoritesList is { } favorites: OpenPlaylist(favorites); break;
            case "saved": OpenSaved(savedTab); break;
            case "recent":
                Home();
                // Home runs first; the recent section scrolls to the top only when it is showing.
                if (recentSection!.Visibility == Visibility.Visible)
                    recentSection.StartBringIntoView(new BringIntoViewOptions
                    { AnimationDesired = true, VerticalAlignmentRatio = 0 });
                break;
            // Any other key clears the stack and scrolls home to the top.
            default: Home(); homePage.ChangeView(null, 0, null, false); break;
        }
    }

    internal void Go(MusicPlaylist playlist) => OpenPlaylist(playlist);
    internal void Create() => CreatePlaylist();
    /// <summary>
    /// Pops one page per Back until the stack is empty.
    /// </summary>
    private void Home() { while (Back()) { } }

    private static Grid PageHeader(string title, Action back, out Grid root)
    {
        // The root has an auto header row and a star content row. The header grid is returned and
        // root comes out through the out parameter, so callers put content in row 1.
        root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var head = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.Children.Add(MusicLists.Icon("\uE72B", "뒤로", 40, 16, back));
        var name = MusicLists.Title(title);
        Grid.SetColumn(name, 1);
        head.Children.Add(name);
        root.Children.Add(head);
        return head;
    }

    private void BuildTop()
    {
        PageHeader("TOP 200", CloseTop, out var root);
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 10) };
        for (var i = 0; i < MusicTop.Periods.Length; i++)
        {
            // A copy of the loop variable, so each chip's lambda captures its own period and not
            // the final value of i.
            var choice = i;
            topChips[i] = MusicLists.Pill(MusicTop.Periods[i].Title, false, () => _ = SetPeriod(choice));
            topChips[i]!.MinWidth = 72;
            topChips[i]!.Height = 34;
            head.Children.Add(topChips[i]!);
        }
        // Passing -1 plays the whole chart from the top; a chart not loaded yet plays nothing.
        head.Children.Add(MusicLists.Pill("전체 듣기", true, () => _ = PlayEntries(tops[period] ?? [], -1)));
        var grid = MusicLists.Column();
        grid.Header = head;
        MusicLists.Tiles(grid,
            _ => new MusicTopRowView(new MusicMenuOpen(TrackMenu)),
            (tile, item) => ((MusicTopRowView)tile).Bind((MusicTopCard)item));
        // Card.Index is a position in tops[period] because FillTopList builds cards from the full
        // list, so the tapped row starts playback there.
        grid.ItemClick += (_, e) => { if (e.ClickedItem is MusicTopCard { Entry.Playable: true } card) _ = PlayEntries(tops[period] ?? [], card.Index); };
        grid.ItemsSource = topRows;
        Grid.SetRow(grid, 1);
        root.Children.Add(grid);
        BuildTopWide(root, grid);
        topPage.Children.Add(root);
        Children.Add(topPage);
    }

    private void MarkTopChips()
    {
        for (var i = 0; i < topChips.Length; i++)
        {
            // Chips are null until BuildTop has run.
            if (topChips[i] is not { } chip) continue;
            chip.Background = i == period ? Theme.Surface2 : Theme.Clear;
            chip.FontWeight = i == period ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.Normal;
        }
    }

    private void OpenTop()
    {
        PerfTrace.Begin("음악 TOP 200");
        // topOpen is set before opening, so a ShowTop that finishes later also refills this list.
        topOpen = true;
        Open(topPage);
        _ = FillTopList();
    }

    private async Task FillTopList()
    {
        var source = tops[period];
        var entries = source ?? [];
        // The target collection is taken before the await, and the cards are dropped if the
        // shown chart list changed meanwhile.
        var tiles = topRows;
        var cards = await Cards(entries);
        if (!ReferenceEquals(source, tops[period])) return;
        Replace(tiles, cards);
        PerfTrace.Shown("top200");
    }

    private void CloseTop()
    {
        // Clearing topOpen stops ShowTop from refilling the hidden list.
        topOpen = false;
        Close(topPage);
    }
}
