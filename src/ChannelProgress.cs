/*
 * A 2-pixel bar whose accent fill covers Value percent of the grid's width, recomputed both when
 * Value changes and when the grid resizes.
 */
namespace Norrevel.Windows.Dev;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

internal sealed class ChannelProgress : Grid {
    private double value;

    internal double Value {
        get => value;
        set {
            // Clamped, so 150 draws a full bar and -5 an empty one.
            this.value = Math.Clamp(value, 0, 100);
            fill.Width = ActualWidth * this.value / 100;
        }
    }

    private readonly Border fill = new() { Background = Theme.Accent, HorizontalAlignment = HorizontalAlignment.Left };

    internal ChannelProgress() {
        Height = 2;
        MinHeight = 0;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Background = Theme.B(0x1FFFFFFF);
        Children.Add(fill);
        // Needed because ActualWidth is zero before layout, so a Value set early would otherwise
        // leave the fill at zero width.
        SizeChanged += (_, _) => fill.Width = ActualWidth * value / 100;
    }
}
