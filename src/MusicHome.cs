/*
 * Builds and drives the album wide view and the artist page of the music home control, and
 * switches pages between narrow and wide layouts using the shared `wide` flag. Opening an artist
 * builds the page once, cancels any earlier load and resets the page at once. It then fetches the
 * client and the artist's albums, checking the current cancellation token after each await. The
 * artist's play buttons reuse that same token to build a queue of up to 100 playable tracks, so
 * switching or closing the artist also stops queue building. Visibility-dependent animations are
 * re-evaluated whenever the layout or the seen state changes.
 */
using System.Collections.ObjectModel;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;

namespace Norrevel.Windows.Dev;

internal sealed partial class MusicHome : Grid
{
    private LeanListView albumNarrowList = null!;
    private LeanListView albumWideList = null!;
    private TextBlock? albumHeaderTitle;

    /// <summary>
    /// Last value passed to Seen; compared so that repeated calls with the same value do nothing.
    /// </summary>
    private bool seen;

    /// <summary>
    /// Upper bound on the artist queue; PlayArtist stops fetching further albums once it is
    /// reached.
    /// </summary>
    private const int ArtistQueueLimit = 100;
    /// <summary>
    /// Assigned outside the field initializers, so ZoomArtist checks it for null before reading its
    /// visibility.
    /// </summary>
    private Grid? artistPage;
    private TextBlock artistHeading = null!;
    private TextBlock artistName = null!;
    private TextBlock artistStatus = null!;
    private MusicCover artistPhoto = null!;
    /// <summary>
    /// Token source owned by the most recent OpenArtist; CloseArtist and the next OpenArtist cancel
    /// it, and PlayArtist reuses its token.
    /// </summary>
    private CancellationTokenSource? artistLoad;
    /// <summary>
    /// Null while no artist is open; PlayArtist reads the library row and artist from here.
    /// </summary>
    private (LibraryRow View, MusicArtist Artist)? openArtist;
    /// <summary>
    /// Albums already stamped with the artist's id and title; PlayArtist walks them in this order.
    /// </summary>
    private List<MusicAlbum> artistAlbumList = [];
    /// <summary>
    /// Set while a queue is being built, so further play or shuffle clicks return early.
    /// </summary>
    private bool artistPreparing;

    private const double ArtistHeroHeight = 320;
    private MusicCover artistWidePhoto = null!;
    private LeanGridView artistNarrowGrid = null!;
    private LeanGridView artistWideGrid = null!;

    // 넓은 앨범 — 히어로와 트랙 표, 좁은 목록과 번갈아 보인다
    private void BuildAlbumWide(Grid root, LeanListView narrow)
    {
        albumNarrowList = narrow;
        // Assumes the root's first child is a Grid whose second child is the title TextBlock;
        // otherwise the cast throws. WidePages hides this title in wide mode.
        albumHeaderTitle = (TextBlock)((Grid)root.Children[0]).Children[1];
        var hero = new MusicPageHero("앨범");
        hero.ArtSlot.Children.Add(albumWideCover);
        MusicPageHero.Echo(albumTitle, hero.Title);
        // hero.Line must be one of hero.Text's children, or IndexOf gives -1 and the indexer below
        // throws; the about text is inserted right after the replacement line.
        var lineIndex = hero.Text.Children.IndexOf(hero.Line);
        hero.Text.Children[lineIndex] = albumWideLine;
        albumWideAbout.Margin = new(0, 6, 0, 0);
        albumWideAbout.MaxWidth = 720;
        hero.Text.Children.Insert(lineIndex + 1, albumWideAbout);
        hero.Buttons.Children.Add(MusicLists.Pill("재생", true, () => PlayAlbum(null, false)));
        hero.Buttons.Children.Add(MusicLists.Pill("셔플", false, () => PlayAlbum(null, true)));
        hero.Text.Children.Add(Follow(albumStatus));

        var header = new StackPanel();
        header.Children.Add(hero);
        header.Children.Add(MusicTrackTableRow.Header());

        // Starts collapsed; Swap shows it and hides the narrow list when the layout is wide.
        var list = albumWideList = MusicLists.Column();
        list.Header = header;
        list.Padding = new(0, 0, 24, 24);
        list.Visibility = Visibility.Collapsed;
        // The factory and binder must agree: any TextBlock tile is treated as a disc label showing
        // the item's ToString, and every other tile is cast to a track row bound to a MusicTrack.
        MusicLists.Tiles(list, item =>
        {
            if (item is MusicDisc)
            {
                return MusicDiscLabel.Make();
            }
            return new MusicTrackTableRow(TrackMenu);
        }, (tile, item) =>
        {
            if (tile is TextBlock label)
            {
                label.Text = item.ToString();
                return;
            }
            ((MusicTrackTableRow)tile).Bind((MusicTrack)item);
        });
        list.ItemClick += (_, e) =>
        {
            // Only tracks with a positive PartId start playback; disc labels and tracks without a
            // part are ignored.
            if (e.ClickedItem is MusicTrack { PartId: > 0 } track)
            {
                _ = PlayAlbum(track, false);
            }
        };
        list.ItemsSource = albumRows;
        Grid.SetRow(list, 1);
        root.Children.Add(list);
    }

