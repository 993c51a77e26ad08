/*
 * Shows a three-line lyric window (previous, current and next line) above a small loading spinner,
 * and turns a tap into opening the full sheet or retrying a failed load. Show takes a whole lyrics
 * result. Timed lyrics go through Position, which picks the window from the playback time and
 * redraws only when the current line changes. Plain text shows its first three non-empty lines.
 * Level changes only the brightness of a timed current line, and Lines is the one place that
 * writes the three text blocks.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Norrevel.Windows.Dev {
    // The current lyric between its neighbours before the sheet opens, so the control stops being empty space.
    sealed class MusicLyricsPreview : Grid {
        /// <summary>
        /// MusicLyricsPage also shows this text, so both views give the same failure message.
        /// </summary>
        internal const string FailedText = "가사를 불러오지 못했습니다.";
        readonly Brush accent;
        static TextBlock Dim() => new() {
            FontSize = 13, Foreground = Theme.B(0x8CA9ABB5), TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1, HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        readonly TextBlock before = Dim(), now = new() {
            FontSize = 19, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1, HorizontalAlignment = HorizontalAlignment.Stretch,
        }, after = Dim();
        readonly ProgressRing ring = new() { Width = 16, Height = 16, IsActive = false, Visibility = Visibility.Collapsed, Foreground = Theme.Sub };
        MusicLyricsResult result = MusicLyricsResult.Loading;
        /// <summary>
        /// The index of the timed line on display. int.MinValue means no line is shown yet, so the
        /// next Position call always draws.
        /// </summary>
        int shownLine = int.MinValue;
        internal MusicLyricsPreview(Brush accent, Action open, Action retry) {
            this.accent = accent;
            Padding = new Thickness(0, 4, 0, 4);
            Background = Theme.Clear;
            StackPanel stack = new() { Spacing = 4 };
            stack.Children.Add(before); stack.Children.Add(now); stack.Children.Add(after);
            Children.Add(stack);
            Children.Add(ring);
            Tapped += (_, _) => { if (result.Load == MusicLyricsLoad.Ready) open(); else if (result.Load == MusicLyricsLoad.Failed) retry(); };
        }
        internal void Show(MusicLyricsResult value, long positionMs) {
            result = value;
            // A new result can have a different set of lines, so the next Position call must
            // redraw even if the index comes out the same.
            shownLine = int.MinValue;
            ring.IsActive = value.Load == MusicLyricsLoad.Loading;
            ring.Visibility = ring.IsActive ? Visibility.Visible : Visibility.Collapsed;
            now.Opacity = 1;
            if (value.Synced) {
                now.Foreground = accent; now.FontSize = 19; now.FontWeight = FontWeights.Bold;
                Position(positionMs);
            } else {
                // Example: "a\n\n  b \nc\nd" gives ["a", "b", "c"]. Null text gives an empty list.
                List<string> lines = (value.Text ?? "").Split(new[] { '\n' }).Select(x => x.Trim()).Where(x => x.Length > 0).Take(3).ToList();
                // The first line goes above, the second in the middle and the third below. A
                // failed load always puts FailedText in the middle. With one line only, the middle
                // shows a space.
                Lines(lines.ElementAtOrDefault(0), value.Load == MusicLyricsLoad.Failed ? FailedText : (lines.ElementAtOrDefault(1) ?? " "), lines.ElementAtOrDefault(2));
                now.Foreground = lines.Count > 0 ? Theme.B(0xDBF4F1EC) : Theme.Sub;
                now.FontSize = 15; now.FontWeight = lines.Count > 0 ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }
        internal void Position(long positionMs) {
            var lrc = result.Lines;
            // With no timed lines, the text from the last Show stays as it is.
            if (lrc == null || lrc.Count == 0) return;
            int at = MusicLrc.CurrentIndex(lrc, positionMs);
            if (at == shownLine) return;
            shownLine = at;
            var (prevIndex, cur, nextIndex) = MusicAccent.Window(lrc.Count, at);
            Lines(prevIndex is int pi ? lrc[pi].Text : null, cur is int ci ? lrc[ci].Text : " ", nextIndex is int ni ? lrc[ni].Text : null);
        }
        internal void Level(double brightness) {
            if (result.Synced) now.Opacity = brightness;
        }
        void Lines(string? previous, string current, string? next) {
            before.Text = previous ?? " ";
            // Null or empty input becomes a single space, so none of the blocks is given an empty
            // string.
            now.Text = current.Length == 0 ? " " : current;
            after.Text = next ?? " ";
        }
    }
}
