/*
 * Shows the tracks that follow the current queue position in a fixed pool of reusable rows, and
 * each row reports the queue index it stands for when tapped. The constructor builds every row up
 * front, hidden. Show then fills, reveals or hides the rows from a snapshot, and does nothing when
 * it gets the same queue object at the same index as last time.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
namespace Norrevel.Windows.Dev {
    // The upcoming section of the queue: a fixed number of rows after the current track, rebuilt only when the queue or the index moves, and labelled when nothing follows.
    sealed class MusicUpNext : StackPanel {
        readonly MusicTopRowView[] rows;
        /// <summary>
        /// Holds the queue index for each row slot. Show writes it and the tap handler reads it at
        /// tap time, so a reused row selects the track it currently shows.
        /// </summary>
        readonly int[] indexes;
        IReadOnlyList<MusicQueueItem>? shownQueue;
        readonly TextBlock heading = new() {
            Text = "다음 곡", FontSize = 15, FontWeight = FontWeights.Bold,
            Foreground = Theme.Ink, Margin = new Thickness(4, 0, 0, 6),
        };
        /// <summary>
        /// Starts at -2, so even an index of -1 counts as a change on the first Show.
        /// </summary>
        int shownIndex = -2;
        internal MusicUpNext(int count, Action<int> select) {
            Spacing = 2;
            Children.Add(heading);
            rows = new MusicTopRowView[count];
            indexes = new int[count];
            for (int c = 0; c < count; c++) {
                // Each handler captures its own copy of the slot, so it does not see the shared
                // loop variable's final value.
                int slot = c;
                MusicTopRowView row = new(null) { Background = Theme.Clear, CornerRadius = new CornerRadius(8), Visibility = Visibility.Collapsed };
                rows[c] = row;
                row.Tapped += (_, _) => select(indexes[slot]);
                row.PointerEntered += (_, _) => row.Background = Theme.Glass;
                row.PointerExited += (_, _) => row.Background = Theme.Clear;
                Children.Add(row);
            }
        }
        internal void Show(MusicSnapshot state) {
            // The queue is compared by reference, so a new list with equal contents still redraws
            // the rows.
            if (ReferenceEquals(state.Queue, shownQueue) && state.Index == shownIndex) return;
            shownQueue = state.Queue; shownIndex = state.Index;
            bool any = false;
            for (int c = 0; c < rows.Length; c++) {
                // Example: index 3 in a 6-track queue with 3 rows gives positions 4, 5 and 6, and
                // position 6 is out of range and hidden.
                int at = state.Index + 1 + c;
                if (at < 0 || at >= state.Queue.Count) { rows[c].Visibility = Visibility.Collapsed; continue; }
                MusicQueueItem item = state.Queue[at];
                indexes[c] = at;
                rows[c].Bind(new MusicTopCard(new MusicTopEntry(null, item.Track.Title, item.Artist, item.Album.Title, item.Album.Thumb, null, null, item.View, item.Part) { RankText = (at + 1).ToString() }, at, state.Node));
                rows[c].Visibility = Visibility.Visible;
                any = true;
            }
            heading.Text = any ? "다음 곡" : "다음 곡 없음";
        }
    }
}
