/*
 * Renders one home-screen card bound through its DataContext to a CardRow, in one of three layouts
 * chosen by Kind: "continue", "wide" or "poster". Loading fetches the shared HomeMetrics resource
 * for sizes and, for posters, registers the tile with the enclosing HomeCanvas so badge refreshes
 * can reach it; unloading undoes both. Each DataContext change reruns Read, which fills text,
 * progress and rank digits, and Fit then sizes the frame. Artwork and the episode badge come from
 * HomeCanvas.CurrentSnapshotArtwork, which may return a row other than the bound one, and the
 * canvas can call UpdateSnapshotArtwork again later to repaint them.
 */
using System.Text.Json;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.BadgeNotifications;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI.ApplicationSettings;

namespace Norrevel.Windows.Dev;

// Tiles show the art of the current snapshot; continue-watching tiles show progress, and poster tiles for shows repaint their episode badge.
public sealed class HomeTile : UserControl {
    readonly StackPanel panel; readonly Border frame; readonly Grid artwork; readonly PosterImage image; readonly TextBlock title, metadata, number; readonly Border badge; readonly ProgressBar progress; readonly TextBlock remaining; readonly Grid top, digits, shade; readonly ColumnDefinition rankColumn;
    HomeMetrics metrics; CardRow row; bool attached;
    /// <summary>
    /// artworkRow remembers whose art is bound so repeated snapshot updates skip rebinding the
    /// image; badgeHome is the HomeCanvas this poster registered with while loaded.
    /// </summary>
    EpisodeBadge episodeBadge; HomeCanvas badgeHome; CardRow artworkRow;
    public string Kind { get; set; }
    /// <summary>
    /// Builds panel ⊃ top (digits in the rank column | frame ⊃ artwork ⊃ image and the number
    /// badge), then title, metadata, progress and remaining. The frame has the 8-pixel corner of
    /// every home tile; its size comes from Fit once the metrics are known, and the 16-pixel right
    /// margin is the gap to the next tile. Kind is set after construction (by the template), so
    /// the shadow that posters and continue tiles carry is added on load.
    /// </summary>
    public HomeTile() {
        image = new PosterImage { HomeCardArtwork = true };
        number = new TextBlock { FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Theme.AccentInk };
        badge = new Border { Child = number, Background = Theme.Accent, CornerRadius = new(4), Padding = new(6, 2, 6, 2), Margin = new(6),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed };
        artwork = new Grid { Children = { image, badge } };
        frame = new Border { Child = artwork, CornerRadius = new(8), Background = Theme.Surface };
        rankColumn = new ColumnDefinition { Width = new GridLength(0) };
        top = new Grid { ColumnDefinitions = { rankColumn, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } } };
        digits = new Grid { VerticalAlignment = VerticalAlignment.Bottom };
        top.Children.Add(digits);
        Grid.SetColumn(frame, 1); top.Children.Add(frame);
        title = new TextBlock { Foreground = Theme.Ink, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
        metadata = new TextBlock { FontSize = 12, Foreground = Theme.Sub, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
        progress = new ProgressBar { Height = 3, Minimum = 0, Maximum = 100, Foreground = Theme.Accent, Visibility = Visibility.Collapsed };
        remaining = new TextBlock { FontSize = 12, Foreground = Theme.Sub };
        panel = new StackPanel { Spacing = 4, Margin = new(0, 0, 16, 0), Children = { top, title, metadata, progress, remaining } };
        // The frame's shadow falls on this layer behind the panel; a shadow's receiver can't be an
        // ancestor of the element that casts it.
        shade = new Grid { Background = Theme.Bg };
        Content = new Grid { Children = { shade, panel } };
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }
    internal Border ArtworkFrame => frame;
    protected override AutomationPeer OnCreateAutomationPeer() => new HomeTileAutomationPeer(this, () => row?.Title ?? "");
    void Resize(object sender, System.ComponentModel.PropertyChangedEventArgs args) => Fit();
    void Read() {
        // A context that is not a CardRow, including null, only hides the badge; the previous row
        // and text stay as they were.
        if (DataContext is not CardRow item) { episodeBadge?.Show(null); return; }
        row = item;
        UpdateSnapshotArtwork(item);
        title.Text = item.Title;
        title.FontSize = 14;
        // Continue tiles show the remaining text; other tiles fall back from Metadata to Year when
        // Metadata is empty.
        metadata.Text = Kind == "continue" ? item.Remaining : item.Metadata.Length > 0 ? item.Metadata : item.Year;
        metadata.Visibility = Visibility.Visible;
        remaining.Text = "";
        number.Text = item.RankText;
        badge.Visibility = Visibility.Collapsed;
        progress.Visibility = Kind == "continue" ? Visibility.Visible : Visibility.Collapsed;
        progress.Value = item.ProgressPercent;
        Fit();
        // Digits are rebuilt on every read, so a recycled tile never keeps the previous row's
        // numeral.
        digits.Children.Clear();
        // Ranked posters get an 84-wide rank column and a 198-high digit area; every other tile
        // collapses both to zero.
        rankColumn.Width = new GridLength(item.Rank > 0 && Kind == "poster" ? 84 : 0);
        digits.Height = (item.Rank > 0 && Kind == "poster" ? 198 : 0);
        if (item.Rank > 0 && Kind == "poster") {
            // The numeral is drawn five times: four copies in the rank line colour, shifted 2
            // pixels left, right, up and down, then one unshifted copy in the background colour on
            // top, which leaves a 2-pixel outline around a hollow digit.
            foreach (var offset in new (double x, double y)[] { (-2,0), (2,0), (0,-2), (0,2), (0,0) }) {
                digits.Children.Add(new TextBlock { Text = item.RankText, FontSize = 150, FontWeight = FontWeights.ExtraBold, Foreground = offset is (0,0) ? Theme.Bg : Theme.RankLine, Margin = new(offset.x, offset.y, 0, 0), VerticalAlignment = VerticalAlignment.Bottom });
            }
            // Matches the fixed ranked size in Fit: 132-wide art plus the 84-wide rank column
            // gives the 216-wide panel.
            frame.Width = 132; frame.Height = 198; panel.Width = 216;
        }
    }

    internal void UpdateSnapshotArtwork(CardRow item) {
        // Ignores calls for a row this tile no longer shows, so a late canvas update cannot paint
        // another row's art.
        if (row != item) return;
        var artworkOwner = HomeCanvas.CurrentSnapshotArtwork(item);
        // Memberships may resolve after the tile has already been snapshotted.
        UpdateEpisodeBadge(true);
        // The badge is refreshed before this check because its label can change even when the art
        // owner has not.
        if (artworkRow == artworkOwner) return;
        artworkRow = artworkOwner;
        // Wide tiles bind the owner's Art; other kinds bind the whole row.
        image.DataContext = Kind == "wide" ? artworkOwner.Art : artworkOwner;
    }

    internal void UpdateEpisodeBadge(bool enqueue) {
        var artworkOwner = row is null ? null : HomeCanvas.CurrentSnapshotArtwork(row);
        // Only poster tiles for show rows get a badge; anything else hides one that a recycled
        // tile might still display.
        if (Kind != "poster" || artworkOwner?.IsShow != true) {
            episodeBadge?.Show(null);
            return;
        }
        // The badge control is created on first need and then reused; with no registered canvas or
        // no Badges, Show receives null.
        if (episodeBadge is null) { episodeBadge = new EpisodeBadge(); artwork.Children.Add(episodeBadge); }
        episodeBadge.Show(badgeHome?.Badges?.Label(artworkOwner, enqueue));
    }

    /// <summary>
    /// Does nothing until OnLoaded has read the metrics. Ranked posters keep the fixed 216-wide
    /// layout; other tiles take width and height from the metrics entry for their Kind, with any
    /// Kind other than continue or wide sized as a poster.
    /// </summary>
    void Fit() { if (metrics is null) return; var width = Kind == "continue" ? metrics.ContinueWidth : Kind == "wide" ? metrics.WideWidth : metrics.PosterWidth;
        if (row?.Rank > 0 && Kind == "poster") { panel.Width = 216; frame.Width = 132; frame.Height = 198; return; }
        panel.Width = width; frame.Width = width; frame.Height = Kind == "continue" ? metrics.ContinueHeight : Kind == "wide" ? metrics.WideHeight : metrics.PosterHeight; }
    internal object StyleEvidence => new {
        kind = Kind,
        width = frame.ActualWidth,
        height = frame.ActualHeight,
        poster_source = row is not null && ReferenceEquals(image.DataContext, row),
        title_size = title.FontSize,
        progress = progress.Visibility == Visibility.Visible,
        column_width = ActualWidth,
        radius = frame.CornerRadius.TopLeft,
        shadow = frame.Shadow is not null
    };
    /// <summary>
    /// True only when a row is bound, the title is non-empty, and both frame and panel have been
    /// laid out larger than 20 pixels.
    /// </summary>
    internal bool TitleShown => row is not null && title.Text.Length > 0 && frame.ActualHeight > 20 && panel.ActualWidth > 20;

    void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args) => Read();

