/*
 * Builds the title detail page in code and exposes its buttons, grid and callback slots so an
 * owner can wire up loading and navigation. The usual order is this: SetLoading shows the card
 * while data arrives. Set then fills the hero, genre chips, extra tabs and related rails from the
 * document. SetSeasons adds season tabs, ChooseSeason followed by SetEpisodes fills the episode
 * grid, and SetVersions sets the version controls. Season tabs and extra tabs share one row and
 * one selection string, which is remembered per title key and replayed by RestoreTab. Episode and
 * bonus-video grids are resized whenever the control or a grid changes size.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.UI;

namespace Norrevel.Windows.Dev;

internal sealed class DetailCanvas : UserControl
{
    /// <summary>
    /// Only More gets a click handler here; the owner attaches handlers to the other buttons.
    /// </summary>
    internal readonly Button Back, Retry, More, Play, First;
    internal readonly GridView Episodes;
    internal readonly ComboBox Versions;
    internal readonly Button VaultItemButton;
    /// <summary>
    /// Invoked at the start of Set with the canvas, card and document; Clear hides VaultItemButton
    /// and resets its Tag.
    /// </summary>
    internal Action<DetailCanvas, CardRow, DetailDocument>? BindVaultItem;
    internal readonly TextBlock Status;
    internal readonly StackPanel SeasonButtons;
    /// <summary>
    /// Receives the outer scroll viewer's vertical offset on every view change.
    /// </summary>
    internal Action<double>? Scrolled;
    private readonly ScrollViewer scroll;
    private readonly StackPanel stack;
    private readonly Grid hero;
    private readonly PosterImage artwork;
    private readonly PosterImage poster;
    private readonly StackPanel heroCopy;
    private readonly TextBlock title, meta, summary, versionLabel;
    private readonly StackPanel tags, metadata, related;
    private readonly Grid tabContent;
    /// <summary>
    /// Maps a season Id to its tab button; its Count also gives SetSeasons the insertion index.
    /// </summary>
    private readonly Dictionary<long, Button> seasons = new();
    private readonly List<Button> extraTabs = new();
    /// <summary>
    /// Remembers the last selected tab id per title key (a season id as text, or "出" or "video");
    /// Clear never empties it, so it survives from one title to the next.
    /// </summary>
    private readonly Dictionary<string, string> memory = new();
    private readonly Dictionary<string, Action> tabActions = new();
    /// <summary>
    /// selected is the current tab id, restored is the value read from memory when Set ran, and key
    /// is the origin/view/item string that memory is indexed by.
    /// </summary>
    private string restored = "", key = "", selected = "";
    private bool series;
    /// <summary>
    /// Latest bonus-video grid; FitVideos does nothing while it is null.
    /// </summary>
    private GridView? videoGrid;
    internal SeasonRow? SelectedSeason;
    internal DetailDocument? Document;
    private CardRow? card; internal Func<SeasonRow, Task>? SelectSeason; internal Func<Task>? LoadMore;
    internal Func<MetadataItem, Task>? ActivateMetadata, ActivatePerson;
    internal Func<bool>? CanOpenVaultCast, CanOpenPublicCast;
    /// <summary>
    /// Shared factory for themed, wrapping text blocks of size n.
    /// </summary>
    private static TextBlock Label(string t, double n) => new() { Text = t, FontSize = n, Foreground = Theme.Ink, FontFamily = Theme.Font, TextWrapping = TextWrapping.Wrap };
    internal DetailCanvas()
    {
        Back = new() { Content = "‹ 돌아가기", Background = Theme.Clear, BorderThickness = new(0), FontSize = 14, Foreground = Theme.Sub, Template = Theme.PlainButtonTemplate, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new(48, 104, 0, 0), Padding = new(0), Height = 24 };
        Retry = new() { Content = "다시 시도", Visibility = Visibility.Collapsed };
        More = new() { Content = "회차 더 보기", Visibility = Visibility.Collapsed };
        Play = new() { Content = "▶ 1화 보기", Height = 48, MinWidth = 160, FontSize = 16, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Background = Theme.Ink, Foreground = Theme.PrimaryInk, CornerRadius = new(8) };
        First = new() { Content = "▶ 1화부터", Height = 48, MinWidth = 120, FontSize = 16, CornerRadius = new(8), Visibility = Visibility.Collapsed };
        Episodes = new LeanGridView { IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.None };
        Versions = new() { MinWidth = 180, MaxWidth = 420, Height = 48, Background = Theme.Glass, CornerRadius = new(8) };
        VaultItemButton = new() { Content = "찜", Height = 48, Visibility = Visibility.Collapsed };
        Status = Label("", 13);
        SeasonButtons = new() { Orientation = Orientation.Horizontal, Spacing = 24 };
        scroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        stack = new() { Spacing = 0 };
        hero = new() { Height = 600 };
        artwork = new();
        poster = new() { Width = 200, Height = 300, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new(48, 48, 0, 0) };
        heroCopy = new() { Spacing = 16, Margin = new(280, 160, 48, 32), VerticalAlignment = VerticalAlignment.Center };
        title = Label("", 52); meta = Label("", 13); summary = Label("", 16); versionLabel = Label("", 14);
        tags = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        metadata = new() { Spacing = 24, Margin = new(48, 24, 48, 36) };
        related = new() { Spacing = 16, Margin = new(48, 28, 48, 36) };
        tabContent = new() { Margin = new(48, 20, 48, 0) };
        Background = Theme.Bg;
        scroll.Content = stack; Content = scroll;
        // Lets the owner track the scroll offset.
        scroll.ViewChanged += (_, _) => Scrolled?.Invoke(scroll.VerticalOffset);
        hero.Children.Add(artwork);
        // The gradient layers sit above the artwork and are not hit-testable, so they never take
        // pointer input.
        hero.Children.Add(new Border { Background = Theme.DetailFade(), IsHitTestVisible = false });
        hero.Children.Add(new Border { Background = Theme.Fade(true), IsHitTestVisible = false });
        hero.Children.Add(new Border { Background = Theme.TopFade(), Height = 120, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false });
        // The surface border takes over the poster's margin and then the poster's own margin is
        // zeroed, so the offset is not applied twice.
        var posterSurface = new Border { Width = 200, Height = 300, CornerRadius = new(8), Background = Theme.Surface, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = poster.Margin, Child = poster };
        poster.Margin = new(0); hero.Children.Add(posterSurface); Theme.PosterShadow(posterSurface, artwork);
        // Clips the hero to its size so an artwork with a negative margin (-60 in low quality)
        // cannot draw outside it.
        hero.SizeChanged += (_, _) => hero.Clip = new RectangleGeometry { Rect = new(0, 0, hero.ActualWidth, hero.ActualHeight) };
        title.FontWeight = Microsoft.UI.Text.FontWeights.ExtraBold; title.MaxLines = 2; meta.Foreground = Theme.Sub; summary.Foreground = Theme.Sub; summary.MaxLines = 4; summary.MaxWidth = 720; summary.HorizontalAlignment = HorizontalAlignment.Left;
        hero.Children.Add(Back);
        heroCopy.Children.Add(title); heroCopy.Children.Add(meta); heroCopy.Children.Add(summary); heroCopy.Children.Add(tags);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        actions.Children.Add(Play); actions.Children.Add(First); actions.Children.Add(VaultItemButton); actions.Children.Add(Versions);
        versionLabel.VerticalAlignment = VerticalAlignment.Center; versionLabel.Foreground = Theme.Sub;
        actions.Children.Add(versionLabel);
        heroCopy.Children.Add(actions); heroCopy.Children.Add(Retry);
        hero.Children.Add(heroCopy);
        stack.Children.Add(hero);
        // Stack order is hero, tab row, status, tab content, then More and related rails; episodes
        // and metadata share tabContent's single cell and are swapped by visibility.
        SeasonButtons.Margin = new(48, 0, 48, 0); stack.Children.Add(SeasonButtons); stack.Children.Add(Status); stack.Children.Add(tabContent);
        Episodes.ItemTemplate = (DataTemplate)Application.Current.Resources["DetailEpisode"];
        Episodes.ItemContainerStyle = new(typeof(GridViewItem));
        Episodes.ItemContainerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        Episodes.ItemContainerStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Top));
        Episodes.ItemContainerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        // Episodes does not scroll on its own, so the outer viewer scrolls; this is why
        // FitEpisodes sets an explicit Height.
        ScrollViewer.SetVerticalScrollMode(Episodes, ScrollMode.Disabled); ScrollViewer.SetVerticalScrollBarVisibility(Episodes, ScrollBarVisibility.Disabled); tabContent.Children.Add(Episodes);
        tabContent.Children.Add(metadata);
        stack.Children.Add(More); stack.Children.Add(related);
        More.Click += async (_, _) => { if (LoadMore != null) await LoadMore(); };
        // Any resize of the control recomputes the episode and video layouts.
        SizeChanged += (_, _) => FitEpisodes();
        // Interaction is attached only to containers being realized, not to those going into the
        // recycle queue.
        Episodes.ContainerContentChanging += (_, e) => { if (!e.InRecycleQueue) CardInteraction.AttachContainer(e.ItemContainer); };
        Episodes.SizeChanged += (_, _) => FitEpisodes();
    }
    /// <summary>
    /// Chooses columns from window width (ActualWidth if XamlRoot is null) and sizes cells to a
    /// 16:9 image plus 112 of text. For example, a 1000-wide window gives 3 columns; a grid 904
    /// wide gives ItemWidth 301.33 and ItemHeight 281.33*9/16+112 = 270.25; 10 episodes need
    /// ceil(10/3) = 4 rows, so Height is 1081.
    /// </summary>
    private void FitEpisodes()
    {
        FitVideos();
        // Skipped until the wrap panel exists and the grid has a width, so the cells never get a
        // zero-based size.
        if (Episodes.ItemsPanelRoot is ItemsWrapGrid panel && Episodes.ActualWidth > 0) {
            var width = XamlRoot?.Size.Width ?? ActualWidth;
            int columns = width >= 1280 ? 4 : width >= 900 ? 3 : width >= 600 ? 2 : 1;
            panel.MaximumRowsOrColumns = columns;
            panel.ItemWidth = Math.Max(1, Episodes.ActualWidth / columns);
            panel.ItemHeight = (panel.ItemWidth - 20) * 9 / 16 + 112;
            Episodes.Height = Math.Ceiling(Episodes.Items.Count / (double)columns) * panel.ItemHeight;
        }
    }
    /// <summary>
    /// Clears the previous title first, then shows the card's title, poster and art. Art is flagged
    /// low quality when the card has no Landscape image.
    /// </summary>
    internal void SetLoading(CardRow value)
    {
        Clear(); Play.Visibility = Visibility.Visible; card = value; title.Text = value.Title; poster.DataContext = value;
        artwork.DataContext = value.Art; artwork.LowQuality = value.Landscape == null;
        Status.Text = "작품 정보를 불러오고 있습니다…";
    }
    /// <summary>
    /// Appends genre chips, extra tabs and related rails without removing earlier ones, so Clear
    /// (usually through SetLoading) must run first when the control is reused.
    /// </summary>
    internal void Set(DetailDocument doc, CardRow value, bool isSeries)
    {
        Document = doc; BindVaultItem?.Invoke(this, value, doc); card = value; series = isSeries;
        // For example origin "a", ViewId 3 and ItemId 7 give "a/3/7".
        key = value.Images.Origin + "/" + value.ViewId + "/" + value.ItemId;
        // restored is captured before any tab is shown, so the remembered tab is kept for
        // RestoreTab.
        selected = memory.GetValueOrDefault(key, ""); restored = selected;
        title.Text = doc.Title; meta.Text = doc.Meta; summary.Text = doc.Summary;
        poster.DataContext = value;
        // Without document art, the hero uses the card poster bled out at 45% opacity. With art,
        // the image starts a quarter of the current width from the left.
        var lowQuality = string.IsNullOrWhiteSpace(doc.Art);
        // A copy of the card whose Poster is the document art, falling back to the card poster,
        // with Landscape removed.
        artwork.LowQuality = lowQuality; artwork.DataContext = value with { Poster = lowQuality ? value.Poster : doc.Art, Landscape = null };
        artwork.Margin = lowQuality ? new(-60) : new(ActualWidth * 0.25, 0, 0, 0);
        artwork.Opacity = lowQuality ? .45 : 1;
        // The empty-hero background is used only when there is neither document art nor a card
        // poster.
        hero.Background = lowQuality && string.IsNullOrWhiteSpace(value.Poster) ? Theme.EmptyHero() : Theme.Bg;
        Status.Text = "";
        // The first non-empty subtitle among score_row items is appended to the meta line as the
        // star rating.
        var rating = doc.Sections.Where(x => x.Presentation == "score_row").SelectMany(x => x.Items).Select(x => x.Subtitle).Where(x => x.Length > 0);
        if (rating.Any()) meta.Text += " · ★ " + rating.First();
        // At most five genre chips; null Genres adds none.
        foreach (var item in doc.Genres?.Take(5) ?? Array.Empty<string>())
            tags.Children.Add(new Border { Height = 28, CornerRadius = new(14), BorderBrush = Theme.Line, BorderThickness = new(1), Padding = new(12, 3, 12, 3), Child = Label(item, 12) });
        var people = doc.Sections.Where(x => x.Presentation == "person_row").SelectMany(x => x.Items).ToArray();
        // The cast tab appears only when some person_row items exist.
        if (people.Length > 0) AddTab("出", "출연·제작", () => ShowPeople(people));
        // Bonus videos keep only play_preview items that have a non-blank Value.
        var videos = doc.Sections.Where(x => x.Presentation == "video_row").SelectMany(x => x.Items).Where(x => x.Action == "play_preview" && !string.IsNullOrWhiteSpace(x.Value)).ToArray();
        if (videos.Length > 0) AddTab("video", "부가 영상", () => ShowVideos(videos));
        // Each non-empty poster_row section gets its own heading and horizontal rail. Each poster
        // is a card copy that carries the item's image.
        foreach (var section in doc.Sections.Where(x => x.Presentation == "poster_row")) if (section.Items.Length > 0) {
            related.Children.Add(Label("관련 작품", 22));
            var stripPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
            foreach (var item in section.Items) {
                var tap = new Button { Content = new PosterImage { DataContext = value with { Poster = item.Image, Landscape = null }, Width = 132, Height = 198 }, Padding = new(0), Background = Theme.Clear, BorderThickness = new(0) };
                // The click goes through CardInteraction.AllowActivation before the item is
                // activated.
                tap.Click += async (_, _) => { if (CardInteraction.AllowActivation(tap) && ActivateMetadata != null) await ActivateMetadata(item); };
                stripPanel.Children.Add(tap);
            }
            related.Children.Add(CardInteraction.Rail(new ScrollViewer { Content = stripPanel, HorizontalScrollMode = ScrollMode.Enabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled }, 212, 148));
        }
        // For non-series titles the episode grid stays hidden, and the people tab opens at once
        // without scrolling to it. For series, ChooseSeason decides what is visible.
        if (!series) {
            Episodes.Visibility = Visibility.Collapsed; metadata.Visibility = Visibility.Visible;
            if (people.Length > 0) ShowTab("出", () => ShowPeople(people), false);
        }
    }
    /// <summary>
    /// Inserting at seasons.Count-1 keeps season tabs in row order ahead of the extra tabs Set
    /// added. With two extra tabs and rows A and B, A goes to index 0 and B to index 1, pushing the
    /// extras to 2 and 3. A repeated Id overwrites the map entry without raising Count.
    /// </summary>
    internal void SetSeasons(SeasonRow[] rows)
    {
        foreach (var row in rows) {
            var tab = new Button { Content = row.Title, Background = Theme.Clear, BorderThickness = new(0, 0, 0, 2), CornerRadius = new(0) };
            seasons[row.Id] = tab;
            tab.Click += async (_, _) => { if (SelectSeason != null) await SelectSeason(row); };
            SeasonButtons.Children.Insert(seasons.Count - 1, tab);
        }
        // The "no seasons" message is shown only for series.
        if (rows.Length == 0 && series) Status.Text = "제공된 시즌이 없습니다.";
    }
    /// <summary>
    /// Extra-tab ids such as "video" do not parse, so this is null unless a season was remembered.
    /// </summary>
    internal long? RememberedSeason => long.TryParse(selected, out var id) ? id : null;
    /// <summary>
    /// Records and remembers the season, then empties the episode grid, hides More and clears
    /// versions until SetEpisodes supplies new data.
    /// </summary>
    internal void ChooseSeason(SeasonRow season)
    {
        SelectedSeason = season; selected = season.Id.ToString(); memory[key] = selected; MarkTabs();
        Episodes.Visibility = Visibility.Visible; metadata.Visibility = Visibility.Collapsed; Episodes.ItemsSource = null; Episodes.Height = 0;
        More.Visibility = Visibility.Collapsed; SetVersions([]);
        Status.Text = "회차를 불러오고 있습니다…";
    }
    /// <summary>
    /// UpdateLayout runs before FitEpisodes so the items panel and the grid width exist for sizing.
    /// </summary>
    internal void SetEpisodes(EpisodeRow[] rows, bool more)
    {
        ReviewTrace.Write("episode-copy", new { title = Document?.Title, episodes = rows.Take(4).Select(x => new { x.Number, x.Summary, x.Caption }).ToArray() });
        Episodes.ItemsSource = rows; Episodes.UpdateLayout(); FitEpisodes(); More.Visibility = more ? Visibility.Visible : Visibility.Collapsed;
        Status.Text = rows.Length == 0 ? "제공된 회차가 없습니다." : "";
        // While the hero is still low quality, the first episode's art replaces it if that art has
        // a Poster.
        if (artwork.LowQuality) {
            var source = rows.FirstOrDefault()?.Art;
            if (source?.Poster != null) { artwork.LowQuality = false; artwork.DataContext = source; artwork.Margin = new(ActualWidth * 0.25, 0, 0, 0); artwork.Opacity = 1; }
        }
    }
    /// <summary>
    /// No versions hides both controls and clears the selection; one version shows as a plain
    /// label; two or more show the combo box with the first selected. Play is always re-enabled.
    /// </summary>
    internal void SetVersions(VersionRow[] rows)
    {
        Versions.ItemsSource = rows; Versions.SelectedIndex = rows.Length > 0 ? 0 : -1; Versions.Visibility = rows.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        versionLabel.Text = rows.Length == 1 ? rows[0].Label : ""; versionLabel.Visibility = rows.Length == 1 ? Visibility.Visible : Visibility.Collapsed;
        Play.IsEnabled = true;
    }
    /// <summary>
    /// Resets the visible state and tab registries but keeps memory, card, key, selected and
    /// series; the scroll jumps to the top without animation.
    /// </summary>
    internal void Clear()
    {
        Document = null; VaultItemButton.Tag = null; VaultItemButton.Visibility = Visibility.Collapsed;
        SelectedSeason = null; title.Text = meta.Text = summary.Text = Status.Text = ""; artwork.DataContext = null; poster.DataContext = null;
        metadata.Children.Clear(); related.Children.Clear(); tags.Children.Clear(); SeasonButtons.Children.Clear(); seasons.Clear(); extraTabs.Clear(); tabActions.Clear();
        Episodes.ItemsSource = null; Episodes.Height = 0; More.Visibility = Visibility.Collapsed; Retry.Visibility = Visibility.Collapsed; SetVersions([]);
        scroll.ChangeView(0, 0, null, true);
    }
    /// <summary>
    /// Snapshot of the current display state as an anonymous object.
    /// </summary>
    internal object Evidence => new { title = title.Text, meta = meta.Text, seasons = seasons.Count, episodes = Episodes.Items.Count, versions = Versions.Items.Count, hero_height = hero.ActualHeight, title_x = heroCopy.ActualOffset.X + title.ActualOffset.X, play_enabled = Play.IsEnabled, summary = summary.Text, metadata_sections = Document?.Sections.Length ?? 0 };
    /// <summary>
    /// Registering the action in tabActions lets RestoreTab replay it later; extra tabs are
    /// appended after the season tabs.
    /// </summary>
    private void AddTab(string id, string name, Action action)
    {
        tabActions[id] = action;
        var tab = new Button { Content = name, Background = Theme.Clear, BorderThickness = new(0, 0, 0, 2), CornerRadius = new(0) };
        tab.Click += (_, _) => ShowTab(id, action, true);
        extraTabs.Add(tab); SeasonButtons.Children.Add(tab);
    }
    /// <summary>
    /// Stores the tab as selected for this title, swaps in the metadata area and builds its
    /// content. With anchor set, layout is forced so the tab row's viewport position plus the
    /// current offset gives its content position, which is scrolled to.
    /// </summary>
    private void ShowTab(string id, Action action, bool anchor)
    {
        selected = id; memory[key] = id; Episodes.Visibility = Visibility.Collapsed; More.Visibility = Visibility.Collapsed; metadata.Visibility = Visibility.Visible; action(); MarkTabs();
        if (anchor) { UpdateLayout(); var y = SeasonButtons.TransformToVisual(scroll).TransformPoint(new()).Y + scroll.VerticalOffset; scroll.ChangeView(null, y, null, true); }
    }
    private void MarkTabs()
    {
        // Season tabs are matched by comparing their Id as text with selected.
        foreach (var item in seasons) item.Value.BorderBrush = selected == item.Key.ToString() ? Theme.Accent : Theme.Clear;
        // An extra tab is marked when selected holds its id and its caption matches; && binds
        // tighter than ||, so either pair is enough.
        foreach (var tab in extraTabs) tab.BorderBrush = selected == "出" && tab.Content?.ToString() == "출연·제작" || selected == "video" && tab.Content?.ToString() == "부가 영상" ? Theme.Accent : Theme.Clear;
    }
    /// <summary>
    /// Case-insensitive role translation; unknown roles pass through unchanged. Crew are grouped on
    /// the result, so "Writer" and "screenplay" share one row.
    /// </summary>
    private static string RoleName(string value) => value.ToLowerInvariant() switch
    {
        "director" => "감독", "writer" or "screenplay" => "각본", "producer" => "제작", "executive producer" => "총괄 제작", "original story" or "novel" => "원작",
        "creator" => "기획", "music" or "original music composer" => "음악", "editor" => "편집", "director of photography" => "촬영", "casting" => "캐스팅", "production design" => "미술", _ => value
    };
    /// <summary>
    /// The owner reads this offset and later passes it back to RestorePersonOffset, which jumps
    /// there without animation.
    /// </summary>
    internal double PersonOffset => scroll.VerticalOffset;
    internal void RestorePersonOffset(double offset) => scroll.ChangeView(null, offset, null, true);
    /// <summary>
    /// A person opens when they carry an open_person or actor_ppkey action with a non-blank Value.
    /// A non-crew person with no action also opens if either cast callback returns true.
    /// </summary>
    private bool CanOpenPerson(MetadataItem person) => ((person.Action is "open_person" or "actor_ppkey") && !string.IsNullOrWhiteSpace(person.Value)) || (person.Group != "crew" && string.IsNullOrEmpty(person.Action) && ((CanOpenVaultCast?.Invoke()) == true || (CanOpenPublicCast?.Invoke()) == true));
    /// <summary>
    /// Builds a cast grid, showing up to 24 with an optional "show all" button, and one row per
    /// crew role below it.
    /// </summary>
    private void ShowPeople(MetadataItem[] people)
    {
        metadata.Children.Clear();
        var cast = people.Where(x => x.Group != "crew").ToArray();
        var grid = new LeanGridView { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = false };
        ScrollViewer.SetVerticalScrollMode(grid, ScrollMode.Disabled); ScrollViewer.SetVerticalScrollBarVisibility(grid, ScrollBarVisibility.Disabled);
        // Rebuilds the grid with the first count cast members and sizes it to columns of 144
        // across the width minus 96, with rows of 182. For width 1000, floor(904/144) = 6 columns;
        // 24 of 30 cast need 4 rows (728), and all 30 need 5 rows (910).
        void Set(int count)
        {
            grid.Items.Clear();
            foreach (var person in cast.Take(count)) {
                var item = new StackPanel { Width = 120, Spacing = 8, Margin = new(0, 0, 24, 24) };
                var avatar = new Border { Width = 88, Height = 88, CornerRadius = new(44), Background = Theme.Surface2, HorizontalAlignment = HorizontalAlignment.Center };
                // card must already be set by SetLoading or Set.
                var image = PersonPhotos.Path(card!.Images.Origin, person.Image, CanOpenVaultCast?.Invoke() == true);
                // Without a photo path, the avatar shows the name's first character, or "?" for an
                // empty name.
                avatar.Child = image == null ? new TextBlock { Text = person.Title.Length > 0 ? person.Title[..1] : "?", FontSize = 24, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } : new PosterImage { DataContext = card with { Poster = image, Landscape = null } };
                var name = Label(person.Title, 13); name.MaxLines = 1;
                var role = Label(person.Subtitle, 12); role.MaxLines = 2; role.Foreground = Theme.Mute;
                item.Children.Add(avatar); item.Children.Add(name); item.Children.Add(role);
                // The openable state is passed to PersonTarget, and the click handler checks it
                // again because the cast callbacks can change their answer.
                var target = new PersonTarget(CanOpenPerson(person)) { Content = item, Tag = person };
                target.Click += async (_, _) => { if (CanOpenPerson(person) && ActivatePerson != null) await ActivatePerson(person); };
                AutomationProperties.SetName(target, person.Title + " " + person.Subtitle); grid.Items.Add(target);
            }
            grid.Height = Math.Ceiling(Math.Min(count, cast.Length) / Math.Max(1, Math.Floor((ActualWidth - 96) / 144))) * 182;
        }
        Set(24); metadata.Children.Add(grid);
        // The "show all" button appears only when more than 24 cast exist; it shows everyone and
        // then hides itself.
        if (cast.Length > 24) {
            var all = new Button { Content = "모두 보기 (" + cast.Length + "명)" }; all.Click += (_, _) => { Set(cast.Length); all.Visibility = Visibility.Collapsed; }; metadata.Children.Add(all);
        }
        foreach (var group in people.Where(x => x.Group == "crew").GroupBy(x => RoleName(x.Subtitle))) {
            var row = new Grid(); row.ColumnDefinitions.Add(new() { Width = new(140) }); row.ColumnDefinitions.Add(new());
            // This local key shadows the title key field within the loop.
            var key = Label(group.Key, 13); key.TextWrapping = TextWrapping.NoWrap; key.MaxLines = 1; key.Foreground = Theme.Mute; row.Children.Add(key);
            var value = Label("", 14); var first = true;
            foreach (var person in group) {
                // Names are separated by commas; only openable people become hyperlinks.
                if (!first) value.Inlines.Add(new Run { Text = ", " }); first = false;
                if (CanOpenPerson(person)) { var link = new Hyperlink { Foreground = Theme.Ink, UnderlineStyle = UnderlineStyle.None }; link.Inlines.Add(new Run { Text = person.Title }); link.Click += async (_, _) => { if (ActivatePerson != null) await ActivatePerson(person); }; value.Inlines.Add(link); }
                else value.Inlines.Add(new Run { Text = person.Title });
            }
            Grid.SetColumn(value, 1); row.Children.Add(value); metadata.Children.Add(row);
        }
    }
    /// <summary>
    /// Stores the grid in videoGrid so FitVideos can resize it. Clicks find the preview through
    /// each item's Tag.
    /// </summary>
    private void ShowVideos(MetadataItem[] values)
    {
        metadata.Children.Clear();
        var grid = new LeanGridView { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true }; videoGrid = grid;
        foreach (var item in values) {
            var panel = new StackPanel { Width = 260, Spacing = 8, Tag = item };
            panel.Children.Add(new PosterImage { DataContext = card with { Poster = item.Image, Landscape = null }, Height = 146 });
            panel.Children.Add(Label(item.Title, 14)); var subtitle = Label(item.Subtitle, 12); subtitle.Foreground = Theme.Mute; panel.Children.Add(subtitle);
            grid.Items.Add(new GridViewItem { Content = panel, Tag = item });
        }
        grid.ItemClick += async (_, e) => { if (e.ClickedItem is FrameworkElement { Tag: MetadataItem preview } && ActivateMetadata != null) await ActivateMetadata(preview); };
        metadata.Children.Add(grid); grid.SizeChanged += (_, _) => FitVideos();
    }
    /// <summary>
    /// Uses the same column breakpoints as episodes, but across the width minus 96, with 64 of text
    /// under each image. For a 1000-wide window that gives 3 columns, ItemWidth 301.33, ItemHeight
    /// 222.25, panel width 281.33 and image height 158.25.
    /// </summary>
    private void FitVideos()
    {
        if (videoGrid?.ItemsPanelRoot is not ItemsWrapGrid grid) return;
        var width = XamlRoot?.Size.Width ?? ActualWidth; int columns = width >= 1280 ? 4 : width >= 900 ? 3 : width >= 600 ? 2 : 1;
        grid.MaximumRowsOrColumns = columns; grid.ItemWidth = Math.Max(1, (ActualWidth - 96) / columns); grid.ItemHeight = (grid.ItemWidth - 20) * 9 / 16 + 64;
        foreach (var item in videoGrid.Items.Cast<GridViewItem>()) if (item.Content is StackPanel panel) {
            panel.Width = grid.ItemWidth - 20; if (panel.Children.ElementAtOrDefault(0) is PosterImage image) image.Height = panel.Width * 9 / 16;
        }
    }
    /// <summary>
    /// Only extra-tab ids are registered in tabActions, so an empty or season id does nothing here;
    /// remembered seasons come back through RememberedSeason.
    /// </summary>
    internal void RestoreTab() { if (tabActions.TryGetValue(restored, out var action)) ShowTab(restored, action, false); }
}
