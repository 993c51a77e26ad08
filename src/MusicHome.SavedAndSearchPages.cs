/*
 * Runs the favourites page and the search page of the music section. Both pages are built on first
 * open, kept for reuse and shown or hidden through Open and Close. Saved cards open an album or
 * artist page, and the user is asked whether to drop an entry when it can't be opened, or when,
 * with its availability never recorded, the loaded page's status control holds an Action tag. The
 * heart buttons read and toggle the saved state of whatever openAlbum or openArtist holds. Typed
 * text goes through Submit, which cancels the previous run and clears the results; Lookup then
 * streams replies and rebuilds searchResults from every hit received so far.
 */
using System.Text.Json;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

internal sealed partial class MusicHome : Grid
{
    async Task OpenSavedCard(MusicSavedCard card)
    {
        var item = card.Item;
        // A dimmed card, or one without a view or client, can't open a page, so it goes straight
        // to the removal prompt.
        if (card.Dim || card.View is not { } view || card.Client is not { } client)
        {
            await ForgetSaved(item);
            return;
        }
        if (item.Key.Kind == MusicSavedKind.Album)
        {
            var album = new MusicAlbumCard(view,
                new MusicAlbum(item.Key.ItemId, item.Title, null, null, item.Thumb, null,
                    item.Subtitle),
                client);
            await OpenAlbum(album);
            // The prompt follows only when availability was never recorded (null), this same album
            // instance is still the open one, and after loading the status control's Tag holds an
            // Action.
            if (item.Available == null && openAlbum == album
                && albumStatus.Tag is Action)
                await ForgetSaved(item);
        }
        else
        {
            await OpenArtist(view, new MusicArtist(item.Key.ItemId, item.Title, null, item.Thumb));
            // Same check for artists, matched by id because openArtist is a pair rather than the
            // card instance.
            if (item.Available == null
                && openArtist?.Item2.Id == item.Key.ItemId
                && artistStatus?.Tag is Action)
                await ForgetSaved(item);
        }
    }

    async Task AskMissing(MusicSavedItem item)
    {
        var album = item.Key.Kind == MusicSavedKind.Album;
        var yes = await Framework.ConfirmShared.Show(XamlRoot,
            (album ? "앨범" : "가수") + "을(를) 못 찾았어요",
            item.Title + "을(를) 못 찾았어요. 찜 목록에서 뺄까요?", "빼기", "남기기");
        // Declining leaves the list as it is and shows no notice.
        if (!yes) return;
        // Removal runs on a thread-pool thread. If Saved is null nothing is removed, but the
        // notice is still shown.
        if (Saved != null) await Task.Run(() => Saved.Remove(item));
        Notice("찜 목록에서 뺐어요");
    }

    MusicSavedKey ShownSavedKey()
    {
        // The last element of pages is the page on top. An empty stack gives null.
        var page = pages.Count > 0 ? pages[^1] : null;
        if (page == albumPage && openAlbum is { } album)
            return MusicSavedKey.Of(MusicSavedKind.Album, album.View, album.Album.Id);
        // The null test on page matters: before the artist page exists artistPage is null, and
        // null == null would otherwise match.
        if (page is not null && page == artistPage
            && openArtist is { } pair && pair.Item1 is { } a && pair.Item2 is { } b)
            return MusicSavedKey.Of(MusicSavedKind.Artist, a, b.Id);
        // Null when neither the album nor the artist page is on top, or when the open item is
        // incomplete.
        return null;
    }

    Button SavedHeart(bool album)
    {
        // The toggle is fire-and-forget. The button starts hidden until PaintHeart knows the saved
        // state.
        var heart = MusicLists.Icon("\uEB51", "찜하기", 40, 16, () => _ = ToggleSaved(album));
        heart.Visibility = Visibility.Collapsed;
        return heart;
    }

    void ShowSavedHearts()
    {
        // With nothing open the key is null and that heart collapses.
        PaintHeart(albumHeart, openAlbum is { } album
            ? MusicSavedKey.Of(MusicSavedKind.Album, album.View, album.Album.Id) : null);
        PaintHeart(artistHeart, openArtist is { } pair && pair.Item1 is { } view
            && pair.Item2 is { } artist ? MusicSavedKey.Of(MusicSavedKind.Artist, view, artist.Id) : null);
    }

