/*
 * A person page built in code, in two layouts. Show, or ShowActor followed by ShowActorCards,
 * appends to one scrolling StackPanel. That panel gets a header with a round portrait, name,
 * optional subtitle and biography, then a fixed-height poster grid and, for Show, a list of every
 * credit from the tmdb object. ShowLocalPerson instead swaps the control's Content for a Grid with
 * a fixed header and a templated LeanGridView, which ShowLocalWorks fills afterwards. Opening a
 * work records the clicked element, and in the scroll layout the scroll offset, before calling
 * OpenWork, so RestoreFocus can return to them.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI.Text;

namespace Norrevel.Windows.Dev;

internal sealed class PersonCanvas : UserControl
{
    internal readonly Button Back;
    internal readonly Button PersonFavoriteButton;
    internal readonly TextBlock Status;
    /// <summary>
    /// When null, clicks on works do nothing.
    /// </summary>
    internal Func<CardRow, Task>? OpenWork;
    readonly StackPanel content;
    readonly ScrollViewer scroll;
    /// <summary>
    /// Set when a work is opened; RestoreFocus falls back to Back while it is null.
    /// </summary>
    Control? returnFocus;
    /// <summary>
    /// returnOffset is saved only by poster clicks in AddPosters; actorWidth and actorScale keep
    /// ShowActor's sizes for the later ShowActorCards call.
    /// </summary>
    double returnOffset, actorWidth;
    int actorScale;
    /// <summary>
    /// Only used by ShowLocalPerson, which makes it the control's Content.
    /// </summary>
    readonly Grid vaultLayout;
    /// <summary>
    /// Stays null until ShowLocalPerson creates it, so ShowLocalWorks must come after that call.
    /// </summary>
    LeanGridView? vaultWorks;

    internal PersonCanvas()
    {
        Back = new() { Content = "‹ 돌아가기", HorizontalAlignment = HorizontalAlignment.Left };
        PersonFavoriteButton = new() { Content = "찜", Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left };
        Status = Label("인물 정보를 불러오고 있습니다…", 14);
        // Same side and top margins as the header in ShowLocalPerson.
        content = new() { Spacing = 24, Margin = new(48, 104, 48, 48) };
        scroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = content };
        vaultLayout = new() { Background = Theme.Bg };
        Background = Theme.Bg;
        Content = new Border { Background = Theme.Bg, Child = scroll };
        content.Children.Add(Back);
        content.Children.Add(Status);
    }

    /// <summary>
    /// Every label wraps and ends in an ellipsis; callers set MaxLines where one line or a few
    /// lines are wanted.
    /// </summary>
    static TextBlock Label(string text, double size) => new()
    {
        Text = text, FontSize = size, Foreground = Theme.Ink, FontFamily = Theme.Font,
        TextWrapping = TextWrapping.Wrap,
        TextTrimming = TextTrimming.CharacterEllipsis
    };

    /// <summary>
    /// Keeps only non-empty string elements, so ["Actor", 3, ""] gives ["Actor"].
    /// </summary>
    static string[] Labels(System.Text.Json.JsonElement value, string key) => DetailWire.Array(value, key)
        .Where(x => x.ValueKind == System.Text.Json.JsonValueKind.String)
        .Select(x => x.GetString()!)
        .Where(x => x.Length > 0)
        .ToArray();

    /// <summary>
    /// Only shows the message; anything already added to the page stays.
    /// </summary>
    internal void Fail(string message) { Status.Text = message; Status.Visibility = Visibility.Visible; }

    /// <summary>
    /// GetProperty throws when "person" is missing; the biography and the full list need "tmdb" to
    /// be an object.
    /// </summary>
    internal void Show(System.Text.Json.JsonElement data, CardRow source, double width, int scale, CardRow[] extra)
    {
        Status.Text = "";
        Status.Visibility = Visibility.Collapsed;
        var person = data.GetProperty("person");
        var name = DetailWire.String(person, "name");
        var profile = CatalogRules.String(person, "profile_path");
        var hasTmdb = data.TryGetProperty("tmdb", out var tmdb) && tmdb.ValueKind == System.Text.Json.JsonValueKind.Object;
        AddHeader(name, profile, source, hasTmdb ? DetailWire.String(tmdb, "biography").Trim() : "");
        content.Children.Add(Label("볼 수 있는 출연작", 23));
        // Local credits come before extra, so on a repeated origin, view and item the credit's
        // card is kept.
        var cards = Credits(data, source).Concat(extra).GroupBy(x => (x.Images.Origin, x.ViewId, x.ItemId)).Select(x => x.First()).ToArray();
        if (cards.Length == 0) content.Children.Add(Label("현재 볼 수 있는 출연작이 없습니다.", 14));
        else AddPosters(cards, width, scale);
        if (hasTmdb) ShowFilms(tmdb);
    }

    /// <summary>
    /// Each card copies source and overrides the work fields, and Year carries the role labels,
    /// e.g. ["Director", "Writer"] becomes "Director / Writer". The representative metadata id wins
    /// over metadata_item_id, and cards without a positive view id or metadata id are dropped,
    /// while ItemId may stay 0.
    /// </summary>
    internal static CardRow[] Credits(System.Text.Json.JsonElement data, CardRow source) => DetailWire.Array(data, "local_credits")
        .Select(credit => source with
        {
            Title = DetailWire.String(credit, "title"),
            Year = string.Join(" / ", Labels(credit, "role_labels")),
            Poster = CatalogRules.String(credit, "poster"),
            Landscape = null,
            ViewId = DetailWire.Number(credit, "library_view_id") ?? 0,
            ItemId = DetailWire.Number(credit, "view_item_id") ?? 0,
            MetadataId = DetailWire.Number(credit, "representative_metadata_item_id") ?? DetailWire.Number(credit, "metadata_item_id") ?? 0
        })
        .Where(card => card.ViewId > 0 && card.MetadataId > 0)
        .ToArray();

    void ShowFilms(System.Text.Json.JsonElement tmdb)
    {
        if (tmdb.ValueKind != System.Text.Json.JsonValueKind.Object) return;
        // Cast comes first, so a film in both cast and crew keeps its cast entry. The descending
        // ordinal sort puts entries with an empty release_date last.
        var films = DetailWire.Array(tmdb, "cast").Concat(DetailWire.Array(tmdb, "crew"))
            .GroupBy(f => DetailWire.String(f, "media_type") + ":" + DetailWire.Number(f, "tmdb_id"))
            .Select(g => g.First())
            .OrderByDescending(f => DetailWire.String(f, "release_date"), StringComparer.Ordinal)
            .ToArray();
        if (films.Length == 0) return;
        content.Children.Add(Label("전체 출연작", 23));
        LeanListView? list = null;
        // Appends films from start up to end and sizes the list to 34 per row shown, because its
        // own scrolling is turned off and all rows must fit in the outer scroll.
        void Add(int start, int end)
        {
            foreach (var film in films.Skip(start).Take(end - start))
            {
                var year = DetailWire.String(film, "release_date");
                var title = DetailWire.String(film, "title");
                var role = DetailWire.String(film, "character");
                // Crew entries have no character, so their job is shown instead.
                if (role.Length == 0) role = DetailWire.String(film, "job");
                // Empty parts are left out, so a film with no role reads "year · title".
                var text = Label(string.Join(" · ", new[] { year, title, role }.Where(x => x.Length > 0)), 14);
                text.MaxLines = 1;
                list!.Items.Add(new ListViewItem { Content = text, Height = 34, Padding = new(0) });
            }
            list!.Height = Math.Min(end, films.Length) * 34;
        }
        list = new() { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = false, IsHitTestVisible = false };
        ScrollViewer.SetVerticalScrollMode(list, ScrollMode.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // Only the first 30 rows are built; the button adds the rest and grows the height to all
        // rows.
        Add(0, Math.Min(30, films.Length));
        content.Children.Add(list);
        if (films.Length > 30)
        {
            var all = new Button { Content = "모두 보기 (" + films.Length + "편)", HorizontalAlignment = HorizontalAlignment.Left };
            all.Click += (_, _) => { Add(30, films.Length); all.Visibility = Visibility.Collapsed; };
            content.Children.Add(all);
        }
    }

    void AddHeader(string name, string picture, CardRow source, string biography, string subtitle = "")
    {
        // With no picture, the first letter of the name is shown, or "?" for an empty name.
        var portrait = new Border
        {
            Width = 120, Height = 120, CornerRadius = new(60), Background = Theme.Surface2,
            VerticalAlignment = VerticalAlignment.Top,
            Child = string.IsNullOrWhiteSpace(picture) ? new TextBlock
            {
                Text = name.Length == 0 ? "?" : name[..1], FontSize = 36,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            } : new PosterImage { DataContext = source with { Title = name, Poster = PersonPhotos.Path(source.Images.Origin, picture), Landscape = null } }
        };
        // A composition clip of the same 120 circle is set on the border's visual, so the portrait
        // is also cut to a circle at that level.
        var visual = ElementCompositionPreview.GetElementVisual(portrait);
        var circle = visual.Compositor.CreateRoundedRectangleGeometry();
        circle.Size = new(120, 120);
        circle.CornerRadius = new(60, 60);
        visual.Clip = visual.Compositor.CreateGeometricClip(circle);
        var row = new Grid { ColumnSpacing = 24 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(portrait);
        var details = new StackPanel { Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
        details.Children.Add(Label(name, 32));
        if (subtitle.Length > 0)
        {
            var role = Label(subtitle, 14);
            role.Foreground = Theme.Mute;
            details.Children.Add(role);
        }
        if (biography.Length > 0)
        {
            var text = Label(biography, 14);
            text.MaxLines = 3;
            text.MaxWidth = 1000;
            text.HorizontalAlignment = HorizontalAlignment.Left;
            details.Children.Add(text);
        }
        details.Children.Add(PersonFavoriteButton);
        Grid.SetColumn(details, 1);
        row.Children.Add(details);
        content.Children.Add(row);
    }

    internal void RestoreFocus()
    {
        // Scrolls back to the saved offset without animation, then focuses the last opened work or
        // Back.
        scroll.ChangeView(null, returnOffset, null, true);
        (returnFocus ?? Back).Focus(FocusState.Programmatic);
    }

    internal void ShowActor(MetadataItem item, CardRow source, double width, int scale)
    {
        actorWidth = width;
        actorScale = scale;
        // Status is removed and added again so it sits below the new header.
        content.Children.Remove(Status);
        AddHeader(item.Title, PersonPhotos.Path(source.Images.Origin, item.Image), source, "", "출연작 모아보기 (모든 서버/라이브러리)");
        Status.Text = "모든 서버에서 출연작을 찾고 있습니다…";
        Status.Visibility = Visibility.Visible;
        content.Children.Add(Status);
    }
    internal void ShowActorCards(CardRow[] cards, int failed)
    {
        Status.Visibility = Visibility.Collapsed;
        // The heading is large when it shows a count and small when it says nothing is available.
        content.Children.Add(Label(cards.Length == 0 ? "현재 볼 수 있는 출연작이 없습니다." : "볼 수 있는 출연작 " + cards.Length + "편", cards.Length == 0 ? 14 : 23));
        if (cards.Length > 0) AddPosters(cards, actorWidth, actorScale);
        // failed is a count of libraries, shown as a muted note after the posters.
        if (failed > 0)
        {
            var note = Label("라이브러리 " + failed + "곳은 응답이 없어 빠졌습니다.", 13);
            note.Foreground = Theme.Mute;
            content.Children.Add(note);
        }
    }

    void AddPosters(CardRow[] cards, double width, int scale)
    {
        // Example: width 1000 gives 904 available; if PosterSizing.Width(scale) is 160, each
        // column takes 180, so 5 columns, itemWidth floor(904/5)-20 = 160, itemHeight 160*1.5+90 =
        // 330, and 12 cards need ceil(12/5) = 3 rows, a height of 990. Available never drops below
        // 180.
        var available = Math.Max(180, width - 96);
        var columns = Math.Max(1, (int)Math.Floor(available / (PosterSizing.Width(scale) + 20)));
        var itemWidth = Math.Max(24, Math.Floor(available / columns) - 20);
        var itemHeight = itemWidth * 1.5 + 90;
        // The grid gets the full height of its rows because its scrolling is turned off below.
        var posters = new LeanGridView { IsItemClickEnabled = false, SelectionMode = ListViewSelectionMode.None, Height = Math.Ceiling((double)cards.Length / columns) * itemHeight };
        // Invariant culture keeps the numbers in the XAML text with a dot as decimal separator;
        // ItemWidth adds back the 10 + 10 side margin of each stack.
        posters.ItemsPanel = (ItemsPanelTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><ItemsWrapGrid Orientation='Horizontal' ItemWidth='{0}' ItemHeight='{1}' MaximumRowsOrColumns='{2}'/></ItemsPanelTemplate>",
            itemWidth + 20, itemHeight, columns));
        ScrollViewer.SetVerticalScrollMode(posters, ScrollMode.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(posters, ScrollBarVisibility.Disabled);
        foreach (var card in cards)
        {
            var stack = new StackPanel { Width = itemWidth, Margin = new(10, 0, 10, 28), Spacing = 8 };
            var frame = new Border { Height = itemWidth * 1.5, Background = Theme.Surface, CornerRadius = new(8), Child = new PosterImage { DataContext = card } };
            stack.Children.Add(frame);
            var title = Label(card.Title, 14);
            title.MaxLines = 1;
            stack.Children.Add(title);
            var year = Label(card.Year, 12);
            year.MaxLines = 1;
            year.Foreground = Theme.Mute;
            stack.Children.Add(year);
            var target = new PersonTarget(true) { Content = stack, Tag = card };
            // The target and the scroll offset are saved before OpenWork runs, so RestoreFocus can
            // return here.
            target.Click += async (_, _) =>
            {
                if (OpenWork == null) return;
                returnFocus = target;
                returnOffset = scroll.VerticalOffset;
                await OpenWork(card);
            };
            // For credit cards Year holds the role labels, so those are read out after the title.
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(target, card.Title + " " + card.Year);
            CardInteraction.Attach(target, frame);
            posters.Items.Add(target);
        }
        content.Children.Add(posters);
    }

    /// <summary>
    /// Moves Back and Status out of the scroll layout into a new header and replaces Content with
    /// vaultLayout. The poster width is computed as in AddPosters, with 112 taken from the width
    /// instead of 96.
    /// </summary>
    internal void ShowLocalPerson(CardRow portrait, string name, string subtitle, double width, int scale)
    {
        var header = new StackPanel { Spacing = 16, Margin = new(48, 104, 48, 12) };
        content.Children.Remove(Back);
        content.Children.Remove(Status);
        header.Children.Add(Back);
        var identity = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
        identity.Children.Add(Portrait(portrait, 120));
        var details = new StackPanel { Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
        details.Children.Add(Label(name, 32));
        details.Children.Add(Label(subtitle, 14));
        details.Children.Add(PersonFavoriteButton);
        identity.Children.Add(details);
        header.Children.Add(identity);
        Status.Text = "출연작을 불러오고 있습니다…";
        header.Children.Add(Status);
        vaultLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        vaultLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        vaultLayout.Children.Add(header);
        var available = Math.Max(180, width - 112);
        var columns = Math.Max(1, (int)Math.Floor(available / (PosterSizing.Width(scale) + 20)));
        var itemWidth = Math.Max(24, Math.Floor(available / columns) - 20);
        // The CollectionMetrics application resource is changed in place, so the card size set
        // here applies wherever that resource is used.
        var metrics = (PosterMetrics)Application.Current.Resources["CollectionMetrics"];
        metrics.CardWidth = itemWidth;
        metrics.CardHeight = itemWidth * 1.5;
        vaultWorks = new LeanGridView
        {
            Margin = new(48, 0, 48, 24),
            SelectionMode = ListViewSelectionMode.None,
            IsItemClickEnabled = true,
            ItemTemplate = (DataTemplate)Application.Current.Resources["CollectionPosterCard"]
        };
        vaultWorks.ItemClick += async (_, e) =>
        {
            if (e.ClickedItem is CardRow card && OpenWork != null)
            {
                // Only the clicked container is recorded here; returnOffset stays as it was.
                returnFocus = vaultWorks.ContainerFromItem(card) as Control;
                await OpenWork(card);
            }
        };
        Grid.SetRow(vaultWorks, 1);
        vaultLayout.Children.Add(vaultWorks);
        Content = vaultLayout;
        Back.Focus(FocusState.Programmatic);
    }

    internal void ShowLocalWorks(CardRow[] cards)
    {
        // Status stays visible in the header and then shows the count or the no-works message.
        Status.Text = cards.Length != 0 ? "출연작 " + cards.Length + "편" : "현재 볼 수 있는 출연작이 없습니다.";
        foreach (var card in cards) vaultWorks!.Items.Add(card);
    }

    internal static Border Portrait(CardRow row, float size)
    {
        var frame = new Border { Width = size, Height = size, CornerRadius = new(size / 2), Background = Theme.Surface2 };
        // A null Poster shows the title's first letter at a third of the size, or "?" when the
        // title is empty.
        frame.Child = row.Poster != null ? new PosterImage { DataContext = row } : new TextBlock
        {
            Text = row.Title.Length > 0 ? row.Title[..1] : "?", FontSize = size / 3,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        var visual = ElementCompositionPreview.GetElementVisual(frame);
        var circle = visual.Compositor.CreateRoundedRectangleGeometry();
        circle.Size = new(size, size);
        circle.CornerRadius = new(size / 2, size / 2);
        visual.Clip = visual.Compositor.CreateGeometricClip(circle);
        return frame;
    }
}
