/*
 * builds the home-screen tiles. MusicBigTile lays out a rounded button with a diagonal colour
 * wash, an icon row on top and a title and subtitle at the bottom, and Set fills them. the two
 * subclasses put their own picture in the art slot on the right. the favorites tile holds four
 * covers that Covers fills in order. the radio tile shows a cover in front of a turning record:
 * Show feeds both the cover and the record's label, and Spin starts, pauses and resumes the turn.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage.Streams;
using Windows.UI;

namespace Norrevel.Windows.Dev;

// front door entry. two of them, the same shape: a color washed tile with the
// collection name on the color, and 160px of art holding its corner.
internal class MusicBigTile : Button
{
  internal const double TileHeight = 200;
  internal const double Art = 160;

  /// <summary>
  /// the two ends of the wash. Set recolours these stops in place, so the brush built in the
  /// constructor never has to be replaced.
  /// </summary>
  private readonly GradientStop strong = new() { Offset = 0 };
  private readonly GradientStop weak = new() { Offset = 1 };
  private readonly FontIcon icon;
  private readonly TextBlock title = new()
  {
    FontSize = 22, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
    Foreground = Theme.Ink, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1
  };
  private readonly TextBlock line = new()
  {
    FontSize = 13, Foreground = Theme.Ink, Opacity = 0.75,
    TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1
  };

  // a row beside the icon that subclasses may fill
  internal readonly StackPanel Corner = new() { Orientation = Orientation.Horizontal, Spacing = 4,
    VerticalAlignment = VerticalAlignment.Center };

  // the subclasses set their own picture in this slot
  protected readonly Grid ArtSlot = new() { VerticalAlignment = VerticalAlignment.Center,
    HorizontalAlignment = HorizontalAlignment.Right };

  internal MusicBigTile(string glyph, Action click)
  {
    Template = Theme.PlainButtonTemplate;
    Background = Theme.Surface2;
    BorderThickness = new Thickness(0);
    Padding = new Thickness(0);
    CornerRadius = new CornerRadius(16);
    Height = TileHeight;
    HorizontalAlignment = HorizontalAlignment.Stretch;
    HorizontalContentAlignment = HorizontalAlignment.Stretch;

    icon = MusicLists.Glyph(glyph, 26);
    var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Top };
    top.Children.Add(icon);
    top.Children.Add(Corner);

    var info = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Spacing = 2 };
    info.Children.Add(title);
    info.Children.Add(line);

    // top and info share one cell, and their top and bottom alignments pin the icon row to the top
    // and the text to the bottom.
    var ground = new Grid();
    ground.Children.Add(top);
    ground.Children.Add(info);

    var surface = new Grid
    {
      Padding = new Thickness(24, 20, 20, 20),
      ColumnSpacing = 20,
      Background = new LinearGradientBrush
      {
        StartPoint = new global::Windows.Foundation.Point(0, 0),
        EndPoint = new global::Windows.Foundation.Point(1, 1),
        GradientStops = { strong, weak }
      }
    };
    // the text takes the star column and the art slot sizes to its content in the auto column on
    // the right.
    surface.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    surface.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    surface.Children.Add(ground);
    Grid.SetColumn(ArtSlot, 1);
    surface.Children.Add(ArtSlot);

    Content = new Border
    {
      CornerRadius = new CornerRadius(16), Height = TileHeight, Child = surface
    };
    Click += (_, _) => click();
  }

  /// <summary>
  /// may be called again at any time. it washes the gradient from 0.42 down to 0.10 alpha through
  /// MusicAccent.Alpha, tints the icon in the full colour, and also uses the title as the tile's
  /// automation name.
  /// </summary>
  internal void Set(Color color, string titleText, string lineText)
  {
    strong.Color = MusicAccent.Alpha(color, 0.42);
    weak.Color = MusicAccent.Alpha(color, 0.10);
    icon.Foreground = new SolidColorBrush(color);
    title.Text = titleText;
    line.Text = lineText;
    Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, titleText);
  }
}

// the four newest adds, two by two covers
internal sealed class MusicFavoritesBigTile : MusicBigTile
{
  private readonly MusicCover[] covers = new MusicCover[4];

  internal MusicFavoritesBigTile(string glyph, Action click) : base(glyph, click)
  {
    var grid = new Grid { RowSpacing = 4, ColumnSpacing = 4 };
    for (var i = 0; i < 2; i++)
    {
      grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    }
    for (var i = 0; i < covers.Length; i++)
    {
      // each cover is (160 - 4) / 2 = 78 wide, so two of them plus the 4 spacing fill the 160 art
      // width. each one is decoded at 160 pixels with corner 8.
      covers[i] = new MusicCover((Art - 4) / 2, 160, 8);
      // i / 2 and i % 2 fill the grid row by row, so index 3 lands in row 1, column 1.
      Grid.SetRow(covers[i], i / 2);
      Grid.SetColumn(covers[i], i % 2);
      grid.Children.Add(covers[i]);
    }
    ArtSlot.Children.Add(grid);
  }

  // the newest first, up to four. the slots left over are cleared
  internal void Covers(IReadOnlyList<(HttpClient client, long viewId, string thumb)> shown)
  {
    // with fewer than four entries, the leftover slots get a null client and fall back to their
    // placeholder. entries past the fourth are ignored.
    for (var i = 0; i < covers.Length; i++)
      if (i < shown.Count) covers[i].Show(shown[i].client, shown[i].viewId, shown[i].thumb);
      else covers[i].Show(null, 0, null);
  }
}

// a 160 point record turning behind the cover, the same art pressed into its
// center as the label, with rings around it
internal sealed class MusicRadioBigTile : MusicBigTile
{
  private readonly MusicCover cover = new(Art, 320, 10);
  /// <summary>
  /// 160 * 0.36 = 57.6 wide with corner 28.8, half its width, so the label draws as a circle.
  /// </summary>
  private readonly MusicCover label = new(Art * 0.36, 128, Art * 0.18);
  private readonly Storyboard spin = new();
  /// <summary>
  /// the last requested state, so Spin ignores repeated calls.
  /// </summary>
  private bool spinning;

  internal MusicRadioBigTile(string glyph, Action click) : base(glyph, click)
  {
    // 240 wide. the record sits on the right, from 80 to 240. the cover is added after it on the
    // left, from 0 to 160, and so covers the record's left half.
    var face = new Grid { Width = 240, Height = Art };
    var rim = new Grid { Width = Art, Height = Art, HorizontalAlignment = HorizontalAlignment.Right,
      IsHitTestVisible = false };
    rim.Children.Add(new Ellipse { Fill = Theme.Black });
    for (var i = 0; i < 5; i++)
    {
      // five rings, each 0.09 of the art smaller than the last, from 160 * 0.92 = 147.2 down to
      // 160 * 0.56 = 89.6, with strokes alternating between two alpha levels.
      var d = Art * (0.92 - i * 0.09);
      rim.Children.Add(new Ellipse
      {
        Width = d, Height = d,
        Stroke = new SolidColorBrush(MusicAccent.Alpha(Theme.C(0xFFF4F1EC), i % 2 == 0 ? 0.14 : 0.07)),
        StrokeThickness = 1
      });
    }
    // the label sits on the hole at the center
    label.HorizontalAlignment = HorizontalAlignment.Center;
    label.VerticalAlignment = VerticalAlignment.Center;
    rim.Children.Add(label);
    // the turn pivots on the record's center at 80, 80, and the label and rings turn with it.
    var rotate = new RotateTransform { CenterX = Art / 2, CenterY = Art / 2 };
    rim.RenderTransform = rotate;
    face.Children.Add(rim);
    cover.HorizontalAlignment = HorizontalAlignment.Left;
    face.Children.Add(cover);
    ArtSlot.Children.Add(face);
    var turn = new DoubleAnimation { From = 0, To = 360, Duration = new Duration(TimeSpan.FromSeconds(8)),
      RepeatBehavior = RepeatBehavior.Forever };
    Storyboard.SetTarget(turn, rotate);
    Storyboard.SetTargetProperty(turn, "Angle");
    spin.Children.Add(turn);
  }

  internal void Show(HttpClient client, long viewId, string thumb)
  {
    cover.Show(client, viewId, thumb);
    label.Show(client, viewId, thumb);
  }

  internal void Spin(bool on)
  {
    if (on == spinning) return;
    spinning = on;
    // turning off pauses rather than stops, so the record keeps its angle for the next resume.
    if (!on) { spin.Pause(); return; }
    // a stopped storyboard has to be begun again, a paused one resumes
    if (spin.GetCurrentState() == ClockState.Stopped) spin.Begin();
    else spin.Resume();
  }
}