    void PaintHeart(Button heart, MusicSavedKey key)
    {
        if (heart is null) return;
        // There are three outcomes: null (no key or no saved store) hides the heart, while true or
        // false picks the glyph, colour and accessible name.
        var saved = key is null ? null : Saved?.Contains(key);
        heart.Visibility = saved is null ? Visibility.Collapsed : Visibility.Visible;
        if (saved is not { } on) return;
        ((FontIcon)heart.Content).Glyph = on ? "\uEB52" : "\uEB51";
        heart.Foreground = on ? Theme.Accent : Theme.Ink;
        AutomationProperties.SetName(heart, on ? "찜 빼기" : "찜하기");
    }

    async Task ToggleSaved(bool album)
    {
        // Saved is read once, so the background toggle uses the same store that passed the null
        // check.
        var saved = Saved;
        if (saved is null) return;
        // The item is built from the open album or artist. It is null when the matching page has
        // nothing open, and then the toggle does nothing.
        var item = album
            ? (openAlbum is { } albumCard ? MusicSavedApi.Album(albumCard.View, albumCard.Album) : null)
            : openArtist is { } pair && pair.Item1 is { } v && pair.Item2 is { } a
                ? MusicSavedApi.Artist(v, a) : null;
        if (item is null) return;
        // Toggle runs off the UI thread. Its message, if any, is shown as a notice.
        var message = await Task.Run(() => saved.Toggle(item));
        if (message is not null) Notice(message);
    }

