/*
 * Builds and drives the album page, the favourites and radio tiles, the playlist shelf and a timed
 * pop-up notice on the home grid. BuildAlbum lays out a list whose rows are either disc headings
 * or tracks. OpenAlbum fills the shared albumRows and albumTracks and drops any load that is no
 * longer current, using a cancellation source and a check on openAlbum. Play, menu and playlist
 * actions read openAlbum and albumTracks and build queue items from the album's view, the album
 * and each track's part. ShowTiles recomputes the tiles from Lists, seed and radioBusy and is
 * re-run after each of them changes.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Norrevel.Windows.Dev;

internal sealed partial class MusicHome : Grid
{
    private void BuildAlbum()
    {
        // The first stop is the shared albumTint stop, which the cover's Tinted callback
        // recolours, so the top of the page follows the cover while the fixed stop holds from 0.7
        // down.
        albumPage.Background = new LinearGradientBrush
        {
            StartPoint = new global::Windows.Foundation.Point(0, 0),
            EndPoint = new global::Windows.Foundation.Point(0, 1),
            GradientStops = { albumTint, new GradientStop { Color = Theme.C(0xFF_0E0F13), Offset = 0.7 } }
        };
        var header = PageHeader("앨범", CloseAlbum, out var body);
        // Two Auto columns are appended so the heart and the more button can take columns 2 and 3
        // at content width.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        albumHeart = SavedHeart(true);
        Grid.SetColumn(albumHeart, 2);
        header.Children.Add(albumHeart);
        albumMore = MusicMenu.More(() => openAlbum, (_, anchor, at) => AlbumMenu(anchor, at));
        // The more button stays hidden until OpenAlbum has loaded at least one track.
        albumMore.Visibility = Visibility.Collapsed;
        Grid.SetColumn(albumMore, 3);
        header.Children.Add(albumMore);
        albumCover.Tinted = color => albumTint.Color = color;
        var stack = new StackPanel { Spacing = 10, Margin = new Thickness(0, 4, 0, 16), HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 560 };
        albumCover.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(albumCover);
        stack.Children.Add(albumTitle);
        stack.Children.Add(albumLine);
        stack.Children.Add(albumAbout);
        albumButtons.Children.Add(MusicLists.Pill("재생", true, () => { _ = PlayAlbum(); }));
        albumButtons.Children.Add(MusicLists.Pill("셔플", false, () => { _ = PlayAlbum(shuffled: true); }));
        stack.Children.Add(albumButtons);
        stack.Children.Add(albumStatus);
        var list = MusicLists.Column();
        list.Header = stack;
        list.Padding = new Thickness(0, 0, 24, 16);
        // Disc items get a plain heading and everything else gets a MusicTrackRow; the binder
        // casts on the same split, so albumRows may only hold MusicDisc and MusicTrack.
        MusicLists.Tiles(list, item => item is MusicDisc
            ? new TextBlock { Foreground = Theme.Sub, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 6) }
            : new MusicTrackRow(TrackMenu),
            (tile, item) =>
            {
                if (tile is TextBlock label) label.Text = item.ToString();
                else ((MusicTrackRow)tile).Bind((MusicTrack)item);
            });
        list.ItemClick += (_, e) =>
        {
            // Headings and tracks whose PartId is null or not positive are ignored, the same
            // filter PlayAlbum uses.
            if (e.ClickedItem is MusicTrack track && track.PartId is > 0)
                _ = PlayAlbum(track);
        };
        list.ItemsSource = albumRows;
        Grid.SetRow(list, 1);
        body.Children.Add(list);
        BuildAlbumWide(body, list);
        albumPage.Children.Add(body);
        Children.Add(albumPage);
    }

    private async Task OpenAlbum(MusicAlbumCard card)
    {
        // Cancelling the previous source stops an older album's load; the local cancel keeps this
        // load's own token for the checks after the await.
        albumLoad?.Cancel();
        var cancel = albumLoad = new CancellationTokenSource();
        PerfTrace.Begin("음악 앨범 열기");
        openAlbum = card;
        ShowSavedHearts();
        // Emptying albumTracks first makes play and menu actions do nothing while the new list
        // loads.
        albumTracks = new List<MusicTrack>();
        albumTitle.Text = card.Album.Title;
        LoadAlbumInfo(card, cancel.Token);
        ShowAlbumLine();
        albumCover.Show(card.Client, card.View.Id, card.Album.Thumb);
        albumWideCover.Show(card.Client, card.View.Id, card.Album.Thumb);
        albumRows.Clear();
        albumMore.Visibility = Visibility.Collapsed;
        Feedback(albumStatus, "불러오는 중…");
        Open(albumPage);
        try
        {
            var tracks = await repository.Tracks(card.View, card.Album, cancel.Token);
            // A load that was cancelled, or that belongs to an album no longer open, leaves the
            // page untouched.
            if (cancel.IsCancellationRequested || openAlbum != card) return;
            albumTracks = tracks;
            // Headings appear only when tracks span more than one distinct Disc value. Starting
            // disk at -1 gives the first track a heading. Discs 1,1,2 give heading 1, track,
            // track, heading 2, track. A null disc counts as disc 1 and is labelled 1.
            var disks = tracks.Select(t => t.Disc ?? 1).Distinct().Count() > 1;
            long? disk = -1;
            foreach (var track in tracks)
            {
                if (disks && (track.Disc ?? 1) != disk) albumRows.Add(new MusicDisc(track.Disc ?? 1));
                disk = track.Disc ?? 1;
                albumRows.Add(track);
            }
            ShowAlbumLine();
            albumMore.Visibility = tracks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            Feedback(albumStatus, null);
            PerfTrace.Shown("album");
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Other failures offer a retry only if this album is still open; the retry reruns
            // OpenAlbum, which cancels and restarts.
            if (openAlbum == card)
                Feedback(albumStatus, "연결을 확인해 주세요.", () => OpenAlbum(card));
        }
    }

    private void AlbumMenu(FrameworkElement anchor, global::Windows.Foundation.Point? at)
    {
        // The menu needs an open album, Lists, and loaded tracks.
        if (openAlbum is not { } card || Lists is not { } lists || albumTracks.Count == 0) return;
        // The track ids are copied when the item is chosen, so a later reload does not change this
        // request.
        MusicMenu.Show(anchor, at, [("플리에 추가", () => _ = AddAlbumToPlaylist(lists, card, albumTracks.Select(x => x.Id).ToList()))]);
    }

    private async Task AddAlbumToPlaylist(MusicFavorites lists, MusicAlbumCard card, List<long> trackIds)
    {
        if (await MusicMenu.AskAdd(XamlRoot, lists.Playlists) is not { } chosen) return;
        // The add runs on the thread pool, and its returned text is shown as a notice.
        Notice(await Task.Run(() => lists.AddAlbumTo(chosen.Item1, chosen.Item2, card.View, card.Album.Id, trackIds)));
    }

    private void CloseAlbum()
    {
        // Clearing openAlbum makes a load that finishes late fail its openAlbum check, so it
        // neither fills the list nor offers a retry.
        albumLoad?.Cancel();
        openAlbum = null;
        Close(albumPage);
    }

    private Task PlayAlbum(MusicTrack? from = null, bool shuffled = false)
    {
        if (openAlbum is not { } card) return Task.CompletedTask;
        var playable = albumTracks.Where(x => x.PartId is > 0).ToList();
        if (playable.Count == 0) return Task.CompletedTask;
        // A given track starts at its index among playable tracks; if it is not found, nothing
        // plays. With no track, shuffle picks a random start, for example Next(5) gives 0 to 4,
        // and plain play starts at 0.
        var start = from == null ? shuffled ? Random.Shared.Next(playable.Count) : 0 : playable.IndexOf(from);
        // PartId is non-null here because the filter kept only positive values.
        var queue = playable.Select(x => new MusicQueueItem(card.View, card.Album, x, new MusicPart(card.View.Id, x.Id, x.PartId!.Value))).ToList();
        return start < 0 ? Task.CompletedTask : play(queue, start, shuffled);
    }

    private Grid BuildTiles()
    {
        // Two equal star columns; ShowTiles lets the favourites tile span both when there is no
        // seed.
        tilesRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        tilesRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        favoritesTile = new MusicHomeTile("\uEB52", () => _ = PlayFavorites());
        favoritesOpen = MusicLists.Icon("\uE76C", "애창곡 목록", 40, 14, () => { if (Lists?.FavoritesList is { } favorites) _ = OpenPlaylist(favorites); });
        favoritesOpen.Opacity = 0.8;
        favoritesTile.Corner.Children.Add(favoritesOpen);
        tilesRow.Children.Add(favoritesTile);
        radioTile = new MusicHomeTile("\uE93E", () => _ = StartRadio());
        radioTile.Corner.Children.Add(radioRing);
        Grid.SetColumn(radioTile, 1);
        tilesRow.Children.Add(radioTile);
        seedCover.Tinted = tint =>
        {
            // The seed cover's tint sets the accent and a wash at 0.26 alpha, then the tiles
            // redraw in that accent.
            seedAccent = MusicAccent.Of(tint);
            wash.Color = MusicAccent.Alpha(seedAccent, 0.26);
            ShowTiles();
        };
        toastBox.Child = toastText;
        // Z index 10 keeps the toast above the grid's other children.
        Canvas.SetZIndex(toastBox, 10);
        Children.Add(toastBox);
        ShowTiles();
        return tilesRow;
    }

    private void ShowTiles()
    {
        // ShowLists can call this before BuildTiles has created the tiles.
        if (favoritesTile == null || radioTile == null || favoritesOpen == null) return;
        var favoriteCount = Lists?.FavoriteTracks.Count ?? 0;
        // Twelve favourites give "12곡 · 셔플".
        favoritesTile.Set(Theme.Accent.Color, "내 애창곡", favoriteCount > 0 ? favoriteCount + "곡 · 셔플" : "하트로 담아요");
        favoritesOpen.Visibility = Lists?.FavoritesList == null ? Visibility.Collapsed : Visibility.Visible;
        radioTile.Visibility = seed == null ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetColumnSpan(favoritesTile, seed == null ? 2 : 1);
        if (seed != null)
            radioTile.Set(seedAccent == MusicAccent.Pink ? Teal : seedAccent, seed.Title + " 라디오",
                radioBusy ? "비슷한 곡 찾는 중…" : "비슷한 곡");
        radioRing.IsActive = radioBusy;
        radioRing.Visibility = radioBusy ? Visibility.Visible : Visibility.Collapsed;
        ShowBigTiles();
    }

    private StackPanel BuildPlaylistsRow()
    {
        var stack = new StackPanel();
        var head = Heading("내 플리");
        var create = MusicLists.Link("+ 만들기", () => _ = CreatePlaylist());
        create.Foreground = Theme.Sub;
        head.Children.Add(create);
        stack.Children.Add(head);
        var rail = MusicLists.Shelf(120);
        MusicLists.Tiles(rail, _ => new MusicPlaylistTile(), (tile, item) => ((MusicPlaylistTile)tile).Bind((MusicPlaylistCard)item));
        rail.ItemClick += (_, e) => { if (e.ClickedItem is MusicPlaylistCard card) _ = OpenPlaylist(card.Playlist); };
        rail.ItemsSource = playlistCards;
        playlistShelf = CardInteraction.Rail(rail, 120, 136);
        playlistShelf.Visibility = Visibility.Collapsed;
        stack.Children.Add(playlistShelf);
        return stack;
    }

    internal void ShowLists()
    {
        // With no Lists the card list is empty; Sync updates playlistCards from the new cards.
        var cards = (Lists?.Playlists ?? Array.Empty<MusicPlaylist>()).Select(x => (object)new MusicPlaylistCard(x)).ToList();
        Sync(playlistCards, cards);
        // playlistShelf is null until BuildPlaylistsRow has run.
        if (playlistShelf != null) playlistShelf.Visibility = cards.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowTiles();
    }

    private async void Notice(string text)
    {
        // Each notice takes a new stamp, so only the latest one hides the box.
        var stamp = ++toastStamp;
        toastText.Text = text;
        toastBox.Visibility = Visibility.Visible;
        // For example, notice A at 0 s and B at 2 s: A wakes at 3 s with a stale stamp and leaves
        // the box; B hides it at 5 s.
        await Task.Delay(3000);
        if (stamp == toastStamp) toastBox.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Index -1 matches no position, so the shuffle start is random.
    /// </summary>
    private Task PlayFavorites() => StartTracks(Lists?.FavoriteTracks ?? Array.Empty<MusicPlaylistTrack>(), -1, true);

    private Task StartTracks(IReadOnlyList<MusicPlaylistTrack> tracks, int index = -1, bool shuffle = false)
    {
        // Positions are kept from the original list before entries without a queue item are
        // dropped. For tracks [a, b without one, c] and index 2, the kept positions are [0, 2], so
        // the start is 1.
        var queue = tracks.Select((track, position) => new { position, queued = track.Entry.QueueItem() }).Where(x => x.queued != null).ToList();
        if (queue.Count == 0) return Task.CompletedTask;
        var start = queue.FindIndex(x => x.position == index);
        if (start < 0) start = shuffle ? Random.Shared.Next(queue.Count) : 0;
        return play(queue.Select(x => x.queued!).ToList(), start, shuffle);
    }

    private async Task StartRadio()
    {
        // radioBusy blocks a second start while one is running.
        if (radioBusy || seed is not { } entry || RadioFrom == null) return;
        radioBusy = true;
        ShowTiles();
        try { if (await RadioFrom(entry) is { } notice) Notice(notice); }
        finally { radioBusy = false; ShowTiles(); }
    }

    private async Task CreatePlaylist()
    {
        if (Lists is not { } lists) return;
        var name = await MusicMenu.AskName(XamlRoot, "새 플리", "");
        // A null name means the dialog was dismissed.
        if (name == null) return;
        // A playlist that was created is opened; a null result shows a failure notice.
        if (await lists.Create(name) is { } playlist) await OpenPlaylist(playlist);
        else Notice("처리하지 못했습니다. 잠시 뒤 다시 해 주세요.");
    }

    private async Task AddToPlaylist(MusicFavorites lists, MusicQueueItem item)
    {
        if (await MusicMenu.AskAdd(XamlRoot, lists.Playlists) is not { } chosen) return;
        Notice(await Task.Run(() => lists.AddTo(chosen.Item1, chosen.Item2, item)));
    }

    private async Task ToggleFavorite(MusicFavorites lists, MusicQueueItem item)
        => Notice(await Task.Run(() => lists.Toggle(item)));

    private void TrackMenu(object item, FrameworkElement anchor, global::Windows.Foundation.Point? at)
    {
        // The queue item comes from an album track with a positive part while an album is open,
        // from a top card's entry, or from a track-kind search hit; any other item gives no menu.
        var queueItem = item is MusicTrack track && track.PartId is > 0 && openAlbum is { } card
            ? new MusicQueueItem(card.View, card.Album, track, new MusicPart(card.View.Id, track.Id, track.PartId!.Value))
            : item is MusicTopCard top ? top.Entry.QueueItem()
            : item is MusicSearchCard { Hit.Kind: MusicSearchKind.Track } searched ? searched.Hit!.QueueItem()
            : null;
        if (queueItem == null || Lists is not { } lists) return;
        // The first label adds to a playlist and the second toggles the favourite, worded by
        // whether Lists already holds the item. GoItems are appended, flagged for items outside
        // the album list.
        var items = MusicPlaylistApi.TrackMenu(lists.Contains(queueItem));
        MusicMenu.Show(anchor, at,
        [
            (items[0], () => _ = AddToPlaylist(lists, queueItem)),
            (items[1], () => _ = ToggleFavorite(lists, queueItem)),
            .. GoItems(queueItem, item is not MusicTrack)
        ]);
    }
}
