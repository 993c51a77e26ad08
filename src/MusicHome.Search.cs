/*
 * Builds the search rows and the wide search layout. ShowSearch turns searchResults and the
 * current filter into a flat list of labels, cards and at most one closing note. Sync then writes
 * that list into searchRows, and ShowSearchWide reshapes the same rows into the best-match, track,
 * album and artist bands. Each run takes a stamp from searchShown, and a newer run can start
 * during any awaited Client call, so every write first checks that its stamp is still the latest.
 * BuildSearchWide must run before ShowSearchWide, which returns early while searchWide is null.
 * WideSearch chooses whether the narrow list or the wide scroller is visible.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Media;
using Windows.System.Display;
using Windows.UI;
using Windows.Foundation;

namespace Norrevel.Windows.Dev;

// The Music destination: its search, the wide home and the tops views.
sealed partial class MusicHome : Grid
{
    // Builds the search rows: the best match, one section per kind, then a note.
    async Task ShowSearch()
    {
        // Each call takes a fresh stamp; a newer call made during the awaits below bumps
        // searchShown past it and so marks this run as stale.
        int stamp = ++searchShown;
        // Filter index 0 is the 전체 view; only it gets a best match and mixes several kinds.
        bool all = searchFilter == 0;
        var rows = new List<object>();
        // 가장 맞는 결과 — only on 전체.
        MusicSearchHit? best = all ? searchResults.Best : null;
        if (best is not null)
        {
            rows.Add(new MusicSearchLabel("가장 맞는 결과"));
            rows.Add(new MusicSearchCard(best, await Client(best.View), true));
        }
        // Under 전체 only tracks and albums are listed here; any other filter lists just its own
        // kind, and Kind! expects every filter but index 0 to carry a kind.
        var kinds = all ? new[] { MusicSearchKind.Track, MusicSearchKind.Album }
                        : new[] { searchFilters[searchFilter].Kind!.Value };
        // Records whether any section had hits; with best, it decides whether the no-results note
        // is needed.
        bool shown = false;
        foreach (MusicSearchKind kind in kinds)
        {
            List<MusicSearchHit> section = searchResults.Section(kind, all);
            if (section.Count == 0) continue;
            shown = true;
            // The title comes from the first filter with this kind, so First throws if a kind has
            // no filter entry.
            rows.Add(new MusicSearchLabel(searchFilters.First(x => x.Kind == kind).Title));
            // Cards are built one at a time, each awaiting Client for its View, and a newer search
            // can overtake this one during these awaits.
            foreach (MusicSearchHit hit in section)
                rows.Add(new MusicSearchCard(hit, await Client(hit.View), false));
        }

        // The note says what the screen would otherwise leave a blank page.
        if (searchInitials) rows.Add(new MusicSearchNote("초성 대신 아티스트, 앨범 또는 곡 이름을 입력해 주세요.", false));
        else if (searchLoading) rows.Add(new MusicSearchNote("불러오는 중…", false));
        else if (searchFailed) rows.Add(new MusicSearchNote("연결을 확인해 주세요.", true));
        else if (!string.IsNullOrWhiteSpace(searchBox?.Text) && best is null && !shown)
            rows.Add(new MusicSearchNote("검색 결과가 없습니다.", false));

        // A batch from an older search must not overwrite a newer one's rows.
        if (stamp == searchShown) Sync(searchRows, rows);
        // The wide layout is refreshed even when the narrow sync was skipped, because
        // ShowSearchWide checks the stamp itself.
        await ShowSearchWide(rows, stamp);
    }

    // Make the collection read as `rows`, keeping the common head, so a
    // batch landing does not throw the scroll position away.
    static void Sync(ObservableCollection<object> target, List<object> rows)
    {
        // Counts the leading rows that already match; e.g. target [A,B,C] and rows [A,B,D,E] give
        // common 2, so C is removed and D and E are appended, while A and B stay in place.
        int common = 0;
        // Rows match only if their Equals says so; under reference equality, freshly built rows
        // would never match.
        while (common < target.Count && common < rows.Count
               && Equals(target[common], rows[common])) common++;
        while (target.Count > common) target.RemoveAt(target.Count - 1);
        for (int i = common; i < rows.Count; i++) target.Add(rows[i]);
    }

#region Search, wide

    // The wide search layout: 가장 맞는 결과 and 곡 beside one another,
    // then the 앨범 and 아티스트 shelves below.
    void BuildSearchWide(Grid page, LeanListView narrow)
    {
        // Kept so WideSearch can swap the narrow list with the wide scroller.
        searchNarrowList = narrow;
        var stack = new StackPanel { Padding = new Thickness(0, 0, 16, 32) };
        searchWideNote = new TextBlock
        {
            FontSize = 14, Foreground = Theme.Sub, Margin = new Thickness(0, 12, 0, 0),
            TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed,
        };
        // A tap resubmits the box's text only when the last note was a retryable failure, as
        // recorded in searchWideRetry.
        searchWideNote.Tapped += (_, _) => { if (searchWideRetry) Submit(searchBox?.Text ?? "", false); };
        stack.Children.Add(searchWideNote);

        // Star widths 2 and 3 give the best match two-fifths of the band and the track list
        // three-fifths.
        searchTop = new Grid { ColumnSpacing = 32 };
        searchTop.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        searchTop.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });

        bestColumn = new StackPanel();
        bestColumn.Children.Add(WideHeading("가장 맞는 결과"));
        searchBest = new MusicSearchBest(SearchClicked, TrackMenu);
        bestColumn.Children.Add(searchBest);
        searchTop.Children.Add(bestColumn);

        trackColumn = new StackPanel();
        // Filter indices 3, 2 and 1 title the track, album and artist bands, so these lines depend
        // on that order in searchFilters.
        trackColumn.Children.Add(WideHeading(searchFilters[3].Title));
        LeanListView trackList = MusicLists.Column();
        // The list does not scroll on its own; the outer ScrollViewer scrolls the whole page.
        ScrollViewer.SetVerticalScrollMode(trackList, ScrollMode.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(trackList, ScrollBarVisibility.Disabled);
        MusicLists.Tiles(trackList,
            _ => new MusicSearchRow(TrackMenu),
            (tile, item) => ((MusicSearchRow)tile).Bind((MusicSearchCard)item));
        trackList.ItemClick += (_, e) => SearchClicked(e.ClickedItem);
        trackList.ItemsSource = wideTracks;
        trackColumn.Children.Add(trackList);
        Grid.SetColumn(trackColumn, 1);
        searchTop.Children.Add(trackColumn);
        stack.Children.Add(searchTop);

        albumSection = Section(searchFilters[2].Title,
            SearchShelf(wideAlbums, false));
        artistSection = Section(searchFilters[1].Title,
            SearchShelf(wideArtists, true));
        stack.Children.Add(albumSection);
        stack.Children.Add(artistSection);

        searchWide = new ScrollViewer
        {
            Content = stack, HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Visibility = Visibility.Collapsed,
        };
        Grid.SetRow(searchWide, 2);
        page.Children.Add(searchWide);
        // Forced, so both visibilities are set once whatever their starting values.
        WideSearch(true);
    }

    // One rail of big tiles for a search shelf.
    Grid SearchShelf(ObservableCollection<object> items, bool round)
    {
        LeanListView list = MusicLists.Shelf(242);
        MusicLists.Tiles(list, _ => new MusicBigCard(null, round),
            (tile, item) => ((MusicBigCard)tile).Bind(item));
        list.ItemClick += (_, e) => SearchClicked(e.ClickedItem);
        list.ItemsSource = items;
        return CardInteraction.Rail(list, 242, 196);
    }

    void WideSearch(bool force)
    {
        if (searchWide is null || searchNarrowList is null) return;
        // The wide layout shows only in a wide window under filter 0; any single-kind filter falls
        // back to the narrow list.
        bool on = wide && searchFilter == 0;
        // Without force, nothing changes when the wide view already matches on.
        if (!force && (searchWide.Visibility == Visibility.Visible) == on) return;
        searchNarrowList.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        searchWide.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    async Task ShowSearchWide(List<object> rows, int stamp)
    {
        // Does nothing before BuildSearchWide has run, or when a newer search has started.
        if (searchWide is null || stamp != searchShown) return;
        WideSearch(false);
        // Under a single-kind filter the wide view is hidden, so its bands are left as they were.
        if (searchFilter != 0) return;

        // The narrow rows hold no artists, so the artist shelf is built here.
        var artists = new List<object>();
        foreach (MusicSearchHit hit in searchResults.Section(MusicSearchKind.Artist, true))
            artists.Add(new MusicSearchCard(hit, await Client(hit.View), false));
        // The artist awaits give a newer search another chance to start, so the stamp is checked
        // again before anything is written.
        if (stamp != searchShown) return;

        var cards = rows.OfType<MusicSearchCard>().ToList();
        var best = cards.FirstOrDefault(x => x.Best);
        // At most four tracks other than the best match go to the column; albums are not capped.
        var tracks = cards.Where(x => !x.Best && x.Hit.Kind == MusicSearchKind.Track).Take(4)
            .Cast<object>().ToList();
        Sync(wideTracks, tracks);
        Sync(wideAlbums, cards.Where(x => !x.Best && x.Hit.Kind == MusicSearchKind.Album).Cast<object>().ToList());
        Sync(wideArtists, artists);
        searchBest.Bind(best);
        bestColumn.Visibility = best is null ? Visibility.Collapsed : Visibility.Visible;
        trackColumn.Visibility = tracks.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // With no best match, the track column moves to column 0 and spans both columns.
        Grid.SetColumn(trackColumn, best is null ? 0 : 1);
        Grid.SetColumnSpan(trackColumn, best is null ? 2 : 1);
        // With no 곡 result, the best-match band widens to the whole width
        // instead of leaving the band's right three-fifths blank.
        Grid.SetColumnSpan(bestColumn, tracks.Count == 0 ? 2 : 1);
        albumSection.Visibility = wideAlbums.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        artistSection.Visibility = wideArtists.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // ShowSearch adds at most one note, so this takes it; its Retry flag decides the 다시 시도
        // suffix and whether a tap resubmits.
        var note = rows.OfType<MusicSearchNote>().LastOrDefault();
        searchWideRetry = note?.Retry ?? false;
        searchWideNote.Text = note is null ? "" : searchWideRetry ? note.Text + "  ·  다시 시도" : note.Text;
        searchWideNote.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
    }

#endregion

}