    Grid BuildSavedPage()
    {
        PageHeader("찜", CloseSaved, out var content);
        var body = new Grid();
        body.RowDefinitions.Add(new() { Height = GridLength.Auto });
        body.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(0, 0, 0, 10) };
        foreach (var kind in new[] { MusicSavedKind.Album, MusicSavedKind.Artist })
        {
            // Tabs are stored at the enum's integer value, so SavedTab can match tab i to a kind
            // by casting. Each iteration's kind is captured separately by its lambda.
            var tab = savedTabs[(int)kind] = MusicLists.Pill(kind == MusicSavedKind.Album ? "앨범" : "가수",
                false, () => SavedTab(kind));
            tab.MinWidth = 72;
            tab.Height = 34;
            tabs.Children.Add(tab);
        }
        body.Children.Add(tabs);
        // Both grids and the empty message share row 1, stacked on top of one another. SavedTab
        // decides which of them is visible.
        savedAlbumGrid = SavedGrid(savedAlbums);
        savedArtistGrid = SavedGrid(savedArtists);
        foreach (var list in new FrameworkElement[] { savedAlbumGrid, savedArtistGrid, savedEmpty })
        {
            Grid.SetRow(list, 1);
            body.Children.Add(list);
        }
        Grid.SetRow(body, 1);
        content.Children.Add(body);
        var page = new Grid { Visibility = Visibility.Collapsed };
        page.Children.Add(content);
        Children.Add(page);
        return page;
    }

    LeanGridView SavedGrid(System.Collections.ObjectModel.ObservableCollection<object> items)
    {
        var grid = MusicLists.Grid();
        grid.Padding = new(0, 0, 8, 16);
        // Every saved tile is a MusicArtworkTile. The factory ignores the item, and Bind fills the
        // tile in.
        MusicLists.Tiles(grid, _ => new MusicArtworkTile(null), (tile, item) => ((MusicArtworkTile)tile).Bind(item));
        grid.ItemClick += (_, e) => OpenSavedItem(e.ClickedItem);
        grid.ItemsSource = items;
        return grid;
    }

    void OpenSaved(MusicSavedKind kind)
    {
        // The page is built once. The tab is chosen before Open, so the right grid is showing on
        // first display.
        savedPage ??= BuildSavedPage();
        SavedTab(kind);
        Open(savedPage);
    }

    void SavedTab(MusicSavedKind kind)
    {
        savedTab = kind;
        // Before the page is built only the choice is stored.
        if (savedAlbumGrid is null || savedArtistGrid is null) return;
        var album = kind == MusicSavedKind.Album;
        savedAlbumGrid.Visibility = album ? Visibility.Visible : Visibility.Collapsed;
        savedArtistGrid.Visibility = album ? Visibility.Collapsed : Visibility.Visible;
        // The empty message reflects the chosen tab's collection count at the moment of switching.
        savedEmpty.Visibility = (album ? savedAlbums : savedArtists).Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
        for (var i = 0; i < savedTabs.Length; i++)
        {
            if (savedTabs[i] is not { } tab) continue;
            tab.Background = i == (int)kind ? Theme.Surface2 : Theme.Clear;
            tab.FontWeight = i == (int)kind ? FontWeights.Bold : FontWeights.Normal;
        }
    }

    void CloseSaved() => Close(savedPage);

    Button SearchEntry()
    {
        var glyph = MusicLists.Glyph("\uE721", 16);
        glyph.Foreground = Theme.Sub;
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                glyph,
                new TextBlock { Text = "음악 검색", FontSize = 15, Foreground = Theme.Sub },
            },
        };
        var button = new Button
        {
            Content = content,
            Template = Theme.PlainButtonTemplate,
            Background = Theme.Surface,
            BorderThickness = new(0),
            CornerRadius = new(16),
            Padding = new(16, 12, 16, 12),
            Margin = new(0, 0, 0, 6),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        AutomationProperties.SetName(button, "음악 검색");
        button.Click += (_, _) => OpenSearch();
        return button;
    }

    void OpenSearch()
    {
        PerfTrace.Begin("음악 검색 열기");
        searchPage ??= BuildSearch();
        Open(searchPage);
        // Focus can fail on a page that has only just become visible, so one more attempt is
        // queued on the dispatcher.
        if (!searchBox.Focus(FocusState.Programmatic))
            DispatcherQueue.TryEnqueue(() => searchBox.Focus(FocusState.Programmatic));
        PerfTrace.Shown("music-search");
    }

    Grid BuildSearch()
    {
        var body = new Grid { Visibility = Visibility.Collapsed };
        // Its rows are the search bar, the filter chips and the results.
        body.RowDefinitions.Add(new() { Height = GridLength.Auto });
        body.RowDefinitions.Add(new() { Height = GridLength.Auto });
        body.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        var top = new Grid { ColumnSpacing = 8, Margin = new(0, 0, 0, 8), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
        top.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        top.Children.Add(MusicLists.Icon("\uE72B", "뒤로", 40, 16, CloseSearch));
        searchBox = new TextBox
        {
            PlaceholderText = "음악 검색",
            FontSize = 15,
            MinWidth = 420,
            Height = 40,
            VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new(8),
        };
        // Every edit submits with wait set to true, so Lookup waits 300 ms and a later edit
        // cancels the earlier run.
        searchBox.TextChanged += (_, _) => Submit(searchBox.Text, true);
        Grid.SetColumn(searchBox, 1);
        top.Children.Add(searchBox);
        body.Children.Add(top);

        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(48, 0, 0, 8) };
        for (var i = 0; i < searchFilters.Length; i++)
        {
            // The index is copied so that each chip's lambda gets its own value. Capturing i
            // directly would give every chip searchFilters.Length.
            var choice = i;
            searchChips[i] = MusicLists.Pill(searchFilters[i].Item1, false, () => SetSearchFilter(choice));
            searchChips[i].MinWidth = 72;
            searchChips[i].Height = 34;
            chips.Children.Add(searchChips[i]);
        }
        Grid.SetRow(chips, 1);
        body.Children.Add(chips);

        var list = MusicLists.Column();
        list.Padding = new(0, 0, 24, 16);
        // There are three row kinds: result cards become MusicSearchRow, section labels become
        // bold headings, and anything else (notes) becomes wrapped grey text.
        MusicLists.Tiles(list,
            item => item switch
            {
                MusicSearchCard => new MusicSearchRow(TrackMenu),
                MusicSearchLabel => new TextBlock
                {
                    FontSize = 19,
                    FontWeight = FontWeights.Bold,
                    Foreground = Theme.Ink,
                    Margin = new(0, 18, 0, 8),
                },
                _ => new TextBlock
                {
                    FontSize = 14,
                    Foreground = Theme.Sub,
                    Margin = new(0, 12, 0, 12),
                    TextWrapping = TextWrapping.Wrap,
                },
            },
            (tile, item) =>
            {
                // A retry note gets a suffix inviting the user to retry; SearchClicked handles the
                // click.
                if (tile is MusicSearchRow row) row.Bind((MusicSearchCard)item);
                else ((TextBlock)tile).Text = item is MusicSearchNote { Retry: true } note
                    ? note.Text + "  ·  다시 시도" : item.ToString();
            });
        list.ItemClick += (_, e) => SearchClicked(e.ClickedItem);
        list.ItemsSource = searchRows;
        Grid.SetRow(list, 2);
        body.Children.Add(list);
        BuildSearchWide(body, list);
        Children.Add(body);
        MarkSearchChips();
        return body;
    }

    void SearchClicked(object item)
    {
        if (item is MusicSearchNote { Retry: true })
        {
            // Retrying resubmits the current text without the debounce delay.
            Submit(searchBox?.Text ?? "", false);
            return;
        }
        // Rows that aren't cards, and hits that aren't playable, ignore clicks.
        if (item is not MusicSearchCard { Hit: var hit } || !hit.Playable) return;
        if (hit.Kind == MusicSearchKind.Track)
        {
            _ = PlaySearch(hit);
            return;
        }
        // An artist takes precedence. An album also needs the card's client, and neither call is
        // awaited.
        if (hit.Artist is { } artist) OpenArtist(hit.View, artist);
        else if (hit.Album is { } album && ((MusicSearchCard)item).Client is { } client)
            OpenAlbum(new(hit.View, album, client));
    }

    Task PlaySearch(MusicSearchHit hit)
    {
        // The queue is the tracks as the current filter shows them, minus those without a queue
        // item, so the index points into the played list. For example, with A, B, C where B has no
        // queue item, the list is [A, C] and clicking C plays index 1.
        var visible = searchResults.Tracks(searchFilter == 0)
            .Select(x => (key: x.Key, item: x.QueueItem()))
            .Where(x => x.item is not null).ToList();
        var index = visible.FindIndex(x => x.key == hit.Key);
        // A hit not found among those tracks plays nothing.
        return index < 0 ? Task.CompletedTask
            : play(visible.Select(x => x.item!).ToList(), index, false);
    }

    void SetSearchFilter(int choice)
    {
        searchFilter = choice;
        MarkSearchChips();
        ShowSearch();
    }

    void MarkSearchChips()
    {
        for (var i = 0; i < searchChips.Length; i++)
        {
            if (searchChips[i] is not { } chip) continue;
            chip.Background = i == searchFilter ? Theme.Surface2 : Theme.Clear;
            chip.FontWeight = i == searchFilter ? FontWeights.Bold : FontWeights.Normal;
        }
    }

    void CloseSearch()
    {
        // Cancels any run and resets the filter to the first chip. Clearing the box may itself
        // submit through TextChanged; the explicit Submit resets the state even when the text was
        // already empty.
        searchRun?.Cancel();
        searchFilter = 0;
        MarkSearchChips();
        if (searchBox is not null) searchBox.Text = "";
        Submit("", false);
        Close(searchPage);
    }

    void Submit(string text, bool wait)
    {
        searchRun?.Cancel();
        searchRun = null;
        // Blank text, or text that KoreanSearch.IsInitial accepts, is never sent to
        // MusicSearch.Run.
        searchInitials = KoreanSearch.IsInitial(text);
        var remote = !string.IsNullOrWhiteSpace(text) && !searchInitials;
        searchLoading = remote;
        searchFailed = false;
        // Results are cleared and redrawn at once, so rows from the old text never show beside the
        // new text.
        searchResults = MusicSearchResults.Empty;
        ShowSearch();
        if (!remote) return;
        // Each run gets its own token source. The previous one was cancelled above.
        var run = searchRun = new();
        _ = Lookup(text, wait, run.Token);
    }

    async Task Lookup(string text, bool wait, CancellationToken ct)
    {
        try
        {
            // Cancelling during the delay throws OperationCanceledException, which the catch below
            // absorbs.
            if (wait) await Task.Delay(MusicSearch.DebounceMs, ct);
            PerfTrace.Begin("음악 검색");
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var firstTrack = false;
            var arrived = new List<MusicSearchHit>();
            await foreach (var reply in MusicSearch.Run(text, views, repository, ct))
            {
                // Checked after each reply, so a run that has been replaced can't overwrite newer
                // results.
                if (ct.IsCancellationRequested) return;
                arrived.AddRange(reply.Hits);
                searchFailed |= reply.Failed;
                // Results are rebuilt from every hit received so far rather than appended, so
                // sections can change as more kinds arrive.
                searchResults = MusicSearch.Build(text, views, arrived);
                if (!firstTrack && reply.Kind == MusicSearchKind.Track)
                {
                    firstTrack = true;
                    MusicTrace.Write($"search first track {clock.ElapsedMilliseconds}ms rows {reply.Hits.Count}");
                    PerfTrace.Step("first track");
                }
                await ShowSearch();
            }
            if (ct.IsCancellationRequested) return;
            searchLoading = false;
            // With no views the search counts as failed, even if no reply failed.
            searchFailed |= views.Count == 0;
            await ShowSearch();
            MusicTrace.Write($"search done {clock.ElapsedMilliseconds}ms tracks {searchResults.Section(MusicSearchKind.Track, false).Count}");
            PerfTrace.Shown("music-search-results");
        }
        catch (OperationCanceledException) { }
    }
}
