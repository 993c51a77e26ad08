/*
 * The library page body under the shell's heading. Root stacks, from the top: the browse tools
 * (sort, region, genre, poster size, and for hidden libraries the vault search box and favourites
 * button), the initial-consonant jump index, a people rail (search results and favourites), the
 * vault resume shelf, and one content area that shows either the home canvas, the poster grid, a
 * notice panel (the "나" settings), a loading ring, or the vault search/favourite results. What is
 * visible follows from a few fields (surface, grid mode, vault grid, tools hidden) through Apply.
 * Parse and CardFromTitle turn server items into cards; they are static and create no WinUI
 * objects, so headless checks can call them.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;

namespace Norrevel.Windows.Dev;

/// <summary>One library fetch: Denied for 401/403, the parsed cards, and the title index when asked for.</summary>
internal sealed record BrowseFetch(bool Denied, List<CardRow> Rows, SearchTitle[]? Titles);

internal sealed class CatalogView
{
    internal readonly Grid Root = new();
    internal readonly HomeCanvas HomeSurface = new();
    internal readonly LeanGridView Cards = new() { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true };
    internal readonly ComboBox Sort = new() { Items = { "추가순", "제목순", "최신 회차순" }, SelectedIndex = 0, MinWidth = 120 };
    internal readonly Button Region = new() { Content = "지역" }, Genre = new() { Content = "장르" };
    internal readonly Slider PosterScale = new() { Minimum = 0, Maximum = 8, StepFrequency = 1, Width = 120, VerticalAlignment = VerticalAlignment.Center };
    internal readonly TextBox VaultSearch = new() { PlaceholderText = "보관함 검색", Width = 220 };
    internal readonly Button VaultFavoritesButton = new() { Content = "찜", Visibility = Visibility.Collapsed };
    /// <summary>Episode labels of the series grid; the shell sets one per browsed tv library.</summary>
    internal CardBadges? GridBadges { get; set; }
    /// <summary>The key of the library the grid shows, set by the shell before Browse; IsVaultGrid tests it.</summary>
    internal string? GridKey { get; set; }
    internal bool VaultSearchVisible => vaultTools.Visibility == Visibility.Visible;
    internal bool VaultFavoritesOpen { get; private set; }
    internal bool IndexVisible => index.Visibility == Visibility.Visible;

    internal Func<string, Task>? Jump;
    internal Func<string, bool>? IsVaultGrid;
    internal Action? VaultAccessEnded, VaultGridHidden, VaultGridShown;
    internal Func<CardRow, Task>? VaultResumeInfo, VaultResumeHide, VaultFavoriteDetails;
    internal event ItemClickEventHandler? CardClick;

    private const string Ns = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'";
    private readonly StackPanel tools = new() { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new(0, 0, 0, 12) };
    private readonly StackPanel vaultTools = new() { Orientation = Orientation.Horizontal, Spacing = 10, Visibility = Visibility.Collapsed };
    private readonly StackPanel index = new() { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new(0, 0, 0, 10) };
    private readonly StackPanel people = new() { Orientation = Orientation.Horizontal, Spacing = 14 };
    private readonly ScrollViewer peopleRail;
    private readonly TextBlock peopleStatus = new() { FontSize = 12, Foreground = Theme.Sub, Visibility = Visibility.Collapsed };
    private readonly HomeCardList resume = new() { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true, Height = 330, Visibility = Visibility.Collapsed };
    private readonly VaultResultRows<CardRow> resumeRows = [];
    private readonly Border notice = new();
    private readonly ScrollViewer noticeHost = new();
    private readonly ProgressRing loading = new() { Width = 40, Height = 40, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly Grid results = new() { Visibility = Visibility.Collapsed };
    private readonly StackPanel resultActors = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
    private readonly LeanGridView resultCards = new() { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true };
    private readonly VaultResultRows<CardRow> resultRows = [];
    /// <summary>home, grid, notice, loading or none.</summary>
    private string surface = "none";
    /// <summary>library, search or favorites.</summary>
    private string gridMode = "library";
    private bool toolsHidden, noLibrary, vaultGrid;
    private int posterLevel = -1;
    private Func<CardRow, Task>? resumePlay, workClick;
    private HashSet<CardRow> viewless = new(ReferenceEqualityComparer.Instance);

    internal CatalogView()
    {
        Root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Root.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        // Browse tools, with the size control drawn as in the collection header.
        AutomationProperties.SetName(Sort, "정렬");
        AutomationProperties.SetName(PosterScale, "포스터 크기");
        tools.Children.Add(Sort); tools.Children.Add(Region); tools.Children.Add(Genre); tools.Children.Add(PosterScale);
        vaultTools.Children.Add(VaultSearch); vaultTools.Children.Add(VaultFavoritesButton);
        tools.Children.Add(vaultTools);
        Root.Children.Add(tools);
        foreach (var initial in "ㄱㄴㄷㄹㅁㅂㅅㅇㅈㅊㅋㅌㅍㅎ".Select(x => x.ToString()).Append("A").Append("#"))
        {
            var button = new Button { Content = initial, MinWidth = 0, Padding = new(8, 2, 8, 2), Background = Theme.Clear, BorderThickness = new(0) };
            AutomationProperties.SetName(button, initial + " 초성으로 이동");
            button.Click += async (_, _) => { if (Jump is not null) await Jump(initial); };
            index.Children.Add(button);
        }
        Grid.SetRow(index, 1); Root.Children.Add(index);
        peopleRail = new ScrollViewer
        {
            Content = people, HorizontalScrollMode = ScrollMode.Enabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new(0, 0, 0, 16), Visibility = Visibility.Collapsed
        };
        var peopleArea = new StackPanel { Spacing = 4, Children = { peopleRail, peopleStatus } };
        Grid.SetRow(peopleArea, 2); Root.Children.Add(peopleArea);
        // The vault resume shelf: continue tiles, play on click, the continue menu on right tap and
        // a remove button on hover.
        resume.ItemTemplate = (DataTemplate)Application.Current.Resources["HomeContinue"];
        resume.ItemsPanel = (ItemsPanelTemplate)XamlReader.Load($"<ItemsPanelTemplate {Ns}><StackPanel Orientation='Horizontal'/></ItemsPanelTemplate>");
        resume.ItemsSource = resumeRows;
        ScrollViewer.SetHorizontalScrollMode(resume, ScrollMode.Enabled);
        ScrollViewer.SetHorizontalScrollBarVisibility(resume, ScrollBarVisibility.Hidden);
        ScrollViewer.SetVerticalScrollMode(resume, ScrollMode.Disabled);
        resume.ItemClick += async (_, e) => { if (e.ClickedItem is CardRow card && resumePlay is not null) await resumePlay(card); };
        resume.RightTapped += async (_, e) =>
        {
            if ((e.OriginalSource as FrameworkElement)?.DataContext is not CardRow card || VaultResumeInfo is null) return;
            e.Handled = true;
            if (VaultResumeHide is null) { await VaultResumeInfo(card); return; }
            ContinueMenu.Show(resume, e, card, VaultResumeInfo, VaultResumeHide);
        };
        resume.ContainerContentChanging += (_, e) =>
        {
            if (e.InRecycleQueue || VaultResumeHide is null) return;
            VaultResumeRemove.Attach(e.ItemContainer, VaultResumeHide);
        };
        Grid.SetRow(resume, 3); Root.Children.Add(resume);
        // The content area.
        Cards.ItemTemplate = (DataTemplate)Application.Current.Resources["PosterGridCard"];
        Cards.ItemContainerStyle = new(typeof(GridViewItem));
        Cards.ItemContainerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        Cards.ItemContainerStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
        // The grid creates its panel late, after the first Browse; fit on every layout pass, as the collection grid does.
        Cards.LayoutUpdated += (_, _) => FitGrid();
        Cards.ItemClick += async (sender, e) =>
        {
            if (workClick is not null) { if (e.ClickedItem is CardRow work) await workClick(work); }
            else CardClick?.Invoke(sender, e);
        };
        Cards.ContainerContentChanging += (_, e) =>
        {
            if (e.InRecycleQueue) return;
            CardInteraction.AttachContainer(e.ItemContainer);
            e.ItemContainer.Opacity = e.Item is CardRow card && viewless.Contains(card) ? 0.45 : 1;
            PaintBadge(e.ItemContainer, enqueue: true);
        };
        noticeHost.Content = notice;
        resultCards.ItemTemplate = Cards.ItemTemplate;
        resultCards.ItemsSource = resultRows;
        resultCards.ItemClick += async (sender, e) =>
        {
            if (VaultFavoritesOpen) { if (e.ClickedItem is CardRow card && VaultFavoriteDetails is not null) await VaultFavoriteDetails(card); }
            else CardClick?.Invoke(sender, e);
        };
        results.RowDefinitions.Add(new() { Height = GridLength.Auto });
        results.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        results.Children.Add(new ScrollViewer { Content = resultActors, HorizontalScrollMode = ScrollMode.Enabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollMode = ScrollMode.Disabled, Margin = new(0, 0, 0, 12) });
        Grid.SetRow(resultCards, 1); results.Children.Add(resultCards);
        foreach (var element in new FrameworkElement[] { HomeSurface, Cards, noticeHost, loading, results })
        {
            Grid.SetRow(element, 4); Root.Children.Add(element);
        }
        posterLevel = PosterSizing.Load(DevProfile.Root);
        PosterScale.Value = posterLevel;
        PosterScale.ValueChanged += async (_, e) => await ApplyPosterSizeAsync((int)Math.Round(e.NewValue), !DevProfile.Testing);
        Apply();
    }

    /// <summary>Sets every part's visibility from the current state.</summary>
    private void Apply()
    {
        static Visibility Shown(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
        var grid = surface == "grid";
        var library = grid && gridMode == "library";
        HomeSurface.Visibility = Shown(surface == "home");
        noticeHost.Visibility = Shown(surface == "notice");
        loading.Visibility = Shown(surface == "loading"); loading.IsActive = surface == "loading";
        tools.Visibility = Shown(library && !toolsHidden && !noLibrary);
        index.Visibility = Shown(library && !toolsHidden && !noLibrary && !vaultGrid);
        vaultTools.Visibility = Shown(library && vaultGrid);
        var showResults = library && vaultGrid && results.Tag is not null;
        results.Visibility = Shown(showResults);
        Cards.Visibility = Shown(grid && !showResults);
        peopleRail.Visibility = Shown(grid && gridMode != "library" && people.Children.Count > 0);
        peopleStatus.Visibility = Shown(grid && gridMode != "library" && peopleStatus.Text.Length > 0);
        UpdateVaultResumeVisibility();
    }

    internal void ShowHome()
    {
        surface = "home";
        LeaveVaultGrid();
        Apply();
    }

    internal void Home(IReadOnlyList<HomeRow> rows)
    {
        HomeSurface.Set(rows);
        ShowHome();
    }

    /// <summary>
    /// Shows cards in the poster grid. The same list instance stays the grid's source until the
    /// next call, so returning from a detail page finds the grid as it was. selectOrdered marks rows
    /// already in title order, which selects the title sort.
    /// </summary>
    internal void Browse(IReadOnlyList<CardRow> rows, bool selectOrdered = false)
    {
        surface = "grid"; toolsHidden = false; workClick = null; viewless.Clear();
        if (selectOrdered && Sort.SelectedIndex != 1) Sort.SelectedIndex = 1;
        Cards.ItemsSource = rows;
        var vault = gridMode == "library" && GridKey is { } key && IsVaultGrid?.Invoke(key) == true;
        if (vault && !vaultGrid) { vaultGrid = true; VaultGridShown?.Invoke(); }
        else if (!vault) LeaveVaultGrid();
        Apply();
        FitGrid();
    }

    /// <summary>"search" shows result grids: no browse tools or jump index, and a people rail.</summary>
    internal void UseGrid(string mode)
    {
        gridMode = mode;
        if (mode != "library") LeaveVaultGrid();
        ClearPeople();
        Apply();
    }

    internal void HideBrowseTools() { toolsHidden = true; Apply(); }

    /// <summary>True when the tab offers no library at all, which leaves nothing to sort or filter.</summary>
    internal void UpdateBrowseTools(bool noLibrary) { this.noLibrary = noLibrary; Apply(); }

    internal void Clear()
    {
        Cards.ItemsSource = null; GridKey = null; GridBadges = null; workClick = null; viewless.Clear();
        HomeSurface.Clear(); ClearPeople(); notice.Child = null;
        surface = "none"; gridMode = "library"; toolsHidden = false;
        LeaveVaultGrid();
        Apply();
    }

    internal void Loading() { surface = "loading"; Apply(); }

    /// <summary>A new page begins: nothing shows until it fills the body, and search or favourites modes end.</summary>
    internal void Suspend()
    {
        surface = "none"; gridMode = "library"; toolsHidden = false; workClick = null; GridBadges = null;
        ClearPeople();
        Apply();
    }

    internal void Notice(UIElement content)
    {
        notice.Child = content;
        surface = "notice";
        LeaveVaultGrid();
        Apply();
    }

    /// <summary>
    /// Scrolls the card into view and focuses its container once the grid has realized it. False
    /// when the card is not in the grid, the wait is cancelled, or no container appears in time.
    /// </summary>
    internal async Task<bool> JumpToAsync(CardRow card, CancellationToken cancellation)
    {
        if (Cards.ItemsSource is not IEnumerable<CardRow> rows || !rows.Contains(card)) return false;
        Cards.ScrollIntoView(card, ScrollIntoViewAlignment.Leading);
        for (var attempt = 0; attempt < 60 && !cancellation.IsCancellationRequested; attempt++)
        {
            Cards.UpdateLayout();
            if (Cards.ContainerFromItem(card) is GridViewItem item && item.IsLoaded)
                return item.Focus(FocusState.Programmatic);
            try { await Task.Delay(16, cancellation); }
            catch (OperationCanceledException) { return false; }
        }
        return false;
    }

    /// <summary>
    /// Applies poster size level 0–8 to the grid and the slider. Realized posters re-decode at the
    /// new width from the byte cache; save writes the level to view.json.
    /// </summary>
    internal async Task ApplyPosterSizeAsync(int level, bool save)
    {
        level = Math.Clamp(level, 0, 8);
        var changed = level != posterLevel;
        posterLevel = level;
        if ((int)Math.Round(PosterScale.Value) != level) PosterScale.Value = level;
        if (changed) FitGrid();
        if (save) await Task.Run(() => PosterSizing.Save(DevProfile.Root, level));
    }

    private void FitGrid()
    {
        if (Cards.ItemsPanelRoot is not ItemsWrapGrid panel) return;
        var width = PosterSizing.Width(posterLevel);
        panel.ItemWidth = width + 16;
        panel.ItemHeight = width * 1.5 + 70;
    }

    internal void RefreshGridBadges(bool enqueue)
    {
        if (Cards.ItemsSource is null) return;
        for (var i = 0; i < Cards.Items.Count; i++)
            if (Cards.ContainerFromIndex(i) is SelectorItem container) PaintBadge(container, enqueue);
    }

    private void PaintBadge(SelectorItem container, bool enqueue)
    {
        if (container.ContentTemplateRoot is not FrameworkElement root || root.FindName("Episodes") is not EpisodeBadge badge) return;
        badge.Show(container.Content is CardRow { IsShow: true } card ? GridBadges?.Label(card, enqueue) : null);
    }

    // Hidden-library (vault) extras.

    private void LeaveVaultGrid()
    {
        if (!vaultGrid) return;
        vaultGrid = false;
        ClearVaultResults();
        VaultGridHidden?.Invoke();
    }

    /// <summary>Spoiler access ended for these libraries: a grid showing one of them stops being a vault grid.</summary>
    internal void ForgetVaultGrids(IEnumerable<string> keys)
    {
        if (GridKey is null || !keys.Contains(GridKey)) return;
        LeaveVaultGrid();
        VaultAccessEnded?.Invoke();
        Apply();
    }

    internal void SetVaultResume(CardRow[] cards, Func<CardRow, Task> play)
    {
        resumePlay = play;
        resumeRows.Replace(cards);
        UpdateVaultResumeVisibility();
    }

    internal void RemoveVaultResume(CardRow card)
    {
        resumeRows.Remove(card);
        UpdateVaultResumeVisibility();
    }

    /// <summary>The shelf shows in a vault grid with resume cards, while no search text or favourites list covers it.</summary>
    internal void UpdateVaultResumeVisibility() =>
        resume.Visibility = VaultSearchVisible && resumeRows.Count > 0 && VaultSearch.Text.Length == 0 && !VaultFavoritesOpen
            ? Visibility.Visible : Visibility.Collapsed;

    internal void ShowVaultResults(CardRow[] cards, VaultActor[] actors, Func<VaultActor, Task> openActor)
    {
        VaultFavoritesOpen = false;
        ShowResults(cards, actors, openActor);
    }

    internal void ClearVaultResults()
    {
        results.Tag = null;
        resultRows.Replace([]);
        resultActors.Children.Clear();
        Apply();
    }

    internal void ShowVaultFavorites(CardRow[] cards, VaultActor[] actors, Func<VaultActor, Task> openActor)
    {
        VaultFavoritesOpen = true;
        ShowResults(cards, actors, openActor);
    }

    internal void CloseVaultFavorites()
    {
        VaultFavoritesButton.Content = "찜";
        if (!VaultFavoritesOpen) return;
        VaultFavoritesOpen = false;
        ClearVaultResults();
    }

    private void ShowResults(CardRow[] cards, VaultActor[] actors, Func<VaultActor, Task> openActor)
    {
        resultActors.Children.Clear();
        foreach (var actor in actors)
            resultActors.Children.Add(PersonButton(actor.Name, actor.Alt, actor.Portrait, () => openActor(actor)));
        resultRows.Replace(cards);
        results.Tag = cards;
        Apply();
    }

    // People rails.

    /// <summary>
    /// Shows people next to the result grid. loading and failed add a line telling that the people
    /// search is still running or could not reach every library.
    /// </summary>
    internal void ShowPeopleRail(PeopleHit[] hits, Func<PeopleHit, Task> open, bool loading, bool failed)
    {
        people.Children.Clear();
        foreach (var hit in hits)
            people.Children.Add(PersonButton(hit.Name, hit.Subtitle, hit.Portrait, () => open(hit)));
        peopleStatus.Text = loading ? "인물을 찾고 있습니다…" : failed ? "일부 라이브러리의 인물을 찾지 못했습니다." : "";
        Apply();
    }

    /// <summary>
    /// The favourites page: favourite people above the favourite works. Works without a library
    /// view are shown dimmed; a work click goes to openWork instead of CardClick.
    /// </summary>
    internal void ShowFavoriteWorks(CardRow[] works, PeopleHit[] hits, IEnumerable<CardRow> withoutView, Func<PeopleHit, Task> openPerson, Func<CardRow, Task> openWork)
    {
        UseGrid("favorites");
        Browse(works);
        workClick = openWork;
        viewless = new HashSet<CardRow>(withoutView, ReferenceEqualityComparer.Instance);
        ShowPeopleRail(hits, openPerson, false, false);
    }

    private void ClearPeople()
    {
        people.Children.Clear();
        peopleStatus.Text = "";
    }

    private static PersonTarget PersonButton(string name, string subtitle, CardRow portrait, Func<Task> open)
    {
        var photo = new Border { Width = 96, Height = 96, CornerRadius = new(48), Background = Theme.Surface, Child = new PosterImage { DataContext = portrait } };
        var text = new StackPanel { Width = 110, Spacing = 2, Children =
        {
            photo,
            new TextBlock { Text = name, Foreground = Theme.Ink, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1, HorizontalAlignment = HorizontalAlignment.Center },
            new TextBlock { Text = subtitle, FontSize = 12, Foreground = Theme.Sub, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1, HorizontalAlignment = HorizontalAlignment.Center }
        } };
        photo.HorizontalAlignment = HorizontalAlignment.Center;
        var target = new PersonTarget(true) { Content = text };
        AutomationProperties.SetName(target, name);
        target.Click += async (_, _) => await open();
        return target;
    }

    // Server items to cards.

    /// <summary>
    /// One catalogue item as a card. Ids: ViewId is library_view_id, ItemId view_item_id, and
    /// MetadataId the show (show_id) for episodes, else the item's own id. Only an explicit
    /// item_type (or type) of show marks a show. Home episodes carry the series poster
    /// (show_thumb_url) and the still (thumb_url) as wide art, and have no poster without a series
    /// poster; other items take thumb_url and art_url. Continue-watching items give progress
    /// (percent, else position over duration), the minutes left, and the episode to resume
    /// (ContinueMetadata, ContinueSeason, ContinueNumber). addedNow is the reference time of a
    /// movie list sorted by date added: the card's second line then tells when it was added.
    /// </summary>
    internal static CardRow Parse(JsonElement item, ImageSession images, long generation, bool home, DateTimeOffset? addedNow = null)
    {
        var type = CatalogRules.String(item, "item_type") ?? CatalogRules.String(item, "type");
        var episode = type == "episode";
        var title = CatalogRules.String(item, "card_title") ?? (episode ? CatalogRules.String(item, "show_title") : null)
            ?? CatalogRules.String(item, "title") ?? "";
        var year = CatalogRules.Number(item, "year") is { } number && number > 0 ? number.ToString(CultureInfo.InvariantCulture) : "";
        var poster = episode && home ? CatalogRules.String(item, "show_thumb_url") : CatalogRules.String(item, "thumb_url");
        var landscape = episode && home ? CatalogRules.String(item, "thumb_url") : CatalogRules.String(item, "art_url");
        var duration = CatalogRules.Number(item, "duration_ms") ?? 0;
        var position = CatalogRules.Number(item, "position_ms") ?? CatalogRules.Number(item, "view_offset") ?? 0;
        var progress = CatalogRules.Number(item, "percent") is { } percent ? percent / 100.0
            : duration > 0 ? (double)position / duration : 0;
        var remaining = duration > 0 && position > 0 && duration > position
            ? Math.Ceiling((duration - position) / 60000.0).ToString(CultureInfo.InvariantCulture) + "분 남음" : "";
        var id = CatalogRules.Number(item, "id") ?? CatalogRules.Number(item, "metadata_item_id") ?? 0;
        return new CardRow(title, year, CatalogRules.String(item, "sort_title") ?? title, poster,
            CatalogRules.Number(item, "library_view_id") ?? 0, CatalogRules.Number(item, "view_item_id") ?? 0, images, generation,
            landscape, 0, Math.Clamp(progress, 0, 1), remaining, CatalogRules.String(item, "card_subtitle") ?? "",
            CatalogRules.String(item, "summary") ?? "",
            episode ? CatalogRules.Number(item, "show_id") ?? 0 : id,
            episode ? id : 0, CatalogRules.Number(item, "season_id") ?? 0, CatalogRules.Number(item, "episode_number") ?? 0,
            type == "show")
        {
            AddedSubtitle = addedNow is { } now && DateTimeOffset.TryParse(CatalogRules.String(item, "added_at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var added)
                ? Added(now, added) : null
        };
    }

    /// <summary>"오늘 추가", "3일 전 추가" within a month, else the date ("2024.03.05 추가").</summary>
    private static string Added(DateTimeOffset now, DateTimeOffset added)
    {
        var days = (int)Math.Floor((now - added).TotalDays);
        return days <= 0 ? "오늘 추가" : days < 30 ? days + "일 전 추가" : added.ToLocalTime().ToString("yyyy.MM.dd", CultureInfo.InvariantCulture) + " 추가";
    }

    /// <summary>
    /// A saved playback position (positions/recent) as a resume card of the library that holds its
    /// title. The card uses the library's unlocked client for images, shows the library's caption,
    /// and carries the position as Resume (start_sec over duration_sec). Null without a title.
    /// </summary>
    internal static CardRow? CardFromTitle(LibraryRow owner, JsonElement position, bool home)
    {
        var title = CatalogRules.String(position, "depicted_title") ?? CatalogRules.String(position, "title");
        if (string.IsNullOrWhiteSpace(title)) return null;
        var client = SpoilerAccess.For(owner);
        var start = CatalogRules.Number(position, "start_sec") ?? 0;
        var duration = CatalogRules.Number(position, "duration_sec") ?? 0;
        var percent = duration > 0 ? Math.Clamp(start * 100.0 / duration, 0, 100) : 0;
        var year = CatalogRules.Number(position, "year") is { } number && number > 0 ? number.ToString(CultureInfo.InvariantCulture) : "";
        var metadata = CatalogRules.Number(position, "metadata_item_id") ?? 0;
        return new CardRow(title, owner.VaultCaption(year), title,
            (home ? CatalogRules.String(position, "show_thumb_url") : null) ?? CatalogRules.String(position, "thumb_url") ?? CatalogRules.String(position, "show_thumb_url"),
            owner.Id, CatalogRules.Number(position, "view_item_id") ?? 0, new ImageSession(client!, client?.BaseAddress!), 0,
            CatalogRules.String(position, "art_url"), 0, percent / 100,
            duration > start && start > 0 ? Math.Ceiling((duration - start) / 60.0).ToString(CultureInfo.InvariantCulture) + "분 남음" : "",
            CatalogRules.String(position, "card_subtitle") ?? "", "",
            CatalogRules.Number(position, "show_id") ?? metadata, metadata, CatalogRules.Number(position, "season_id") ?? 0,
            CatalogRules.Number(position, "episode_number") ?? 0, owner.Kind == "tv")
        { Resume = new CardResume(percent, start) };
    }
}
