/*
 * Shows album art in a square of the given size, either as one large cover or as a 2×2 grid of
 * four smaller covers. Both layers are built once in the constructor and stacked in the same cell.
 * Show switches which layer is visible, then loads covers into that layer.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

// 모자이크 표지(사진 PhotoMosaic) — 앨범 id 넷이 4분할(2×2)을 채우고, 부족할 때는
// 곡 표지 하나로 선다(사진 '사진이 부족할 때 카드는 자기 사진 하나를 크게 입는다').
internal sealed class MusicMosaic : Grid
{
    private readonly MusicCover whole;
    private readonly MusicCover[] parts = new MusicCover[4];
    private readonly Grid grid = new() { RowSpacing = 4, ColumnSpacing = 4 };
    internal MusicMosaic(double size)
    {
        Width = size; Height = size;
        CornerRadius = new CornerRadius(16);
        whole = new MusicCover(size, 440, 16, true);
        Children.Add(whole);
        for (var i = 0; i < 2; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        for (var i = 0; i < parts.Length; i++)
        {
            // Each part is sized so that two parts plus the 4 spacing fill the side exactly; for
            // size 240 that gives 118 + 4 + 118.
            parts[i] = new MusicCover((size - 4) / 2, 240, 4, true);
            // i / 2 and i % 2 map indexes 0 to 3 onto cells (0,0), (0,1), (1,0) and (1,1).
            SetRow(parts[i], i / 2);
            SetColumn(parts[i], i % 2);
            grid.Children.Add(parts[i]);
        }
        Children.Add(grid);
    }
    internal void Show(IReadOnlyList<(HttpClient http, long id, string path)> covers)
    {
        // Fewer than four covers selects the single-cover layer; when there are more than four,
        // only the first four are shown.
        var four = covers.Count >= parts.Length;
        grid.Visibility = four ? Visibility.Visible : Visibility.Collapsed;
        whole.Visibility = four ? Visibility.Collapsed : Visibility.Visible;
        if (!four)
        {
            if (covers.Count > 0) whole.Show(covers[0].http, covers[0].id, covers[0].path);
            else whole.Show(null, 0, null);
            return;
        }
        for (var i = 0; i < parts.Length; i++) parts[i].Show(covers[i].http, covers[i].id, covers[i].path);
    }
}
