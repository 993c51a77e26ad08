/*
 * The brand mark: the eight-ray logo drawn in a 48-unit canvas and scaled to 28 pixels, next to
 * the wordmark whose middle letter takes the accent colour. The top bar and the login screen
 * each get their own copy, since a XAML element can have only one parent.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Norrevel.Windows.Dev;

internal static class BrandMark
{
    internal static StackPanel Create()
    {
        var brand = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        var ribbon = new Canvas { Width = 48, Height = 48 };
        // Flat x,y pairs give seven points per polygon, in the 48-unit canvas space.
        double[] rays = [22.3, 17.2, 19.4, 5.2, 21.9, 2.6, 24, 5.6, 26.1, 2.6, 28.6, 5.2, 25.7, 17.2];
        // Eight copies at 45-degree steps make 8 × 45 = 360, a full turn around the canvas centre
        // (24,24).
        for (var index = 0; index < 8; index++)
        {
            var ray = new Polygon { Fill = Theme.Accent };
            ray.RenderTransform = new RotateTransform { Angle = index * 45, CenterX = 24, CenterY = 24 };
            for (var point = 0; point < rays.Length; point += 2) ray.Points.Add(new(rays[point], rays[point + 1]));
            ribbon.Children.Add(ray);
        }
        var center = new Ellipse { Width = 8.8, Height = 8.8, Fill = Theme.BrandCenter };
        // 19.6 + 8.8 / 2 = 24, so the ellipse is centred where the rays rotate.
        Canvas.SetLeft(center, 19.6);
        Canvas.SetTop(center, 19.6);
        ribbon.Children.Add(center);
        // The Viewbox scales the 48-unit canvas down to 28 pixels, so the coordinates above never
        // need to change with the displayed size.
        var logo = new Viewbox { Width = 28, Height = 28, Child = ribbon };
        AutomationProperties.SetName(logo, "NORREVEL 로고");
        brand.Children.Add(logo);
        // The three runs let only the middle letter take the accent colour.
        var wordmark = new TextBlock { FontSize = 20, FontWeight = FontWeights.Bold, CharacterSpacing = 136, Foreground = Theme.Ink, VerticalAlignment = VerticalAlignment.Center };
        wordmark.Inlines.Add(new Run { Text = "SI" });
        wordmark.Inlines.Add(new Run { Text = "K", Foreground = Theme.Accent });
        wordmark.Inlines.Add(new Run { Text = "ON" });
        brand.Children.Add(wordmark);
        return brand;
    }
}