    /// <summary>
    /// Reapplies every page's narrow or wide shape after `wide` changes, then re-evaluates the
    /// animations.
    /// </summary>
    private void WidePages()
    {
        Swap(albumNarrowList, albumWideList);
        albumPage.CornerRadius = new(wide ? 16 : 0);
        if (albumHeaderTitle is not null)
        {
            albumHeaderTitle.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
        }
        WideArtist();
        WidePlaylist();
        WideSearch(false);
        Moving();
    }

    private void Swap(UIElement? narrow, UIElement? wideShape)
    {
        // Pages not built yet pass null, so nothing changes for them.
        if (narrow is null || wideShape is null)
        {
            return;
        }

        narrow.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
        wideShape.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void Seen(bool on)
    {
        if (on == seen)
        {
            return;
        }

        seen = on;
        Moving();
    }

    /// <summary>
    /// Runs both after a layout change and after a change in seen state.
    /// </summary>
    private void Moving()
    {
        SpinRadio();
        ZoomArtist();
    }

    // 아티스트 — 사진·이름·공개 버튼·필터된 앨범 디스크, 아티스트 페이지 스타일
    private Grid BuildArtist()
    {
        var header = PageHeader("", CloseArtist, out var page);
        // Assumes the page header's second child is its title TextBlock.
        artistHeading = (TextBlock)header.Children[1];
        // 좋아요 — 상단 우측
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        artistHeart = SavedHeart(false);
        Grid.SetColumn(artistHeart, 2);
        header.Children.Add(artistHeart);
        // 히어로 — 표지 한 장, 넓게 꽉 찬다
        var hero = new Grid { Height = 250, Background = Theme.Surface2 };
        // A NaN width with Stretch alignment lets the photo fill the hero's full width.
        artistPhoto = new(250, 1200) { Width = double.NaN, Height = 250,
            HorizontalAlignment = HorizontalAlignment.Stretch };
        hero.Children.Add(artistPhoto);
        // 사진 하단의 맞춤 음영 — 이름을 멀리서도 읽히게 한다
        hero.Children.Add(new Border {
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
                GradientStops = { new() { Color = Theme.C(0x000E0F13), Offset = 0 },
                    new() { Color = Theme.C(0xFF0E0F13), Offset = 1 } },
            } });
        artistName = new()
        {
            FontSize = 34, FontWeight = FontWeights.ExtraBold, Foreground = Theme.Ink,
            MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new(12, 0, 12, 8),
        };
        hero.Children.Add(artistName);

        var inner = new StackPanel { Margin = new(0, 0, 16, 8) };
        inner.Children.Add(hero);
        // Records the slot right after the hero; AddArtistDetail receives it together with the
        // panel.
        var bioIndex = inner.Children.Count;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new(0, 10, 0, 0) };
        // Both pills are kept in artistButtons so SetArtistButtons can enable or disable them
        // together.
        artistButtons.Add(MusicLists.Pill("재생", true, () => PlayArtist(false)));
        artistButtons.Add(MusicLists.Pill("셔플", false, () => PlayArtist(true)));
        foreach (var b in artistButtons)
        {
            row.Children.Add(b);
        }
        inner.Children.Add(row);
        artistStatus = Status();
        inner.Children.Add(artistStatus);
        inner.Children.Add(new TextBlock { Text = "앨범", FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Theme.Ink, Margin = new(0, 14, 0, 10) });

        var artistGrid = MusicLists.Grid();
        artistGrid.Header = inner;
        artistGrid.Padding = new(0, 0, 8, 16);
        MusicLists.Tiles(artistGrid, _ => new MusicArtworkTile(), (tile, item) => ((MusicArtworkTile)tile).Bind(item));
        // Only album cards open an album; other clicked items are ignored.
        artistGrid.ItemClick += (_, e) => { if (e.ClickedItem is MusicAlbumCard card) { _ = OpenAlbum(card); } };
        artistGrid.ItemsSource = artistAlbums;
        AddArtistDetail(inner, bioIndex, artistGrid, false);
        Grid.SetRow(artistGrid, 1);
        page.Children.Add(artistGrid);
        BuildArtistWide(page, artistGrid);

