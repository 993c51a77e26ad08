/*
 * Builds the chart's wide rendering. BuildTopWide inserts an Auto row at index 1 for topFixed,
 * which holds the period chips, 전체 듣기 and the table header. It places both the narrow list and a
 * new wide table list in row 2, so WideTop only has to toggle which one is visible. The chips and
 * rows act on the shared period index and tops, and MarkWideTopChips restyles the chips to match
 * period.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

// The tops views at wide windows.
sealed partial class MusicHome
{
    // At a wide window the chart trades its narrow list for a table; the
    // period chips, 전체 듣기 and the table's header row sit fixed above it.
    void BuildTopWide(Grid root, LeanListView narrow)
    {
        topNarrowList = narrow;
        // The new Auto row holds topFixed, and the narrow list is set to row 2 below it.
        root.RowDefinitions.Insert(1, new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(narrow, 2);
        var periodRow = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8,
            Margin = new Thickness(0, 0, 0, 14),
        };
        for (int i = 0; i < MusicTop.Periods.Length; i++)
        {
            // A copy per pass is needed because a C# for-loop variable is shared, so lambdas
            // capturing i would all see MusicTop.Periods.Length.
            int choice = i;
            wideTopChips[i] = MusicLists.Pill(MusicTop.Periods[i].Title, false, () => SetPeriod(choice));
            wideTopChips[i].MinWidth = 72;
            wideTopChips[i].Height = 34;
            periodRow.Children.Add(wideTopChips[i]);
        }
        periodRow.Children.Add(MusicLists.Pill("전체 듣기", true, () =>
            PlayEntries(tops[period] ?? new List<MusicTopEntry>(), -1)));
        topFixed.Children.Add(periodRow);
        topFixed.Children.Add(MusicTopTableRow.Header());
        Grid.SetRow(topFixed, 1);
        root.Children.Add(topFixed);

        var wideList = MusicLists.Column();
        topWideList = wideList;
        wideList.Visibility = Visibility.Collapsed;
        wideList.Padding = new Thickness(0, 0, 16, 16);
        MusicLists.Tiles(wideList,
            _ => new MusicTopTableRow(TrackMenu),
            (tile, item) => ((MusicTopTableRow)tile).Bind((MusicTopCard)item));
        wideList.ItemClick += (_, e) =>
        {
            // Only playable entries start playback; the whole period's list is passed along with
            // the clicked row's Index.
            if (e.ClickedItem is MusicTopCard card && card.Entry?.Playable == true)
                PlayEntries(tops[period] ?? new List<MusicTopEntry>(), card.Index);
        };
        wideList.ItemsSource = topRows;
        Grid.SetRow(wideList, 2);
        root.Children.Add(wideList);
    }

    void MarkWideTopChips()
    {
        // Slots that were never filled stay null and are skipped by the pattern.
        for (int i = 0; i < wideTopChips.Length; i++)
            if (wideTopChips[i] is { } chip)
            {
                chip.Background = i == period ? Theme.Surface2 : Theme.Clear;
                chip.FontWeight = i == period ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.Normal;
            }
    }

    // The tops tile's wide and narrow renderings swap with the window; the
    // fixed filter and header row show only at wide.
    void WideTop(bool on)
    {
        // Until BuildTopWide has run, both lists are null and nothing changes.
        if (topNarrowList is null || topWideList is null) return;
        topFixed.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        topNarrowList.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        topWideList.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }
}
