/*
 * Builds and drives a full-screen player as one Grid whose children are stacked layers: two
 * gradient borders, the animated wide backdrop, the wide two-column grid, the narrow player
 * column, the queue page, the lyrics page and the cover overlay. Show pushes each MusicSnapshot
 * into the labels, buttons, seek line and lyrics views. Every open or close ends in Refresh, which
 * uses the opened flag, the open sub-page and the playing state to decide whether metering, record
 * spin, the wide backdrop and the idle timer run, and whether lyrics must be fetched. SetWide
 * moves the same player grid between this Grid and the wide grid.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;

namespace Norrevel.Windows.Dev;

/// <summary>
/// Callers reach it only through Show, Opened, SetWide, Level, ShowHeart, ShowQueue, the close
/// methods and the Go setter; every child view is created and owned here.
/// </summary>
internal sealed class MusicNowPlaying : Grid
{
    private readonly MusicControls controls;
    private readonly MusicExtras extras;
    /// <summary>
    /// First stop of the narrow backdrop gradient. Tint overwrites its colour with the artwork
    /// tint, so the top of the page follows the cover while the bottom stop stays fixed.
    /// </summary>
    private readonly GradientStop backdrop = new() { Color = MusicCoverColor.Surface, Offset = 0 };
    /// <summary>
    /// One shared brush for the play button, seek fill, active shuffle and repeat, liked heart,
    /// radio glyph and both lyrics views. Tint changes its Color in place, so every user updates at
    /// once without being reassigned.
    /// </summary>
    private readonly SolidColorBrush accent = new(MusicAccent.Pink);
    /// <summary>
    /// Border of the radio button, always kept at 0.45 alpha of the current accent; Tint recomputes
    /// it.
    /// </summary>
    private readonly SolidColorBrush radioLine = new(MusicAccent.Alpha(MusicAccent.Pink, 0.45));
    private readonly TextBlock album = new()
    {
        FontSize = 13, Foreground = Theme.Sub, TextAlignment = TextAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1, VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly MusicRecord record;
    private readonly Viewbox recordBox = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        Margin = new(0, 8, 0, 8),
    };
    private readonly TextBlock title = new()
    {
        FontSize = 24, FontWeight = FontWeights.ExtraBold, Foreground = Theme.Ink, TextTrimming = TextTrimming.CharacterEllipsis,
        MaxLines = 1,
    };
    /// <summary>
    /// Both links are assigned in BuildPlayer, which the constructor always runs, so the Go setter
    /// can dereference them.
    /// </summary>
    private MusicLink albumLink = null!;
    private MusicLink artistLink = null!;
    private readonly TextBlock artist = new()
    {
        FontSize = 14, Foreground = Theme.Sub, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly TextBlock quality = new() { FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Theme.B(0xE6E2B66AU) };
    private readonly Border qualityChip;
    private readonly Button heart;
    private readonly FontIcon heartGlyph = MusicLists.Glyph("\uEB51", 20);
    private readonly MusicLyricsPreview preview;
    private readonly MusicLyricsPage lyricsPage;
    private readonly TextBlock elapsed = new() { FontSize = 12, Foreground = Theme.Sub };
    private readonly TextBlock remaining = new() { FontSize = 12, Foreground = Theme.Sub, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly TextBlock note = new() { FontSize = 14, Foreground = Theme.Accent, TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) };
    private readonly MusicSeekLine line = new(false, false);
    private readonly Button shuffle;
    private readonly Button previous;
    private readonly Button toggle;
    private readonly Button next;
    private readonly Button repeat;
    private readonly Button radio;
    private readonly FontIcon toggleGlyph = MusicLists.Glyph("\uE768", 30);
    private readonly FontIcon repeatGlyph = MusicLists.Glyph("\uE8EE", 18);
    private readonly FontIcon radioGlyph = MusicLists.Glyph("\uE93E", 16);
    private readonly ProgressRing radioRing = new() { Width = 16, Height = 16, IsActive = false, Visibility = Visibility.Collapsed };
    private readonly Grid player = new() { MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new(24, 16, 24, 20) };
    private readonly Grid queuePage = new() { MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new(24, 16, 24, 24), Visibility = Visibility.Collapsed };
    private readonly Grid coverPage = new() { Background = Theme.B(0xE60E0F13U), Visibility = Visibility.Collapsed };
    private readonly MusicCover bigCover = new(600, 1200, 0, true);
    /// <summary>
    /// Filled only by OpenQueue; later snapshots do not touch it, so the list shows the queue as it
    /// was when the page opened.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<object> queueRows = [];

    /// <summary>
    /// Latest snapshot from Show. It is null until the first one arrives, which is why every reader
    /// falls back with ?. and ??.
    /// </summary>
    private MusicSnapshot? state;
    /// <summary>
    /// Duration from the latest snapshot, kept so the seek line's Dragging callback can format
    /// remaining time.
    /// </summary>
    private double shownLength;
    /// <summary>
    /// Part of the item whose lyrics were last requested, as a string. Refresh compares it with the
    /// current item to start a load, LoadLyrics uses it to drop stale results, and RetryLyrics
    /// clears it to force a reload.
    /// </summary>
    private string? lyricsKey;
    private string? toast;
    /// <summary>
    /// Last lyrics result shown; it is replayed when the lyrics page opens or the layout switches.
    /// </summary>
    private MusicLyricsResult lyrics = MusicLyricsResult.Loading;
    private bool coverOpen;
    private bool radioBusy;
    private bool opened;
    /// <summary>
    /// Bumped by each Notice, so only the newest toast clears itself after its delay.
    /// </summary>
    private int toastStamp;

    /// <summary>
    /// Write-only hook. The callback gets false from the album link and true from the artist link;
    /// assigning null removes both click actions.
    /// </summary>
    internal Action<bool>? Go
    {
        set
        {
            albumLink.Click = value == null ? null : () => value(false);
            artistLink.Click = value == null ? null : () => value(true);
        }
    }

    /// <summary>
    /// Children.Add order fixes the z-order. The two gradient borders must be children 0 and 1
    /// because BuildWide reads them by index. Then come the wide backdrop, the wide grid, the
    /// player, the queue page, the lyrics page and the cover overlay on top.
    /// </summary>
    internal MusicNowPlaying(MusicControls controls, MusicExtras extras, Action close)
    {
        this.controls = controls;
        this.extras = extras;
        Visibility = Visibility.Collapsed;
        Background = Theme.Bg;

        // Narrow-mode backdrop: the tinted stop at the top fades to the fixed dark stop at the
        // bottom.
        Children.Add(new Border { Background = new LinearGradientBrush
        {
            StartPoint = new(0, 0), EndPoint = new(0, 1),
            GradientStops = { backdrop, new GradientStop { Color = Theme.C(0xFF0E0F13U), Offset = 1 } },
        } });
        // Darkening layer over the tinted gradient. Opacity rises toward the bottom, so the lower
        // part, where the text sits, is nearly solid.
        Children.Add(new Border { Background = new LinearGradientBrush
        {
            StartPoint = new(0, 0), EndPoint = new(0, 1),
            GradientStops =
            {
                new GradientStop { Color = Theme.C(0x800E0F13U), Offset = 0 },
                new GradientStop { Color = Theme.C(0xB80E0F13U), Offset = 0.5 },
                new GradientStop { Color = Theme.C(0xFF0E0F13U), Offset = 0.8 },
            },
        } });

        // The record receives OpenCover as its action and reports its colour through Tinted, which
        // routes to Tint.
        record = new MusicRecord(OpenCover) { Tinted = Tint };
        recordBox.Child = record;

        // Sends the inverse of the last snapshot's flag, so before any snapshot the first press
        // asks for shuffle on.
        shuffle = MusicLists.Icon("\uE8B1", "셔플 켜기", 48, 20, () => controls.Shuffle(!(state?.Shuffle ?? false)));
        previous = MusicLists.Icon("\uE892", "이전", 56, 26, () => controls.Previous());
        toggle = MusicLists.Icon("\uE768", "재생", 68, 30, () => controls.Toggle());
        // The icon's own content is replaced by toggleGlyph, so Show can swap the play and pause
        // glyph without rebuilding the button. repeat gets the same treatment below.
        toggle.Content = toggleGlyph; toggle.Background = accent; toggle.Foreground = Theme.Bg;
        next = MusicLists.Icon("\uE893", "다음", 56, 26, () => controls.Next());
        repeat = MusicLists.Icon("\uE8EE", "반복 끄기", 48, 20, () => controls.Repeat());
        repeat.Content = repeatGlyph;
        // The discard starts ToggleHeart without awaiting it. ToggleHeart disables the button
        // itself while its request runs.
        heart = MusicLists.Icon("\uEB51", "애창곡에 담기", 40, 20, () => _ = ToggleHeart());
        heart.Content = heartGlyph;
        radio = RadioButton();

        // Seeks go straight to the controls. While the thumb is dragged, Dragging rewrites the
        // time labels from the drag position and shownLength, and Show stops writing them while
        // line.Held is true.
        line.Seek = controls.Seek;
        line.Fill = accent;
        line.Dragging = s => Times(s, shownLength);
        // Each lyrics view gets its own open or close action plus the shared retry.
        preview = new MusicLyricsPreview(accent, OpenLyrics, RetryLyrics);
        lyricsPage = new MusicLyricsPage(accent, CloseLyrics, RetryLyrics);
        qualityChip = new Border
        {
            BorderBrush = Theme.B(0x73E2B66AU), BorderThickness = new(1), CornerRadius = new(5),
            Padding = new(5, 1, 5, 1), VerticalAlignment = VerticalAlignment.Center, Child = quality,
        };

        // BuildWide runs while Children holds only the two borders. The player is added right
        // after the wide grid, which is the same slot SetWide(false) later reinserts it into.
        BuildWide();
        BuildPlayer(close);
        // Starts in the narrow layout with lyrics assumed present: preview visible and a 300 px
        // record cap.
        SizeRecord(false);
        Children.Add(player);
        BuildQueue();
        lyricsPage.HorizontalAlignment = HorizontalAlignment.Stretch;
        Children.Add(lyricsPage);
        coverPage.Children.Add(new Viewbox { MaxWidth = 600, MaxHeight = 600, Margin = new(24), Child = bigCover });
        AutomationProperties.SetName(coverPage, "앨범 표지 닫기");
        // A tap anywhere on the overlay, including on the enlarged cover, closes it.
        coverPage.Tapped += (_, _) => CloseCover();
        Children.Add(coverPage);
    }

    /// <summary>
    /// Nine rows: the header, a star row for the record that takes the spare height, then meta,
    /// lyrics preview, seek line, times, transport, radio and note. Only elements added to
    /// calmParts fade when the wide layout goes calm, so the record, title row, preview and note
    /// stay visible.
    /// </summary>
    private void BuildPlayer(Action close)
    {
        foreach (var row in new[]
        {
            GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto,
            GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto,
        })
        {
            player.RowDefinitions.Add(new RowDefinition { Height = row });
        }

        albumLink = new MusicLink(album, "앨범 보기", HorizontalAlignment.Center);
        var header = Header(albumLink, "\uE70D", "닫기", close, MusicLists.Icon("\uE8FD", "대기열", 40, 16, OpenQueue));
        Grid.SetRow(recordBox, 1);
        player.Children.Add(recordBox);
        player.Children.Add(header);
        calmParts.Add(header);

        var meta = new Grid { ColumnSpacing = 8, Margin = new(0, 4, 0, 6) };
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var texts = new StackPanel { Spacing = 2 };
        texts.Children.Add(title);
        var artists = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        artists.Children.Add(artistLink = new MusicLink(artist, "가수 보기", HorizontalAlignment.Left));
        artists.Children.Add(qualityChip);
        texts.Children.Add(artists);
        meta.Children.Add(texts);
        Grid.SetColumn(heart, 1);
        heart.VerticalAlignment = VerticalAlignment.Center;
        meta.Children.Add(heart);
        Grid.SetRow(meta, 2);
        player.Children.Add(meta);

        Grid.SetRow(preview, 3);
        player.Children.Add(preview);

        Grid.SetRow(line, 4);
        player.Children.Add(line);

        var times = new Grid();
        times.Children.Add(elapsed);
        times.Children.Add(remaining);
        Grid.SetRow(times, 5);
        calmParts.Add(times);
        calmParts.Add(line);
        player.Children.Add(times);

        var transport = new Grid { Margin = new(0, 6, 0, 0) };
        foreach (var _ in new[] { shuffle, previous, toggle, next, repeat })
        {
            transport.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        // Five equal star columns. Index 0 hugs the left, 4 hugs the right, and 1 to 3 centre, so
        // the play button sits in the middle column.
        var i = 0;
        foreach (var button in new[] { shuffle, previous, toggle, next, repeat })
        {
            button.VerticalAlignment = VerticalAlignment.Center;
            button.HorizontalAlignment = i switch { 0 => HorizontalAlignment.Left, 4 => HorizontalAlignment.Right, _ => HorizontalAlignment.Center };
            Grid.SetColumn(button, i++);
            transport.Children.Add(button);
        }
        Grid.SetRow(transport, 6);
        calmParts.Add(transport);
        calmParts.Add(radio);
        player.Children.Add(transport);

        Grid.SetRow(radio, 7);
        player.Children.Add(radio);
        Grid.SetRow(note, 8);
        player.Children.Add(note);
    }

    /// <summary>
    /// The ring and glyph sit side by side so ShowRadio can swap one for the other while a request
    /// runs; the label text never changes.
    /// </summary>
    private Button RadioButton()
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        radioGlyph.Foreground = accent;
        content.Children.Add(radioRing);
        content.Children.Add(radioGlyph);
        content.Children.Add(new TextBlock { Text = "이 곡으로 라디오", FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        var button = new Button
        {
            Content = content, Template = Theme.PlainButtonTemplate, Background = Theme.B(0x14F4F1ECU), Foreground = Theme.Ink,
            BorderBrush = radioLine, BorderThickness = new(1), CornerRadius = new(20),
            Padding = new(18, 10, 18, 10), HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 6, 0, 10),
        };
        AutomationProperties.SetName(button, "비슷한 곡 라디오");
        button.Click += (_, _) => Radio();
        return button;
    }

    /// <summary>
    /// Fixed 48 px side columns keep the centre element centred whether or not trailing is given.
    /// The leading icon always invokes back.
    /// </summary>
    private static Grid Header(FrameworkElement center, string glyph, string name, Action back, FrameworkElement? trailing = null)
    {
        var grid = new Grid { Margin = new(0, 0, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        grid.Children.Add(MusicLists.Icon(glyph, name, 40, 16, back));
        Grid.SetColumn(center, 1);
        grid.Children.Add(center);
        if (trailing != null)
        {
            Grid.SetColumn(trailing, 2);
            grid.Children.Add(trailing);
        }
        return grid;
    }

    /// <summary>
    /// Rows are MusicQueueRow items. A tile's rank shows a note symbol for the current entry and
    /// the one-based queue position otherwise, so Index 4 shows 5. A click selects by absolute
    /// queue index and then closes the page.
    /// </summary>
    private void BuildQueue()
    {
        queuePage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        queuePage.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        queuePage.Children.Add(Header(new TextBlock
        {
            Text = "대기열", FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Theme.Ink, VerticalAlignment = VerticalAlignment.Center,
        }, "\uE72B", "뒤로", CloseQueue));

        var list = MusicLists.Column();
        list.Margin = new(0, 12, 0, 0);
        MusicLists.Tiles(list, _ => new MusicTopRowView(null), (tile, item) =>
        {
            var row = (MusicQueueRow)item;
            ((MusicTopRowView)tile).Bind(new MusicTopCard(new MusicTopEntry(
                null, row.Item.Track.Title, row.Item.Artist, row.Item.Album.Title, row.Item.Album.Thumb,
                null, null, row.Item.View, row.Item.Part) { RankText = row.Current ? "♪" : $"{row.Index + 1}" }, row.Index, state?.Node));
        });
        list.ItemClick += (_, e) =>
        {
            if (e.ClickedItem is MusicQueueRow row)
            {
                controls.Select(row.Index);
                CloseQueue();
            }
        };
        list.ItemsSource = queueRows;
        Grid.SetRow(list, 1);
        queuePage.Children.Add(list);
        Children.Add(queuePage);
    }

    /// <summary>
    /// Visibility is the only record of whether the queue is open. The cover, by contrast, keeps
    /// its own coverOpen flag.
    /// </summary>
    internal bool QueueOpen => queuePage.Visibility == Visibility.Visible;

    internal bool LyricsOpen => lyricsPage.Visibility == Visibility.Visible;
    internal bool CoverOpen => coverOpen;

    /// <summary>
    /// The backdrop stop takes the raw tint. Accent, radio border and record all take the single
    /// colour MusicAccent.Of derives from that tint, so every themed element matches.
    /// </summary>
    private void Tint(Color tint)
    {
        backdrop.Color = tint;
        var unified = MusicAccent.Of(tint);
        accent.Color = unified;
        radioLine.Color = MusicAccent.Alpha(unified, 0.45);
        record.Accent(unified);
    }

    // The one decision for the record's motion: on screen, not queue, and playing.
    internal void Opened(bool on)
    {
        opened = on;
        // Leaving the page closes every sub-page, so reopening always starts on the player. Each
        // close runs its own Refresh, and the final Refresh applies the new opened flag.
        if (!on)
        {
            CloseCover();
            CloseLyrics();
            CloseQueue();
        }
        Refresh();
    }

    /// <summary>
    /// shown excludes the queue because the queue hides both layouts. The record spins only when
    /// neither the lyrics page nor the cover covers it. Lyrics load only while shown and when the
    /// current part differs from lyricsKey, so repeated Refresh calls for one track fetch once.
    /// </summary>
    private void Refresh()
    {
        var shown = opened && !QueueOpen;
        var playing = state?.Playing ?? false;
        extras.Metering(shown && playing);
        RevealRecord(playing);
        record.Spin(shown && !LyricsOpen && !coverOpen && playing);
        RefreshWide(shown);
        if (shown && state?.Item is { } item && lyricsKey != item.Part.ToString())
        {
            _ = LoadLyrics(item);
        }
    }

    /// <summary>
    /// lyricsKey is set before the await, so a Refresh during the fetch sees a match and starts
    /// nothing new. If the track changes meanwhile, the key moves on and this result is dropped.
    /// </summary>
    private async Task LoadLyrics(MusicQueueItem item)
    {
        var key = lyricsKey = item.Part.ToString();
        ShowLyrics(MusicLyricsResult.Loading);
        var result = await extras.Lyrics(item, state?.Node);
        if (key == lyricsKey)
        {
            ShowLyrics(result);
        }
    }

    /// <summary>
    /// Clearing the key makes Refresh see a mismatch and fetch again, though only while the page is
    /// shown.
    /// </summary>
    private void RetryLyrics()
    {
        lyricsKey = null;
        Refresh();
    }

    /// <summary>
    /// Sends the result to all three lyrics views at the current position in milliseconds, so 83.25
    /// s becomes 83250. A Missing result hides the preview and lets the narrow record grow to 420.
    /// </summary>
    private void ShowLyrics(MusicLyricsResult result)
    {
        lyrics = result;
        var ms = (long)((state?.Position ?? 0) * 1000);
        preview.Show(result, ms);
        lyricsPage.Show(result, ms);
        column?.Show(result, ms);
        SizeRecord(result.Load == MusicLyricsLoad.Missing);
    }

    internal void Level(double brightness)
    {
        preview.Level(brightness);
        lyricsPage.Level(brightness);
        column?.Level(brightness);
    }

    /// <summary>
    /// Does nothing in wide mode, where the lyrics column is always present. Otherwise it replaces
    /// the player with the page and replays the cached result, so the page is not blank until the
    /// next load.
    /// </summary>
    private void OpenLyrics()
    {
        if (isWide)
        {
            return;
        }
        player.Visibility = Visibility.Collapsed;
        lyricsPage.Visibility = Visibility.Visible;
        lyricsPage.Show(lyrics, (long)((state?.Position ?? 0) * 1000));
        Refresh();
    }

    internal void CloseLyrics()
    {
        if (!LyricsOpen)
        {
            return;
        }
        lyricsPage.Visibility = Visibility.Collapsed;
        player.Visibility = Visibility.Visible;
        Refresh();
    }

    /// <summary>
    /// Needs a current item with a thumbnail; without one the request is ignored. The Refresh that
    /// follows stops the spin and the wide backdrop while the overlay covers them.
    /// </summary>
    private void OpenCover()
    {
        if (state?.Item is not { Album.Thumb: { } thumb } item)
        {
            return;
        }
        bigCover.Show(state.Node, item.View.Id, thumb);
        coverOpen = true;
        coverPage.Visibility = Visibility.Visible;
        Refresh();
    }

    internal void CloseCover()
    {
        if (!coverOpen)
        {
            return;
        }
        coverOpen = false;
        coverPage.Visibility = Visibility.Collapsed;
        Refresh();
    }

    /// <summary>
    /// Lists entries from the current index to the end; a negative index is clamped to 0, so the
    /// whole queue shows. With Index 3 in a queue of 10, rows 3 to 9 appear and row 3 is marked
    /// current. There is no early return, so calling it again rebuilds the list.
    /// </summary>
    private void OpenQueue()
    {
        queueRows.Clear();
        if (state != null)
        {
            for (var i = Math.Max(0, state.Index); i < state.Queue.Count; i++)
            {
                queueRows.Add(new MusicQueueRow(state.Queue[i], i, i == state.Index));
            }
        }
        player.Visibility = Visibility.Collapsed;
        queuePage.Visibility = Visibility.Visible;
        Refresh();
    }

    internal void CloseQueue()
    {
        if (!QueueOpen)
        {
            return;
        }
        queuePage.Visibility = Visibility.Collapsed;
        player.Visibility = Visibility.Visible;
        Refresh();
    }

    /// <summary>
    /// The item is captured before the await, so the toggle applies to the track shown at press
    /// time. The button stays disabled for the whole call to block duplicate toggles, and the
    /// returned text becomes a toast.
    /// </summary>
    private async Task ToggleHeart()
    {
        var item = state?.Item;
        if (item == null)
        {
            return;
        }
        heart.IsEnabled = false;
        Notice(await extras.ToggleFavorite(item));
        heart.IsEnabled = true;
        ShowHeart();
    }

    /// <summary>
    /// Reads favourite state from extras, not from the snapshot, so it reflects what ToggleHeart
    /// just did. Show calls it only when the track changes.
    /// </summary>
    internal void ShowHeart()
    {
        var on = state?.Item is { } item && extras.Favorite(item);
        heartGlyph.Glyph = on ? "\uEB52" : "\uEB51";
        heart.Foreground = on ? accent : Theme.Ink;
        AutomationProperties.SetName(heart, on ? "애창곡에서 빼기" : "애창곡에 담기");
    }

    /// <summary>
    /// radioBusy blocks overlapping requests. The finally block clears it and restores the button
    /// even when the request throws. A non-null result is shown as a toast.
    /// </summary>
    private async Task Radio()
    {
        if (radioBusy || state?.Item is not { } item)
        {
            return;
        }
        radioBusy = true;
        ShowRadio();
        try
        {
            if (await extras.Radio(item) is { } failure)
            {
                Notice(failure);
            }
        }
        finally
        {
            radioBusy = false;
            ShowRadio();
        }
    }

    /// <summary>
    /// The button is disabled while a request runs, and also when there is no current item.
    /// </summary>
    private void ShowRadio()
    {
        radioRing.IsActive = radioBusy;
        radioRing.Visibility = radioBusy ? Visibility.Visible : Visibility.Collapsed;
        radioGlyph.Visibility = radioBusy ? Visibility.Collapsed : Visibility.Visible;
        radio.IsEnabled = !radioBusy && state?.Item != null;
    }

    /// <summary>
    /// Each call bumps the stamp, and after 3 s only the call whose stamp is still current clears
    /// the toast. With toasts at 0 s and 2 s, the first wakes at 3 s, finds stamp 1 against 2 and
    /// leaves, so the second stays until 5 s.
    /// </summary>
    private async void Notice(string text)
    {
        var stamp = ++toastStamp;
        toast = text;
        ShowNote();
        await Task.Delay(3000);
        if (stamp != toastStamp)
        {
            return;
        }
        toast = null;
        ShowNote();
    }

    /// <summary>
    /// Priority order: the snapshot error, then the toast, then the loading text while busy, else
    /// empty.
    /// </summary>
    private void ShowNote()
    {
        note.Text = state?.Error ?? toast ?? (state?.Busy ?? false ? "불러오는 중…" : "");
    }

    /// <summary>
    /// A length of 0 or less shows a placeholder for remaining time. Otherwise the clamp stops a
    /// negative value when position overshoots, so position 185 against length 180 shows minus
    /// Clock(0).
    /// </summary>
    private void Times(double position, double length)
    {
        elapsed.Text = MusicTime.Clock(position);
        remaining.Text = length > 0 ? "-" + MusicTime.Clock(Math.Max(0, length - position)) : "-:--";
    }

    /// <summary>
    /// changed is computed before state is replaced, and heart and radio refresh only when the part
    /// changes. A snapshot without an item is stored but leaves every view as it was, and Refresh
    /// does not run.
    /// </summary>
    internal void Show(MusicSnapshot value)
    {
        var changed = state?.Item?.Part != value.Item?.Part;
        state = value;
        if (value.Item is not { } item)
        {
            return;
        }
        // An empty album title clears the header rather than showing a bare prefix.
        album.Text = item.Album.Title.Length == 0 ? "" : $"앨범 · {item.Album.Title}";
        record.Show(value.Node, item.View.Id, item.Album.Thumb, item.Part);
        title.Text = item.Track.Title;
        artist.Text = item.Artist;
        quality.Text = value.Quality ?? "";
        qualityChip.Visibility = value.Quality == null ? Visibility.Collapsed : Visibility.Visible;
        toggleGlyph.Glyph = value.Playing ? "\uE769" : "\uE768";
        AutomationProperties.SetName(toggle, value.Playing ? "정지" : "재생");
        shuffle.Foreground = value.Shuffle ? accent : off;
        AutomationProperties.SetName(shuffle, value.Shuffle ? "셔플 끄기" : "셔플 켜기");
        repeat.Foreground = value.Repeat == MusicRepeat.Off ? off : accent;
        repeatGlyph.Glyph = value.Repeat == MusicRepeat.One ? "\uE8ED" : "\uE8EE";
        AutomationProperties.SetName(repeat, value.Repeat switch
        {
            MusicRepeat.Off => "반복 끄기",
            MusicRepeat.All => "전체 반복",
            _ => "한 곡 반복",
        });
        next.IsEnabled = value.HasNext;
        next.Opacity = value.HasNext ? 1 : 0.4;
        ShowNote();
        shownLength = value.Duration;
        line.Show(value.Position, value.Duration);
        // While the thumb is held, the drag callback owns these labels.
        if (!line.Held)
        {
            Times(value.Position, value.Duration);
        }
        var ms = (long)(value.Position * 1000);
        preview.Position(ms);
        lyricsPage.Position(ms);
        // The column and wide backdrop update only in wide mode. SetWide catches them up when the
        // layout switches.
        if (isWide)
        {
            column?.Position(ms);
            ShowWide(value);
        }
        if (changed)
        {
            ShowHeart();
            ShowRadio();
        }
        Refresh();
    }

    // MARK: Wide — the second face of the same page.

    private readonly Grid wide = new()
    {
        Visibility = Visibility.Collapsed, Padding = new(56, 16, 56, 24), ColumnSpacing = 72, MaxWidth = 1560,
    };
    /// <summary>
    /// Animated backdrop used only in the wide layout; it runs only while the wide layout is shown
    /// and music plays.
    /// </summary>
    private readonly MusicBackdrop wideBackdrop = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Elements that fade and stop taking hits while calm; BuildPlayer fills the list.
    /// </summary>
    private readonly List<FrameworkElement> calmParts = [];
    /// <summary>
    /// The two narrow gradient borders, hidden while wide.
    /// </summary>
    private readonly List<FrameworkElement> phoneShade = [];
    /// <summary>
    /// Ticks once a second. CheckIdle compares elapsed time against CalmAfterMs instead of the
    /// timer being restarted on each input.
    /// </summary>
    private readonly DispatcherTimer idle = new() { Interval = TimeSpan.FromSeconds(1) };
    private MusicLyricsColumn? column;
    /// <summary>
    /// Environment.TickCount64 value in milliseconds at the last counted input.
    /// </summary>
    private long lastInput;
    /// <summary>
    /// Last pointer position that counted as input; smaller moves are measured from it.
    /// </summary>
    private Point pointerAt;
    private bool isWide;
    private bool calm;

    internal bool Wide => isWide;
    internal bool Calm => calm;
    internal void ShowQueue() => OpenQueue();

    /// <summary>
    /// Grabs the narrow borders by index 0 and 1, so it must run before anything else is added. The
    /// left column, capped at 680 px, receives the player from SetWide; the 1.2-star right column
    /// holds the lyrics column, whose selection passes an index to controls.Select.
    /// </summary>
    private void BuildWide()
    {
        phoneShade.Add((FrameworkElement)Children[0]);
        phoneShade.Add((FrameworkElement)Children[1]);
        wideBackdrop.Painted = ms => MusicTrace.Write($"backdrop painted {ms}ms");
        Children.Add(wideBackdrop);

        wide.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = 680 });
        wide.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        column = new MusicLyricsColumn(index => controls.Select(index), RetryLyrics)
        {
            Margin = new(0, 56, 0, 24),
        };
        Grid.SetColumn(column, 1);
        wide.Children.Add(column);
        Children.Add(wide);

        idle.Tick += (_, _) => CheckIdle();
        // Registered with handledEventsToo true, so input swallowed by buttons and lists still
        // counts. Moves under 3 px of summed X and Y distance are ignored: from (100,100) to
        // (101,101) sums to 2 and is dropped.
        AddHandler(PointerMovedEvent, new PointerEventHandler((_, e) =>
        {
            var point = e.GetCurrentPoint(this).Position;
            if (Math.Abs(point.X - pointerAt.X) + Math.Abs(point.Y - pointerAt.Y) < 3)
            {
                return;
            }
            pointerAt = point;
            Input();
        }), true);
        AddHandler(PointerPressedEvent, new PointerEventHandler((_, _) => Input()), true);
        AddHandler(PointerWheelChangedEvent, new PointerEventHandler((_, _) => Input()), true);
        AddHandler(KeyDownEvent, new KeyEventHandler((_, _) => Input()), true);
    }

    /// <summary>
    /// Reparents the single player grid. It must leave one parent before joining the other because
    /// an element can have only one parent.
    /// </summary>
    internal void SetWide(bool on)
    {
        if (on == isWide)
        {
            return;
        }
        isWide = on;
        if (on)
        {
            // The lyrics page closes first because wide mode has no way to leave it.
            CloseLyrics();
            Children.Remove(player);
            player.MaxWidth = 680;
            wide.Children.Add(player);
        }
        else
        {
            wide.Children.Remove(player);
            player.MaxWidth = 560;
            // Reinserting right after the wide grid restores the original order, beneath the
            // queue, lyrics and cover layers. Quiet(false) brings back any faded controls.
            Children.Insert(Children.IndexOf(wide) + 1, player);
            Quiet(false);
        }
        foreach (var shade in phoneShade)
        {
            shade.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        }
        wideBackdrop.Visibility = wide.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        foreach (var part in calmParts)
        {
            // Fades animate over 450 ms only in wide mode. In narrow mode the transitions are
            // removed, so opacity changes apply instantly.
            part.OpacityTransition = on ? new ScalarTransition { Duration = TimeSpan.FromMilliseconds(450) } : null;
        }
        // Replays the cached lyrics so the preview visibility and record size match the new
        // layout.
        ShowLyrics(lyrics);
        if (on && state is { } value)
        {
            ShowWide(value);
            column?.Position((long)(value.Position * 1000));
        }
        Refresh();
    }

    /// <summary>
    /// Height cap is 760 in wide mode, 420 in narrow mode without lyrics, and 300 otherwise. The
    /// width comes from MusicRecord.FrameWidth using the same space fraction that RevealRecord
    /// passes.
    /// </summary>
    private void SizeRecord(bool missing)
    {
        preview.Visibility = isWide || missing ? Visibility.Collapsed : Visibility.Visible;
        var px = isWide ? 760 : missing ? 420 : 300;
        recordBox.MaxWidth = MusicRecord.FrameWidth(px, isWide ? WideRecordSpace : NarrowRecordSpace);
        recordBox.MaxHeight = px;
    }

    /// <summary>
    /// In each layout, the playing reveal value equals the space fraction SizeRecord uses; when
    /// paused, a smaller value is passed.
    /// </summary>
    private void RevealRecord(bool playing)
    {
        if (isWide)
        {
            record.Reveal(WideRecordSpace, playing ? WideRecordSpace : 0.2542372881355932);
        }
        else
        {
            record.Reveal(NarrowRecordSpace, playing ? NarrowRecordSpace : 0.1);
        }
    }

    /// <summary>
    /// Does nothing outside wide mode or without a current item.
    /// </summary>
    private void ShowWide(MusicSnapshot value)
    {
        if (!isWide || value.Item is not { } item)
        {
            return;
        }
        wideBackdrop.Show(value.Node, item.View.Id, item.Album.Thumb);
        column?.Next(value);
    }

    /// <summary>
    /// run requires the page shown, wide mode and no cover; the queue hides the wide grid. Starting
    /// the timer resets lastInput, so calm cannot fire at once on entry. Stopping it also ends
    /// calm, so the controls come back whenever the wide view stops running.
    /// </summary>
    private void RefreshWide(bool shown)
    {
        var run = shown && isWide && !coverOpen;
        if (isWide)
        {
            wide.Visibility = QueueOpen ? Visibility.Collapsed : Visibility.Visible;
        }
        wideBackdrop.Run(run && state?.Playing == true);
        if (run && !idle.IsEnabled)
        {
            lastInput = Environment.TickCount64;
            idle.Start();
        }
        else if (!run && idle.IsEnabled)
        {
            idle.Stop();
            Quiet(false);
        }
    }

    /// <summary>
    /// Any counted input restarts the idle countdown and immediately ends calm.
    /// </summary>
    private void Input()
    {
        lastInput = Environment.TickCount64;
        if (calm)
        {
            Quiet(false);
        }
    }

    /// <summary>
    /// Calm starts after 8000 ms without input while playing: with the last input at tick 50000,
    /// the first tick at or after 58000 turns it on. Pausing ends calm even without input.
    /// </summary>
    private void CheckIdle()
    {
        var playing = state?.Playing == true;
        if (!calm && playing && Environment.TickCount64 - lastInput >= CalmAfterMs)
        {
            Quiet(true);
        }
        else if (calm && !playing)
        {
            Quiet(false);
        }
    }

    /// <summary>
    /// With the transitions set by SetWide, the opacity change fades. Hidden controls stop taking
    /// hits so invisible buttons can't be pressed; a pointer press still reaches Input through the
    /// handlers on this Grid.
    /// </summary>
    private void Quiet(bool on)
    {
        if (on == calm)
        {
            return;
        }
        calm = on;
        MusicTrace.Write(on ? "calm on" : "calm off");
        foreach (var part in calmParts)
        {
            part.Opacity = on ? 0 : 1;
            part.IsHitTestVisible = !on;
        }
    }

    /// <summary>
    /// Foreground for shuffle and repeat when they are off.
    /// </summary>
    private static readonly SolidColorBrush off = Theme.B(0x9EF4F1ECU);
    private const long CalmAfterMs = 8000;
    private const double WideRecordSpace = 0.5;
    private const double NarrowRecordSpace = 0.3;
}