        var wrapper = new Grid { Visibility = Visibility.Collapsed };
        wrapper.Children.Add(page);
        Children.Add(wrapper);
        return wrapper;
    }

    private async Task OpenArtist(LibraryRow view, MusicArtist artist)
    {
        // Built lazily on first open and reused afterwards.
        artistPage ??= BuildArtist();
        artistLoad?.Cancel();
        // A new token source for every open; the previous load is cancelled first, so a late
        // result from it is discarded.
        var cancel = artistLoad = new();
        PerfTrace.Begin("음악 아티스트 열기");
        openArtist = (view, artist);
        ShowSavedHearts();
        // The page is cleared and the buttons are disabled before any await, so the previous
        // artist's albums never show under the new name.
        artistAlbumList = [];
        artistAlbums.Clear();
        artistHeading.Text = MusicSearch.LibraryName(view);
        artistName.Text = artist.Title;
        SetArtistButtons(false);
        artistHasPhoto = false;
        Feedback(artistStatus, "불러오는 중…");
        Open(artistPage);
        var client = await Client(view);
        // Another artist was opened or the page was closed while the client was being fetched.
        if (cancel.IsCancellationRequested)
        {
            return;
        }

        if (client is null)
        {
            Feedback(artistStatus, "연결을 확인해 주세요.", () => OpenArtist(view, artist));
            return;
        }
        artistPhoto.Show(client, view.Id, artist.Thumb);
        ShowArtistWide(client, view.Id, artist.Thumb);
        LoadArtistInfo(view, artist, client, cancel.Token);
        try
        {
            var albums = await repository.ArtistAlbums(view, artist, cancel.Token);
            if (cancel.IsCancellationRequested || client is null)
            {
                return;
            }

            // `with` produces copies carrying this artist's id and title; the fetched records
            // themselves are not changed.
            artistAlbumList = albums.Select(x => x with
            {
                ArtistId = artist.Id,
                ArtistTitle = artist.Title,
            }).ToList();
            foreach (var album in artistAlbumList)
            {
                artistAlbums.Add(new MusicAlbumCard(view, album, client));
            }
            Feedback(artistStatus, null);
            // Playback is enabled only when at least one album was found.
            SetArtistButtons(artistAlbumList.Count > 0);
            PerfTrace.Shown("artist");
        }
        catch (OperationCanceledException)
        {
            // 다른 아티스트로 전환한 흔한 경로
        }
        catch
        {
            if (!cancel.IsCancellationRequested)
            {
                // Offers a retry that reruns the whole open, but only while this load is still the
                // current one.
                Feedback(artistStatus, "연결을 확인해 주세요.", () => OpenArtist(view, artist));
            }
        }
    }

    private void SetArtistButtons(bool enabled)
    {
        foreach (var button in artistButtons)
        {
            button.IsEnabled = enabled;
        }
    }

    private async Task PlayArtist(bool shuffled)
    {
        // Returns if a queue is already being built, no artist is open, or nothing has been loaded
        // yet.
        if (artistPreparing || openArtist is not (var view, var artist) || view is null || artist is null
            || artistLoad is not { } cancel)
        {
            return;
        }

        artistPreparing = true;
        SetArtistButtons(false);
        Feedback(artistStatus, "불러오는 중…");
        string? error = null;
        try
        {
            var queue = new List<MusicQueueItem>(ArtistQueueLimit);
            foreach (var album in artistAlbumList)
            {
                var tracks = await repository.Tracks(view, album, cancel.Token);
                // Take fills only the remaining room. Example: 90 queued, and the next album has
                // 30 tracks with a positive PartId, so 10 are added, the count reaches 100 and the
                // loop stops.
                queue.AddRange(tracks.Where(x => x.PartId is > 0).Select(x =>
                    new MusicQueueItem(view, album, x, new(view.Id, x.Id, x.PartId!.Value))).Take(ArtistQueueLimit - queue.Count));
                if (queue.Count == ArtistQueueLimit)
                {
                    break;
                }
            }
            if (cancel.IsCancellationRequested)
            {
                return;
            }
            if (queue.Count == 0)
            {
                error = "음악을 재생하지 못했습니다.";
            }
            else
            {
                // A shuffled play starts at a random index from 0 to Count - 1; otherwise playback
                // starts at the first track.
                await play(queue, shuffled ? Random.Shared.Next(queue.Count) : 0, shuffled);
            }
        }
        catch (OperationCanceledException)
        {
            // The finally block still clears the flag; the status is left to whichever open or
            // close cancelled the token.
            return;
        }
        catch
        {
            error = "연결을 확인해 주세요.";
        }
        finally
        {
            artistPreparing = false;
            // After cancellation the buttons stay as set by the newer open or close, which now
            // owns them.
            if (!cancel.IsCancellationRequested)
            {
                SetArtistButtons(artistAlbumList.Count > 0);
            }
        }
        // On success error is still null.
        Feedback(artistStatus, error);
    }

    private void CloseArtist()
    {
        // Also stops any PlayArtist still building a queue with this token.
        artistLoad?.Cancel();
        openArtist = null;
        artistPreparing = false;
        Close(artistPage!);
    }
}
