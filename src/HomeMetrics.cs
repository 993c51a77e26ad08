/*
 * Derives artwork sizes from the pane width passed to Fit and raises change notifications so that
 * bound tiles resize.
 */
using System.ComponentModel;

namespace Norrevel.Windows.Dev;

// Artwork size follows the measured pane.
public sealed class HomeMetrics : INotifyPropertyChanged
{
    private double width = 900;
    /// <summary>
    /// Fits three posters after a 28 allowance, then clamps. At the initial 900, (900-28)/3 is
    /// about 290.7, so 168 applies.
    /// </summary>
    public double PosterWidth => Math.Clamp((width - 28) / 3, 104, 168);
    public double PosterHeight => PosterWidth * 1.5;
    public double WideWidth => 280;
    public double WideHeight => 158;
    public double ContinueWidth => PosterWidth;
    public double ContinueHeight => PosterHeight;
    public event PropertyChangedEventHandler? PropertyChanged;

    internal void Fit(double value)
    {
        // Subtracts 56 and floors at 360, so 1200 becomes 1144. Changes under 1 are dropped, which
        // avoids re-raising every size during small resizes.
        value = Math.Max(360, value - 56);
        if (Math.Abs(value - width) < 1) return;
        width = value;
        foreach (var name in new[] { nameof(PosterWidth), nameof(PosterHeight), nameof(WideWidth), nameof(WideHeight), nameof(ContinueWidth), nameof(ContinueHeight) })
            PropertyChanged?.Invoke(this, new(name));
    }
}
