/*
 * Builds the full lyrics sheet as a header row above a body. The body stacks the scrolling lyrics,
 * a status message and a spinner in one cell, and shows whichever one fits the load state. Show
 * updates those states on every call, but it rebuilds the line blocks only for a new result
 * object: one block per timed line, or a single selectable block for plain text. Position moves
 * the highlight between blocks and, unless the reader scrolled in the last four seconds, scrolls
 * so the current line sits two lines below the top. Level sets the brightness of the highlighted
 * block.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Norrevel.Windows.Dev {
    // The full lyrics sheet: timed lines are highlighted and followed, and a manual scroll pauses the following for a few seconds.
    sealed class MusicLyricsPage : Grid {
        readonly Brush accent;
        readonly Brush dim = Theme.B(0x9EA9ABB5);
        readonly ScrollViewer scroller = new() { HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        readonly StackPanel lines = new() { Padding = new Thickness(22, 12, 22, 120) };
        readonly TextBlock message = new() { FontSize = 16, Foreground = Theme.Ink, Margin = new Thickness(22), TextWrapping = TextWrapping.Wrap };
        readonly ProgressRing ring = new() { Width = 20, Height = 20, Margin = new Thickness(22), HorizontalAlignment = HorizontalAlignment.Left, IsActive = false };
        MusicLyricsResult result = MusicLyricsResult.Loading;
        /// <summary>
        /// The result whose blocks are in lines, compared by reference in Show.
        /// </summary>
        MusicLyricsResult? built;
        /// <summary>
        /// The index of the highlighted block, or -1 when no block is highlighted.
        /// </summary>
        int current = -1;
        /// <summary>
        /// A tick count in milliseconds before which following is paused. Zero means follow now.
        /// </summary>
        long resumeAt;
        internal MusicLyricsPage(Brush accent, Action close, Action retry) {
            this.accent = accent;
            Visibility = Visibility.Collapsed;
            Background = Theme.Surface;
            MaxWidth = 720;
            // The header is a row of its own, not an overlay on the scroller, so it never paints over the first line of the lyrics.
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            StackPanel header = new() { Orientation = Orientation.Horizontal, Spacing = 6, Padding = new Thickness(12, 16, 12, 0) };
            header.Children.Add(MusicLists.Icon("\uE72B", "뒤로", 40, 16, close));
            header.Children.Add(new TextBlock { Text = "가사", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Theme.Ink, VerticalAlignment = VerticalAlignment.Center });
            Children.Add(header);
            Grid body = new();
            scroller.Content = lines;
            body.Children.Add(scroller);
            body.Children.Add(message);
            body.Children.Add(ring);
            Grid.SetRow(body, 1);
            Children.Add(body);
            message.Tapped += (_, _) => { if (result.Load == MusicLyricsLoad.Failed) retry(); };
            // Passing true for handled events makes wheel and press input pause following even
            // when the scroller has already handled that input.
            scroller.AddHandler(PointerWheelChangedEvent, new PointerEventHandler((_, _) => Hold()), true);
            scroller.DirectManipulationStarted += (_, _) => Hold();
            scroller.AddHandler(PointerPressedEvent, new PointerEventHandler((_, _) => Hold()), true);
        }
        /// <summary>
        /// Example: a scroll at tick 10000 sets 14000, and until then Position still moves the
        /// highlight but does not scroll.
        /// </summary>
        void Hold() => resumeAt = Environment.TickCount64 + 4000;
        internal void Show(MusicLyricsResult value, long positionMs) {
            result = value;
            ring.IsActive = value.Load == MusicLyricsLoad.Loading;
            ring.Visibility = ring.IsActive ? Visibility.Visible : Visibility.Collapsed;
            message.Text = value.Load switch {
                MusicLyricsLoad.Missing => "이 곡은 가사가 없습니다.",
                MusicLyricsLoad.Failed => MusicLyricsPreview.FailedText,
                _ => "",
            };
            message.Visibility = message.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            scroller.Visibility = value.Load == MusicLyricsLoad.Ready ? Visibility.Visible : Visibility.Collapsed;
            // The same result object keeps its blocks, its highlight and any scroll pause.
            if (ReferenceEquals(value, built)) return;
            built = value;
            current = -1;
            // New lyrics are followed at once, even if the reader scrolled the previous ones a
            // moment ago.
            resumeAt = 0;
            lines.Children.Clear();
            // Blocks are added in line order, so a child index equals a line index, and Position
            // relies on this.
            if (value.Synced) foreach (MusicLrcLine line in value.Lines) lines.Children.Add(new TextBlock {
                Text = line.Text.Length == 0 ? " " : line.Text, FontSize = 17, LineHeight = 24,
                Foreground = dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8),
            });
            else if (value.Text is { } plain) lines.Children.Add(new TextBlock {
                Text = plain, FontSize = 16, LineHeight = 25, Foreground = Theme.Ink,
                TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true,
            });
            // The view returns to the top before Position places it, so no offset carries over
            // from the previous lyrics.
            scroller.ChangeView(null, 0, null, disableAnimation: true);
            Position(positionMs);
        }
        internal void Position(long positionMs) {
            // A hidden sheet does no work. A result without timed lines is never highlighted or
            // followed.
            if (Visibility != Visibility.Visible || result.Lines is not { Count: > 0 } lrc) return;
            int at = MusicLrc.CurrentIndex(lrc, positionMs);
            if (at != current) {
                // The bounds check keeps an index beyond the block count, such as a single plain
                // block, from being used.
                if (current >= 0 && current < lines.Children.Count && lines.Children[current] is TextBlock old) {
                    old.Foreground = dim;
                    old.FontWeight = FontWeights.Normal;
                    // Opacity is reset because Level may have dimmed this block while it was
                    // current.
                    old.Opacity = 1;
                }
                current = at;
                if (current >= 0 && current < lines.Children.Count && lines.Children[current] is TextBlock now) {
                    now.Foreground = accent;
                    now.FontWeight = FontWeights.Bold;
                }
            }
            if (Environment.TickCount64 < resumeAt) return;
            // Example: current 5 gives target 3. Current 0, 1 or -1 gives target 0.
            int target = Math.Max(0, current - 2);
            // A block with no height has not been laid out yet, so scrolling waits for a later
            // call.
            if (target >= lines.Children.Count || lines.Children[target] is not FrameworkElement line || line.ActualHeight <= 0) return;
            // The target's top within the stack panel, which is the offset that brings it to the
            // top of the view.
            double y = line.TransformToVisual(lines).TransformPoint(new global::Windows.Foundation.Point(0, 0)).Y;
            // A tolerance of one pixel keeps the same scroll from being issued again on every
            // update.
            if (Math.Abs(scroller.VerticalOffset - y) > 1) scroller.ChangeView(null, y, null, disableAnimation: true);
        }
        internal void Level(double brightness) {
            if (current >= 0 && current < lines.Children.Count && result.Synced) lines.Children[current].Opacity = brightness;
        }
    }
}