    void OnLoaded(object sender, RoutedEventArgs args) {
        metrics = (HomeMetrics)Application.Current.Resources["HomeMetrics"];
        if (Kind != "wide" && frame.Shadow is null) Theme.PosterShadow(frame, shade);
        // The attached flag prevents a second subscription when the tile is loaded again after an
        // unload.
        if (!attached) { metrics.PropertyChanged += Resize; attached = true; }
        if (Kind == "poster") {
            // Walks up to the nearest HomeCanvas; a poster outside one never gets badgeHome, so
            // its badge label stays null.
            for (var parent = VisualTreeHelper.GetParent(this); parent is not null; parent = VisualTreeHelper.GetParent(parent)) {
                if (parent is HomeCanvas home) { badgeHome = home; home.BadgeTiles.Add(this); break; }
            }
        }
        // Read runs again because metrics and badgeHome were not yet available when the
        // DataContext first arrived.
        Read();
        Fit();
    }

    void OnUnloaded(object sender, RoutedEventArgs args) {
        // Unregistering stops the canvas from pushing badge updates to an unloaded tile;
        // unsubscribing below keeps the shared metrics from holding the tile alive.
        badgeHome?.BadgeTiles.Remove(this);
        badgeHome = null;
        episodeBadge?.Show(null);
        if (attached) { metrics.PropertyChanged -= Resize; attached = false; }
    } }
