/*
 * Builds and maintains the home screen as one vertically scrolling stack: a hero banner grid at
 * index 0, then one titled horizontal card rail per non-empty row, then an empty-state message and
 * a bottom spacer. Set rebuilds everything from scratch. SnapshotRows instead diffs incoming rows
 * against existing rails, matched by title and kind, so that containers survive; it then reorders
 * sections, binds later rails on a timer and pushes artwork-only changes to realized tiles in
 * low-priority batches. The hero rotates through up to five distinct candidates on an eight-second
 * timer, and each card becomes a new scene that cross-fades over the previous one. heroRevision
 * invalidates stale renders, Fit resizes everything on size changes, and every scroll reclips
 * content under the 88-pixel header.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Composition = Microsoft.UI.Composition;

namespace Norrevel.Windows.Dev;

internal sealed class HomeCanvas : UserControl
{
    /// <summary>
    /// The hero is always child 0 of stack, and the row sections follow it in order. scroll is the
    /// only vertical scroller, so its offset drives both header clipping and the Scrolled callback.
    /// </summary>
    private readonly StackPanel stack = new(); private readonly ScrollViewer scroll;
    private readonly HomeMetrics metrics;
    /// <summary>
    /// Every rail list paired with its row kind. Fit walks this list to size each rail,
    /// SnapshotRows removes entries for rails it drops, and Clear empties it.
    /// </summary>
    private readonly List<(ListView List, string Kind)> lists = [];
    /// <summary>
    /// These point into the hero scene that is currently building or showing. They are null after
    /// Clear and while a snapshot swaps scenes, and Fit skips whichever ones are null.
    /// </summary>
    private Grid hero; private StackPanel copy; private TextBlock heroTitle; private PosterImage art;
    internal IReadOnlyList<HomeRow> Rows = []; internal CardRow? Featured; internal readonly HashSet<HomeTile> BadgeTiles = [];
    internal Action<double>? Scrolled;
    /// <summary>
    /// enriched holds the HeroKey of each card, so HeroDetails is requested at most once per card
    /// until Clear empties the set.
    /// </summary>
    internal Func<CardRow, Task>? Info, Play, Hide; internal Func<CardRow, Task<CardRow?>>? HeroDetails; private readonly HashSet<(Uri, long, long, string)> enriched = [];
    internal Func<HomeRow, Task>? More;
    /// <summary>
    /// Rotate is attached by BuildHero. The timer is restarted on Loaded only when there are at
    /// least two candidates.
    /// </summary>
    private readonly DispatcherTimer carousel = new() { Interval = TimeSpan.FromSeconds(8) };
    private CardRow[] candidates = [];
    private int heroIndex;
    private bool hovering;
    /// <summary>
    /// Incremented by every hero render, by Clear and by snapshot scene swaps. An awaiting
    /// RenderHero compares its captured value against this field and drops its scene when they
    /// differ.
    /// </summary>
    private long heroRevision;
    /// <summary>
    /// The decode width last used to prefetch the next hero's art. Fit prefetches again only when
    /// this width changes, and Clear resets it to 0 so the next Fit always prefetches.
    /// </summary>
    private int prefetchPixels;
    /// <summary>
    /// A closure created by RenderHero that rewrites the current scene for a newer record of the
    /// same card. It is null whenever no scene owns the hero.
    /// </summary>
    private Action<CardRow>? refreshHero;
    /// <summary>
    /// Keyed weakly by the CardRow instance actually held in a rail. It records a newer record
    /// whose artwork should be shown without replacing the item, so the entry disappears together
    /// with the card.
    /// </summary>
    private static readonly ConditionalWeakTable<CardRow, SnapshotArtwork> snapshotArtwork = new();
    /// <summary>
    /// Only rails created by SnapshotRows are kept here. Entries whose section has left stack are
    /// pruned at the start of each snapshot.
    /// </summary>
    private readonly List<SnapshotRail> snapshotRails = [];
    /// <summary>
    /// The empty message and the spacer below are created once. Snapshots add them when they have
    /// no parent and otherwise only toggle their visibility.
    /// </summary>
    private readonly TextBlock snapshotEmpty = new()
    {
        Text = "아직 표시할 작품이 없습니다.",
        Foreground = Theme.Sub,
        Margin = new(28, 40, 28, 20)
    };
    private readonly Border snapshotFoot = new() { Height = 64 };
    private readonly TextBlock snapshotStatus = new()
    { FontSize = 12, Foreground = Theme.Sub, Margin = new(48, 96, 48, 0) };
    /// <summary>
    /// Non-null from the moment progressive binding is scheduled until every rail is bound. This
    /// stops a second schedule from starting a parallel timer.
    /// </summary>
    private DispatcherQueueTimer? snapshotRailTimer;
    // Clip foreground rows and hero controls to the header bottom edge, computed on the shared
    // scroll surface so it stays correct while scrolling.
    private readonly ConditionalWeakTable<FrameworkElement, InsetClip> foregroundClips = new();
    /// <summary>
    /// These controls live inside the hero rather than directly in stack, so ClipHomeForeground has
    /// to reclip them separately on each scroll.
    /// </summary>
    private readonly HashSet<FrameworkElement> heroControls = [];

    /// <summary>
    /// Registration waits for Loaded because ClipAboveHeader ignores unloaded or zero-height
    /// elements. Unloaded drops the element so removed scenes stop being reclipped.
    /// </summary>
    private void ClipHeroControl(FrameworkElement element)
    {
        element.Loaded += (_, _) =>
        {
            heroControls.Add(element);
            ClipAboveHeader(element);
        };
        element.Unloaded += (_, _) => heroControls.Remove(element);
    }

    /// <summary>
    /// The hero grid itself is never clipped, so its background can extend under the header. Only
    /// the registered controls inside it and the row sections are clipped.
    /// </summary>
    private void ClipHomeForeground()
    {
        foreach (UIElement child in stack.Children)
            if (child is FrameworkElement row && row != hero) ClipAboveHeader(row);
        foreach (var control in heroControls) ClipAboveHeader(control);
    }

    /// <summary>
    /// Finds the element's top in stack coordinates. The header bottom in those same coordinates is
    /// 88 plus the scroll offset, and the difference, clamped to the element height, becomes the
    /// top inset of a composition clip. With offset 300 and top 340, 48 pixels are hidden. With top
    /// 500 the overlap is negative, so the clip is removed.
    /// </summary>
    private void ClipAboveHeader(FrameworkElement element)
    {
        // Without a loaded element and a positive height, both the transform and the clamp range
        // would be meaningless.
        if (!element.IsLoaded || element.ActualHeight <= 0) return;
        var visual = element.TransformToVisual(stack);
        var top = visual.TransformPoint(new Point()).Y;
        const float headerHeight = 88f;
        var overlap = (float)Math.Clamp(headerHeight + scroll.VerticalOffset - top, 0, element.ActualHeight);
        if (overlap <= 0)
        {
            // Only a clip this method recorded is cleared, so a visual clip set by other code on
            // an element that never overlapped is left alone.
            if (foregroundClips.Remove(element)) ElementCompositionPreview.GetElementVisual(element).Clip = null;
            return;
        }
        // The inset clip is created and attached to the element's visual once. Later scrolls only
        // adjust TopInset on that same clip.
        var clip = foregroundClips.GetValue(element, row =>
        {
            var rowVisual = ElementCompositionPreview.GetElementVisual(row);
            var created = rowVisual.Compositor.CreateInsetClip();
            rowVisual.Clip = created;
            return created;
        });
        // Writing only on change avoids touching the composition object on every scroll event that
        // leaves this element's overlap unchanged.
        if (clip.TopInset != overlap) clip.TopInset = overlap;
    }

    internal HomeCanvas()
    {
        Background = Theme.Bg;
        // The application resources must hold a HomeMetrics entry under this key; otherwise
        // construction fails here.
        metrics = (HomeMetrics)Microsoft.UI.Xaml.Application.Current.Resources["HomeMetrics"];
        scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,
            HorizontalContentAlignment=HorizontalAlignment.Stretch };
        scroll.Content = stack; Content = scroll;
        // Each view change reclips the foreground first and then reports the new offset.
        scroll.ViewChanged += (_, _) =>
        {
            ClipHomeForeground();
            Scrolled?.Invoke(scroll.VerticalOffset);
        };
        SizeChanged += (_, _) => Fit();
        // BuildHero starts the timer unconditionally. Rotate ignores ticks while fewer than two
        // candidates exist.
        Unloaded += (_, _) => carousel.Stop(); Loaded += (_, _) => { if (candidates.Length > 1) carousel.Start(); };
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new HomeAutomationPeer(this);

    /// <summary>
    /// Resets every piece of hero and rail state. Bumping heroRevision makes a pending cross-fade
    /// discard its scene. Clearing the children also detaches the snapshot empty message and
    /// spacer, which the next SnapshotRows re-adds.
    /// </summary>
    internal void Clear()
    {
        prefetchPixels = 0; heroIndex = 0; hovering = false; heroRevision++;
        stack.Children.Clear(); lists.Clear(); enriched.Clear(); Rows = []; Featured = null; candidates = [];
        carousel.Stop(); hero = null; copy = null; heroTitle = null; art = null; refreshHero = null;
    }
    internal CardBadges? Badges { get; set; }
    /// <summary>
    /// force is passed unchanged to every tile's UpdateEpisodeBadge as its enqueue argument, so
    /// labels not known yet are asked for.
    /// </summary>
    internal void RefreshBadges(bool force = false) { foreach (var tile in BadgeTiles) tile.UpdateEpisodeBadge(force); }
    internal double VerticalOffset => scroll.VerticalOffset;
    private static TextBlock Text(string value, double size) => new() { Text = value, FontSize = size, Foreground = Theme.Ink, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
    /// <summary>
    /// The full rebuild path. It clears, picks candidates, inserts the hero at index 0, then
    /// appends one section per non-empty row holding at most its first 20 items, and finishes with
    /// the spacer.
    /// </summary>
    internal void Set(IReadOnlyList<HomeRow> rows)
    {
        Clear(); Rows = rows; candidates = HeroCandidates(rows);
        BuildHero(candidates.FirstOrDefault());
        foreach (var row in rows.Where(x => x.Items.Count > 0))
        {
            var section = new StackPanel { Spacing = 10, Margin = new(48, 36, 0, 0) };
            var header = new Grid { Margin = new(0, 0, 48, 0) };
            header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var title = Text(row.Title, 22); title.FontWeight = FontWeights.Bold;
            header.Children.Add(title);
            var more = new Button
            {
                Content = "전체 보기  ›", FontSize = 13, Foreground = Theme.Sub,
                MinHeight = 0, MinWidth = 0, Height = 22, Background = Theme.Clear,
                BorderThickness = new(0), Padding = new(6, 2, 0, 2)
            };
            Grid.SetColumn(more, 1); header.Children.Add(more);
            // The row captured here is the one passed to Set, so More always receives that
            // original row.
            more.Click += async (_, _) => { if (More is not null) await More(row); };
            section.Children.Add(header);
            // Only continue and wide rows get their own templates; ranking and every other kind
            // use the poster template.
            var resource = row.Kind == "continue" ? "HomeContinue" : row.Kind == "wide" ? "HomeWide" : "HomePoster";
            var list = new HomeCardList
            {
                ItemContainerTransitions = [],
                ItemsSource = row.Items.Take(20).ToArray(),
                ItemTemplate = (Microsoft.UI.Xaml.DataTemplate)Microsoft.UI.Xaml.Application.Current.Resources[resource],
                SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true,
                Padding = new(0), Margin = new(-3, 0, 0, 0), Background=Theme.Bg
            };
            // ItemsPanelRoot exists only once the list has loaded, and Fit needs it to set the
            // panel margin, so Fit runs again here.
            list.Loaded += (_, _) => Fit();
            // Only containers being realized get interaction handlers. Containers entering the
            // recycle queue are skipped.
            list.ContainerContentChanging += (_, e) =>
            {
                if (!e.InRecycleQueue)
                    CardInteraction.AttachContainer(e.ItemContainer);
            };
            // A plain horizontal StackPanel realizes every item, at most 20 per rail, rather than
            // virtualizing them. Fit later sets its right margin.
            list.ItemsPanel = (Microsoft.UI.Xaml.Controls.ItemsPanelTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load("<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Orientation='Horizontal'/></ItemsPanelTemplate>");
            list.ItemContainerStyle = new(typeof(ListViewItem));
            list.ItemContainerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            list.ItemContainerStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Hidden);
            ScrollViewer.SetHorizontalScrollMode(list, ScrollMode.Enabled);
            ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollMode(list, ScrollMode.Disabled);
            // Continue rows play the card, falling back to Info when Play is unset. Every other
            // row opens Info. Nothing happens when AllowActivation rejects the list.
            list.ItemClick += async (_, e) =>
            {
                var action = row.Kind == "continue" ? Play ?? Info : Info;
                if (!CardInteraction.AllowActivation(list)) return;
                if (action is not null && e.ClickedItem is CardRow card) await action(card);
            };
            // Right-tap acts only when Info is set and the tapped element's data context is a
            // CardRow. Without Hide it opens info directly; otherwise it shows the continue menu.
            if (row.Kind == "continue") list.RightTapped += async (_, e) =>
            {
                if (!CardInteraction.AllowActivation(list) || Info is null || (e.OriginalSource as FrameworkElement)?.DataContext is not CardRow card) return;
                e.Handled = true;
                if (Hide is null) { await Info(card); return; }
                ContinueMenu.Show(list, e, card, Info, Hide);
            };
            lists.Add((list, row.Kind));
            // The second size per kind equals the item pitch Fit uses for the panel margin: 232
            // for ranking, 296 for wide and 184 for the rest.
            section.Children.Add(CardInteraction.Rail(list, row.Kind == "ranking" ? 256 : row.Kind == "wide" ? 214 : 308, row.Kind == "ranking" ? 232 : row.Kind == "wide" ? 296 : 184));
            stack.Children.Add(section);
        }
        // The message appears only when the row list itself is empty, not when every row has zero
        // items.
        if (rows.Count == 0) stack.Children.Add(new TextBlock { Text = "아직 표시할 작품이 없습니다.", Margin = new(28, 40, 28, 20), Foreground = Theme.Sub });
        stack.Children.Add(new Border { Height = 64 }); Fit();
    }
    /// <summary>
    /// Updates only the continue rails in place. It binds the first 20 items of the first continue
    /// row, and First throws if no such row exists. A removed card is dropped from the candidates
    /// by reference.
    /// </summary>
    internal void SetContinue(IReadOnlyList<HomeRow> rows, CardRow removed = null)
    {
        Rows = rows; var items = rows.First(x => x.Kind == "continue").Items;
        foreach (var pair in lists.Where(x => x.Kind == "continue"))
        {
            var rail = snapshotRails.FirstOrDefault(x => x.List == pair.List);
            if (rail is null) { pair.List.ItemsSource=items.Take(20).ToArray(); continue; }
            rail.Items.Clear();
            foreach (var item in items.Take(20)) rail.Items.Add(item);
        }
        if (removed is not null) candidates = candidates.Where(x => x != removed).ToArray();
    }
    /// <summary>
    /// The identity of a card across refreshes. Title takes part only when ItemId is not positive,
    /// so two itemless cards with the same origin and view id still differ by title.
    /// </summary>
    private static (Uri, long, long, string) HeroKey(CardRow card) => (card.Images.Origin, card.ViewId, card.ItemId, card.ItemId > 0 ? null : card.Title);
    /// <summary>
    /// Continue and ranking rows are excluded. Duplicates by HeroKey keep their first occurrence in
    /// row order, and the result is capped at five.
    /// </summary>
    private static CardRow[] HeroCandidates(IReadOnlyList<HomeRow> rows) =>
        rows.Where(row => row.Kind != "continue" && row.Kind != "ranking").SelectMany(row => row.Items)
        .DistinctBy(HeroKey).Take(5).ToArray();
    private void Fit()
    {
        // Below 100 pixels of width the control is treated as not laid out yet, and nothing is
        // resized.
        if (ActualWidth < 100) return;
        metrics.Fit(ActualWidth);
        // Uses the window width when a XamlRoot exists and the control width otherwise. The next
        // candidate's art is prefetched only when the decode width changes.
        int prefetch = PosterImage.DecodeWidth(XamlRoot?.Size.Width ?? ActualWidth, XamlRoot?.RasterizationScale ?? 1);
        if (candidates.Length > 1 && prefetch != prefetchPixels)
        {
            prefetchPixels = prefetch;
            PosterImage.Prefetch(candidates[(heroIndex + 1) % candidates.Length].Art, prefetch);
        }
        // With no featured card the hero is just 88 pixels of header space. Otherwise it is 60% of
        // the window height, clamped to 480–640: 900 gives 540 and 1200 gives 640.
        if (hero is not null) hero.Height = Featured is null ? 88 : Math.Clamp((XamlRoot?.Size.Height ?? 900) * 0.6, 480, 640);
        if (copy is not null) copy.MaxWidth = Math.Min(760, ActualWidth - 96);
        // The title is measured unconstrained at 52 and scaled down proportionally to fit min(760,
        // width − 96), never below 40. Available 700 with a desired width of 910 gives 52·700/910
        // = 40.
        if (heroTitle is not null)
        {
            heroTitle.FontSize = 52; heroTitle.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
            if (heroTitle.DesiredSize.Width > Math.Min(760, ActualWidth - 96))
                heroTitle.FontSize = Math.Clamp(52 * Math.Min(760, ActualWidth - 96) / heroTitle.DesiredSize.Width, 40, 52);
        }
        foreach (var pair in lists)
        {
            // Each list is at least 360 wide. The panel's right margin is the width modulo the
            // item pitch: a width of 1232 with pitch 184 gives a margin of 128.
            pair.List.Width = Math.Max(360, ActualWidth - 48);
            int pitch = pair.Kind == "ranking" ? 232 : pair.Kind == "wide" ? 296 : 184;
            if (pair.List.ItemsPanelRoot is StackPanel panel) panel.Margin = new(
                0, 0, pair.List.Width % pitch, 0);
            // Ranking rails have a fixed height. The others take their template's metric height
            // plus 56.
            pair.List.Height = pair.Kind == "ranking" ? 256
                : pair.Kind == "continue" ? metrics.ContinueHeight + 56
                : pair.Kind == "wide" ? metrics.WideHeight + 56
                : metrics.PosterHeight + 56;
            // After a resize, already-realized containers are passed to AttachContainer again.
            for (int i = 0; i < pair.List.Items.Count; i++)
                if (pair.List.ContainerFromIndex(i) is ContentControl item)
                    CardInteraction.AttachContainer(item);
        }
    }
    /// <summary>
    /// The diagnostic properties below inspect only realized containers. Unrealized indices return
    /// null and drop out.
    /// </summary>
    internal object[] TileStyleEvidence => lists.SelectMany(pair => Enumerable.Range(0, pair.List.Items.Count)
        .Select(i => pair.List.ContainerFromIndex(i))).OfType<ListViewItem>().Select(x => x.ContentTemplateRoot).OfType<HomeTile>()
        .Select(x => x.StyleEvidence).ToArray();
    /// <summary>
    /// Counts only cards whose template root has been laid out larger than 20 by 20 pixels.
    /// </summary>
    internal int RenderedCards => lists.Sum(pair => Enumerable.Range(0, pair.List.Items.Count).Count(i =>
        pair.List.ContainerFromIndex(i) is ListViewItem item && item.ContentTemplateRoot is FrameworkElement open && open.ActualWidth > 20 && open.ActualHeight > 20));
    internal int RenderedTitles => lists.Sum(pair => Enumerable.Range(0, pair.List.Items.Count).Count(i =>
        pair.List.ContainerFromIndex(i) is ListViewItem item && item.ContentTemplateRoot is HomeTile tile && tile.TitleShown));
    /// <summary>
    /// An anonymous layout snapshot with snake_case member names, built from the same
    /// realized-container checks.
    /// </summary>
    internal object LayoutEvidence => new
    {
        width = ActualWidth, rendered_cards = RenderedCards, rendered_titles = RenderedTitles,
        lists = lists.Select(x => new
        {
            kind = x.Kind,
            items = x.List.Items.Count,
            width = x.List.ActualWidth,
            height = x.List.ActualHeight,
            first = x.List.ContainerFromIndex(0) is not null
        }).ToArray(),
        hero_height = hero?.ActualHeight, rows = Rows.Select(x => new { x.Title, x.Kind, items = x.Items.Count }).ToArray(),
        poster_width = metrics.PosterWidth, wide_height = metrics.WideHeight, continue_width = metrics.ContinueWidth
    };
    /// <summary>
    /// Creates the hero grid at header height as child 0 of stack. Removing Tick before adding it
    /// keeps exactly one Rotate handler on the long-lived timer across rebuilds.
    /// </summary>
    private void BuildHero(CardRow card)
    {
        hero = new() { Background = Theme.Bg, Height = 88 };
        // The clip follows the grid's own bounds, so oversized art, such as a −60 margin, does not
        // paint outside the banner.
        hero.SizeChanged += (_, _) => { if (hero is not null) hero.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new(0, 0, hero.ActualWidth, hero.ActualHeight) }; };
        hero.PointerEntered += (_, _) => hovering = true;
        hero.PointerExited += (_, _) => hovering = false;
        stack.Children.Insert(0, hero);
        carousel.Stop(); carousel.Tick -= Rotate; carousel.Tick += Rotate; carousel.Start();
        if (card is not null) RenderHero(card);
    }
    /// <summary>
    /// Recomputes candidates and restarts at index 0. If the hero does not exist yet, it is built
    /// from the first candidate.
    /// </summary>
    private void UpdateSnapshotHero(IReadOnlyList<HomeRow> rows, Func<CardRow, CardRow> resolvePreviewHero)
    {
        candidates = HeroCandidates(rows); heroIndex = 0;
        var first = candidates.FirstOrDefault();
        if (hero is null) { BuildHero(first); return; }
        var current = Featured;
        // The featured card is first mapped through resolvePreviewHero, when that is supplied,
        // before comparing it with the new first candidate.
        if (current is not null && resolvePreviewHero is not null) current = resolvePreviewHero(current);
        // The same card still leads, so the existing scene is refreshed in place with the new
        // record instead of being rebuilt.
        if (current is not null && first is not null
            && HeroKey(current) == HeroKey(first))
        { RefreshHero(first); PerfTrace.Event("홈 배너 같은 작품 유지"); return; }
        // There is nothing shown and nothing to show, so the hero is left as it is.
        if (Featured is null && first is null) return;
        // Bumping the revision makes any cross-fade still waiting on art drop its scene.
        heroRevision++;
        var oldScenes = hero.Children.OfType<Grid>().ToArray();
        foreach (var scene in oldScenes) scene.Visibility = Visibility.Collapsed;
        Featured = null; refreshHero = null; copy = null; heroTitle = null; art = null;
        hero.Background = Theme.Bg;
        // replaceScene makes the new scene opaque and clickable immediately rather than fading it
        // in over the collapsed ones.
        if (first is not null) RenderHero(first, true);
        // Collapse the old scenes immediately and remove them once two frames have rendered.
        RemovePreviewScenes(hero, oldScenes);
    }
    /// <summary>
    /// Stores the newer record, lets the current scene redraw from it, and requests details once
    /// per card.
    /// </summary>
    private void RefreshHero(CardRow card)
    {
        Featured = card;
        refreshHero?.Invoke(card);
        EnrichHero(card);
    }
    private void Rotate(object sender, object e)
    {
        // No rotation happens while the pointer is over the hero, while the control is unloaded,
        // or while any ancestor is collapsed or transparent.
        if (hovering || !IsLoaded || !IsVisible() || candidates.Length <= 1) return;
        heroIndex = (heroIndex + 1) % candidates.Length;
        RenderHero(candidates[heroIndex]);
    }

    /// <summary>
    /// A z-index of 100 keeps the status above the hero scenes. Empty text collapses it.
    /// </summary>
    internal void SnapshotStatus(string text)
    {
        Canvas.SetZIndex(snapshotStatus, 100);
        snapshotStatus.Text = text;
        snapshotStatus.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// Returns the newer record recorded for this card when one exists, and otherwise the card
    /// itself.
    /// </summary>
    internal static CardRow CurrentSnapshotArtwork(CardRow card) =>
        snapshotArtwork.TryGetValue(card, out var art) ? art.Current ?? card : card;
    /// <summary>
    /// The in-place update path. It keeps matching rails and their containers, replaces only
    /// changed items, records artwork-only changes for deferred tile updates, drops rails that no
    /// longer match, and reorders the sections to follow the row order.
    /// </summary>
    internal void SnapshotRows(IReadOnlyList<HomeRow> rows, Func<CardRow, CardRow> resolvePreviewHero = null)
    {
        int rebound = 0;
        var queuedArt = new List<(SnapshotRail Rail, int Index, CardRow Key)>();
        // Rails whose sections were removed, for example by Clear, are forgotten before matching.
        snapshotRails.RemoveAll(x => !stack.Children.Contains(x.Section));
        // With no live rails, only the first new rail binds its cards right away, and the rest are
        // bound later by the timer.
        bool progressive = snapshotRails.Count == 0;
        Rows = rows; UpdateSnapshotHero(rows, resolvePreviewHero);
        if (snapshotStatus.Parent != hero)
        {
            // The hero may have been recreated, so the status text is moved into whichever hero
            // grid is current.
            if (snapshotStatus.Parent is Panel parent) parent.Children.Remove(snapshotStatus);
            hero.Children.Add(snapshotStatus);
        }
        snapshotStatus.Margin = new(48, Featured is null ? 64 : 96, 48, 0);

        var unused = snapshotRails.ToList();
        var reordered = new List<SnapshotRail>();
        foreach (var row in rows.Where(x => x.Items.Count > 0))
        {
            // The first unused rail with the same title and kind is reused, so duplicate rows pair
            // up in order.
            var existing = unused.FirstOrDefault(x => x.Row.Title == row.Title && x.Row.Kind == row.Kind);
            if (existing is null)
            {
                AddSnapshotRail(row, !progressive || reordered.Count == 0);
                // rebound counts the card bindings this snapshot caused, for the trace line below.
                var created = snapshotRails[^1]; rebound += created.Items.Count; reordered.Add(created); continue;
            }
            // Preserve existing containers and update only changed records.
            unused.Remove(existing);
            existing.Row = row;
            var next = row.Items.Take(20).ToArray();
            for (int i = 0; i < next.Length; i++)
            {
                if (i >= existing.Items.Count) { existing.Items.Add(next[i]); rebound++; }
                else if (existing.Items[i] with { Images = next[i].Images, Generation = next[i].Generation, Poster = next[i].Poster, Landscape = next[i].Landscape, IsShow = next[i].IsShow } != next[i])
                { existing.Items[i] = next[i]; rebound++; }
                else
                {
                    var currentItem = existing.Items[i];
                    var currentArt = CurrentSnapshotArtwork(currentItem);
                    // Compares against the artwork shown now, whether that is an override or the
                    // item. Images count only when the new record has a poster or landscape.
                    if (currentArt.IsShow != next[i].IsShow || currentArt.Poster != next[i].Poster
                        || currentArt.Landscape != next[i].Landscape
                        || ((next[i].Poster is not null || next[i].Landscape is not null)
                            && currentArt.Images != next[i].Images))
                    {
                        // The displayed instance stays in the collection, so its container is not
                        // rebound, and the newer artwork is recorded against that instance.
                        snapshotArtwork.GetOrCreateValue(currentItem).Current = next[i];
                        queuedArt.Add((existing, i, currentItem));
                    }
                }
            }
            while (existing.Items.Count > next.Length) existing.Items.RemoveAt(existing.Items.Count - 1);
            reordered.Add(existing);
        }
        // Rails with no matching row leave the stack, the sizing list and the rail registry.
        foreach (var rail in unused)
        {
            stack.Children.Remove(rail.Section);
            lists.RemoveAll(x => x.List == rail.List);
            snapshotRails.Remove(rail);
        }
        // Section i belongs at stack index i + 1 because the hero occupies index 0. A section is
        // moved only when it is misplaced. Rails appended after the spacer are pulled forward
        // here.
        for (int i = 0; i < reordered.Count; i++)
        {
            var section = reordered[i].Section;
            int target = i + 1;
            if (stack.Children.IndexOf(section) != target)
            {
                stack.Children.Remove(section);
                stack.Children.Insert(target, section);
            }
        }
        // The empty message checks the row count itself, so it stays hidden when rows exist even
        // if all of them are empty.
        snapshotEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (snapshotEmpty.Parent is null) stack.Children.Add(snapshotEmpty);
        if (snapshotFoot.Parent is null) stack.Children.Add(snapshotFoot);
        Fit();
        // Progressive binding is scheduled only when there are rails left unbound.
        if (progressive && reordered.Count > 1) ScheduleSnapshotRails();
        PerfTrace.Step($"홈 차이 카드 {rebound} · 그림 {queuedArt.Count}");
        if (queuedArt.Count > 0) QueueSnapshotArtwork(queuedArt, 0);
    }

    /// <summary>
    /// Builds a rail like Set does, but the list shows the rail's own observable collection. With
    /// bindCards false its ItemsSource stays null until ScheduleSnapshotRails binds it.
    /// </summary>
    private void AddSnapshotRail(HomeRow value, bool bindCards)
    {
        // The single-element array only filters out an empty row.
        foreach (var row in new[] { value }.Where(x => x.Items.Count > 0))
        {
            var rail = new SnapshotRail(row);
            var section = new StackPanel { Spacing = 10, Margin = new(48, 36, 0, 0) };
            var header = new Microsoft.UI.Xaml.Controls.Grid { Margin = new(0, 0, 48, 0) };
            header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var title = Text(row.Title, 22); title.FontWeight = FontWeights.Bold;
            header.Children.Add(title);
            var more = new Button
            {
                Content = "전체 보기  ›", FontSize = 13, Foreground = Theme.Sub,
                MinHeight = 0, MinWidth = 0, Height = 22, Background = Theme.Clear,
                BorderThickness = new(0), Padding = new(6, 2, 0, 2)
            };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(more, 1); header.Children.Add(more);
            // rail.Row is read at click time, so More receives whatever row the latest snapshot
            // stored.
            more.Click += async (_, _) => { if (More is not null) await More(rail.Row); };
            section.Children.Add(header);
            var resource = row.Kind == "continue" ? "HomeContinue" : row.Kind == "wide" ? "HomeWide" : "HomePoster";
            var list = new HomeCardList
            {
                ItemContainerTransitions = [],
                ItemsSource = bindCards ? rail.Items : null,
                ItemTemplate = (Microsoft.UI.Xaml.DataTemplate)Microsoft.UI.Xaml.Application.Current.Resources[resource],
                SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true,
                Padding = new(0), Margin = new(-3, 0, 0, 0), Background=Theme.Bg
            };
            list.Loaded += (_, _) => Fit();
            list.ContainerContentChanging += (_, e) =>
            {
                if (!e.InRecycleQueue)
                    CardInteraction.AttachContainer(e.ItemContainer);
            };
            list.ItemsPanel = (Microsoft.UI.Xaml.Controls.ItemsPanelTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load("<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Orientation='Horizontal'/></ItemsPanelTemplate>");
            list.ItemContainerStyle = new(typeof(ListViewItem));
            list.ItemContainerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            list.ItemContainerStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Hidden);
            ScrollViewer.SetHorizontalScrollMode(list, ScrollMode.Enabled);
            ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollMode(list, ScrollMode.Disabled);
            list.ItemClick += async (_, e) =>
            {
                var action = row.Kind == "continue" ? Play ?? Info : Info;
                if (!CardInteraction.AllowActivation(list)) return;
                if (action is not null && e.ClickedItem is CardRow card) await action(card);
            };
            if (row.Kind == "continue") list.RightTapped += async (_, e) =>
            {
                if (!CardInteraction.AllowActivation(list) || Info is null || (e.OriginalSource as FrameworkElement)?.DataContext is not CardRow card) return;
                e.Handled = true;
                if (Hide is null) { await Info(card); return; }
                var menu = new MenuFlyout();
                var info = new MenuFlyoutItem { Text = "작품 정보" };
                info.Click += async (_, _) => await Info(card);
                var remove = new MenuFlyoutItem { Text = "이어보기에서 제거" };
                remove.Click += async (_, _) => await Hide(card);
                menu.Items.Add(info); menu.Items.Add(remove);
                // The menu opens at the tap position on the tapped element, falling back to the
                // list.
                menu.ShowAt((e.OriginalSource as FrameworkElement) ?? list, e.GetPosition((e.OriginalSource as FrameworkElement) ?? list));
            };
            // SnapshotRows reads snapshotRails[^1] right after this call, so the rail must be
            // appended here.
            rail.List = list; rail.Section = section; snapshotRails.Add(rail);
            lists.Add((list, row.Kind));
            section.Children.Add(CardInteraction.Rail(list, row.Kind == "ranking" ? 256 : row.Kind == "wide" ? 214 : 308, row.Kind == "ranking" ? 232 : row.Kind == "wide" ? 296 : 184));
            stack.Children.Add(section);
        }
    }
    /// <summary>
    /// Waits until two frames have rendered, then binds one still-unbound, still-present rail every
    /// 32 ms. When none remain, the timer stops and the field is cleared so later snapshots can
    /// schedule again.
    /// </summary>
    private void ScheduleSnapshotRails()
    {
        if (snapshotRailTimer is not null) return;
        var timer = snapshotRailTimer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(32);
        timer.Tick += (_, _) =>
        {
            var rail = snapshotRails.FirstOrDefault(x => x.List.ItemsSource is null && stack.Children.Contains(x.Section));
            if (rail is not null) rail.List.ItemsSource = rail.Items;
            else { timer.Stop(); snapshotRailTimer = null; }
        };
        int frames = 0;
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += OnFirstFrame;
        void OnFirstFrame(object sender, object e)
        {
            if (++frames < 2) return;
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnFirstFrame; timer.Start();
        }
    }
    /// <summary>
    /// Waits two rendered frames, then removes the given scenes at low priority. If the hero grid
    /// has been replaced in the meantime, nothing is removed.
    /// </summary>
    private void RemovePreviewScenes(Grid host, Grid[] scenes)
    {
        if (scenes.Length == 0) return;
        int frames = 0;
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += OnRendering;
        void OnRendering(object sender, object e)
        {
            if (++frames < 2) return;
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnRendering;
            DispatcherQueue.TryEnqueue(
                Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
            {
                if (hero != host) return;
                foreach (var scene in scenes) host.Children.Remove(scene);
            });
        }
    }
    /// <summary>
    /// Updates at most eight tiles per low-priority dispatch and chains the remainder: 20 entries
    /// take three dispatches covering 0–7, 8–15 and 16–19.
    /// </summary>
    private void QueueSnapshotArtwork(List<(SnapshotRail Rail, int Index, CardRow Key)> artwork, int start)
    {
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            int end = Math.Min(start + 8, artwork.Count);
            for (int i = start; i < end; i++)
            {
                var (rail, index, key) = artwork[i];
                // An entry is skipped when its slot no longer holds the same instance or its rail
                // has left the stack. Only realized HomeTile containers are updated.
                if (index >= rail.Items.Count || !ReferenceEquals(rail.Items[index], key)
                    || !stack.Children.Contains(rail.Section)) continue;
                if (rail.List.ContainerFromIndex(index) is ListViewItem {
                        ContentTemplateRoot: HomeTile tile }) tile.UpdateSnapshotArtwork(key);
            }
            if (end < artwork.Count) QueueSnapshotArtwork(artwork, end);
        });
    }
    /// <summary>
    /// Row is replaced by each snapshot. Items starts as the first 20 cards and is then edited in
    /// place. List and Section are assigned right after construction.
    /// </summary>
    private sealed class SnapshotRail(HomeRow row)
    {
        public HomeRow Row = row;
        public readonly ObservableCollection<CardRow> Items =
            new(row.Items.Take(20));
        public ListView List;
        public StackPanel Section;
    }
    /// <summary>
    /// Gives the weak table a mutable value, so a card's override can change without re-adding the
    /// key.
    /// </summary>
    private sealed class SnapshotArtwork
    { public CardRow Current; }
    /// <summary>
    /// Builds a fresh scene for the card. When an older scene exists and replaceScene is false, the
    /// new scene starts invisible and unclickable, waits up to ten seconds for its art and then
    /// cross-fades. A timeout, a failure or a newer render removes it and leaves the old scene in
    /// place.
    /// </summary>
    private async void RenderHero(CardRow card, bool replaceScene = false)
    {
        if (hero is null) return;
        var revision = ++heroRevision; var host = hero;
        var oldScenes = hero.Children.OfType<Grid>().ToArray();
        // With replaceScene, no scene is treated as old, so the new one is shown at once and the
        // caller handles the earlier scenes.
        var oldScene = replaceScene ? null : oldScenes.LastOrDefault();
        var previousFeatured = Featured; var previousArt = art; var previousTitle = heroTitle; var previousRefresh = refreshHero;
        var scene = new Grid
        {
            Opacity = oldScene is null ? 1 : 0, IsHitTestVisible = oldScene is null
        };
        // Featured switches before any fade, so detail completions and snapshots compare against
        // the incoming card.
        Featured = card; art = new() { HeroBackground = true };
        scene.Children.Add(art);
        var incomingArt = art;
        scene.Children.Add(new Border { Background = Theme.Fade(false), IsHitTestVisible = false });
        scene.Children.Add(new Border { Background = Theme.Fade(true), IsHitTestVisible = false });
        scene.Children.Add(new Border { Background = Theme.TopFade(), Height = 110, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false });
        Border sharp = null;
        PosterImage poster = null;
        // The previous copy panel is kept so the cross-fade can fade it out.
        var oldCopy = copy;
        copy = new()
        {
            Width = 760, Spacing = 14, Margin = new(48, 0, 0, 64),
            VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left
        };
        var incomingCopy = copy; ClipHeroControl(incomingCopy);
        var label = Text("", 13); label.Foreground = Theme.Accent; label.FontWeight = FontWeights.Bold; copy.Children.Add(label);
        var name = heroTitle = Text("", 52); name.FontFamily = Theme.Font; name.FontWeight = FontWeights.ExtraBold; name.TextWrapping = TextWrapping.Wrap; name.MaxLines = 2; copy.Children.Add(name);
        var meta = Text("", 13); meta.Foreground = Theme.Sub; copy.Children.Add(meta);
        var synopsis = Text("", 16); synopsis.MaxWidth = 560; synopsis.HorizontalAlignment = HorizontalAlignment.Left; synopsis.TextWrapping = TextWrapping.Wrap; synopsis.MaxLines = 3; synopsis.Foreground = Theme.Sub; copy.Children.Add(synopsis);
        ProgressBar progress = null; TextBlock remain = null;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var play = new Button
        {
            Height = 48, MinWidth = 160, FontSize = 16, FontWeight = FontWeights.Bold,
            Background = Theme.Ink, Foreground = Theme.PrimaryInk, CornerRadius = new(8), Padding = new(22, 0, 22, 0)
        };
        play.Click += async (_, _) => { if (Play is not null) await Play(card); };
        actions.Children.Add(play);
        var info = new Button
        {
            Content = "ⓘ 작품 정보", Height = 48, FontSize = 16,
            FontWeight = FontWeights.Medium, Background = Theme.Glass,
            CornerRadius = new(8), Padding = new(22, 0, 22, 0)
        };
        info.Click += async (_, _) => { if (Info is not null) await Info(card); };
        actions.Children.Add(info);
        copy.Children.Add(actions);
        scene.Children.Add(copy);
        var dots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 8, 0, 0)};
        copy.Children.Add(dots);
        CardRow rendered = null;
        // Redraws this scene from a newer record of the card. The art is reset only when the
        // poster, the landscape or the image origin changed, or when the art has not loaded yet
        // and the images differ. The text is always rewritten.
        refreshHero = nextCard =>
        {
            // Without a landscape image, the art fills the banner blurred at 0.45 opacity behind a
            // sharp poster frame on the right. Otherwise the art starts a quarter of the width in
            // from the left.
            card = nextCard; bool noSharp = string.IsNullOrWhiteSpace(card.Landscape);
            if (rendered is null || rendered.Poster != card.Poster
                || rendered.Landscape != card.Landscape
                || rendered.Images.Origin != card.Images.Origin
                || (!incomingArt.HasImage && rendered.Images != card.Images))
            {
                // The empty-hero background is used only when the card has neither a landscape nor
                // a poster.
                host.Background = noSharp && string.IsNullOrWhiteSpace(card.Poster)
                    ? Theme.EmptyHero() : Theme.Bg;
                incomingArt.LowQuality = noSharp;
                incomingArt.Margin = noSharp ? new(-60)
                    : new(ActualWidth * 0.25, 0, 0, 0);
                incomingArt.Opacity = noSharp ? 0.45 : 1;
                incomingArt.DataContext = card.Art;
                // The poster frame is created at most once per scene and inserted just below the
                // copy panel.
                if (noSharp && sharp is null)
                {
                    poster = new();
                    sharp = new()
                    {
                        Child = poster, Background = Theme.Surface, CornerRadius = new(8),
                        Width = 220, Height = 330, Margin = new(0, 0, 96, 0),
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Theme.PosterShadow(sharp, incomingArt); ClipHeroControl(sharp);
                    scene.Children.Insert(
                        scene.Children.IndexOf(incomingCopy), sharp);
                }
                if (sharp is not null)
                {
                    sharp.Visibility = noSharp ? Visibility.Visible : Visibility.Collapsed;
                    poster.DataContext = noSharp ? card : null;
                }
            }
            label.Text = card.Progress > 0 ? "이어서 보기" : "";
            name.Text = card.Title;
            meta.Text = card.Metadata.Length > 0 ? card.Metadata : card.Year;
            synopsis.Text = card.Description;
            // The progress bar and remaining-time text are created for the first card that has
            // progress, inserted before the action row, and only toggled afterwards.
            if (card.Progress > 0 && progress is null)
            {
                progress = new() { Width = 360, Height = 4, Foreground = Theme.Accent, HorizontalAlignment = HorizontalAlignment.Left };
                remain = Text("", 13); remain.Foreground = Theme.Sub;
                int actionsIndex = incomingCopy.Children.IndexOf(actions);
                incomingCopy.Children.Insert(actionsIndex, progress);
                incomingCopy.Children.Insert(actionsIndex + 1, remain);
            }
            if (progress is not null) { progress.Value = card.ProgressPercent; progress.Visibility = remain.Visibility = card.Progress>0 ? Visibility.Visible : Visibility.Collapsed;
                remain.Text = card.Remaining; }
            // With progress and ContinueNumber 3, the label includes the episode prefix "3화 ";
            // without a positive number that prefix is omitted.
            play.Content = card.Progress > 0 ? "▶ " + (card.ContinueNumber is > 0 ? card.ContinueNumber + "화 " : "") + "이어보기" : "▶ 보기";
            UpdateHeroDots(dots);
            rendered = card;
        };
        // The scene is filled before it is added, and Fit then sizes the new title and banner.
        refreshHero(card); host.Children.Add(scene); Fit();
        if (candidates.Length > 1)
        {
            // The art of the candidate after heroIndex is decoded ahead of time at the current
            // window width.
            var next = candidates[(heroIndex + 1) % candidates.Length].Art;
            double width = XamlRoot?.Size.Width ?? ActualWidth;
            PosterImage.Prefetch(next, PosterImage.DecodeWidth(width, XamlRoot?.RasterizationScale ?? 1));
        }
        if (oldScene is not null)
        {
            // The wait resumes on the UI context. A fault or timeout becomes false, and reading
            // the exception marks it as observed.
            var ready = await incomingArt.Ready.WaitAsync(TimeSpan.FromSeconds(10)).ContinueWith(t =>
            {
                _ = t.Exception; return t.IsCompletedSuccessfully && t.Result;
            }, TaskScheduler.FromCurrentSynchronizationContext());
            if (revision != heroRevision || hero != host) { host.Children.Remove(scene); return; }
            if (!ready)
            {
                host.Children.Remove(scene);
                Featured = previousFeatured; copy = oldCopy; heroTitle = previousTitle; art = previousArt; refreshHero = previousRefresh;
                return;
            }
            scene.IsHitTestVisible = true;
            // The scene fades in over 400 ms, the new copy fades in during the last 200 ms and the
            // old copy fades out during the first 200 ms. On completion every scene that existed
            // before this render is removed.
            var fade = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(400) };
            Storyboard.SetTarget(fade, scene); Storyboard.SetTargetProperty(fade, "Opacity");
            var storyboard = new Storyboard();
            storyboard.Children.Add(fade);
            incomingCopy.Opacity = 0;
            var copyFade = new DoubleAnimation
            { From = 0, To = 1, BeginTime = TimeSpan.FromMilliseconds(200),
              Duration = TimeSpan.FromMilliseconds(200) };
            Storyboard.SetTarget(copyFade, incomingCopy);
            Storyboard.SetTargetProperty(copyFade, "Opacity");
            storyboard.Children.Add(copyFade);
            if (oldCopy is not null)
            {
                var oldCopyFade = new DoubleAnimation
                { From = 1, To = 0,
                  Duration = TimeSpan.FromMilliseconds(200) };
                Storyboard.SetTarget(oldCopyFade, oldCopy);
                Storyboard.SetTargetProperty(oldCopyFade, "Opacity");
                storyboard.Children.Add(oldCopyFade);
            }
            storyboard.Completed += (_, _) =>
            {
                scene.Opacity = 1;
                incomingCopy.Opacity = 1;
                foreach (var pop in oldScenes) host.Children.Remove(pop);
            };
            storyboard.Begin();
            ReviewTrace.Write("hero-crossfade", new { milliseconds = 400, next_prefetched = true });
        }
        // Details are requested once per card, whether or not a cross-fade ran.
        EnrichHero(card);
    }
    /// <summary>
    /// Trims or adds dot buttons until they match the candidate count, then widens and brightens
    /// the dot at heroIndex. A click jumps straight to that candidate.
    /// </summary>
    private void UpdateHeroDots(StackPanel dots)
    {
        while (dots.Children.Count > candidates.Length) dots.Children.RemoveAt(dots.Children.Count - 1);
        for (int index = 0; index < candidates.Length; index++)
        {
            if (index == dots.Children.Count)
            {
                int captured = index;
                var button = new Button
                {
                    Content = new Border { Height = 4, CornerRadius = new(2) },
                    MinWidth = 0, MinHeight = 20, Padding = new(0),
                    Background = Theme.Clear, BorderThickness = new(0)
                };
                button.Click += (_, _) =>
                {
                    // Candidates can shrink after a dot is built, so an index that is now out of
                    // range is ignored.
                    if (captured >= candidates.Length) return;
                    heroIndex = captured; RenderHero(candidates[captured]);
                };
                dots.Children.Add(button);
            }
            var mark = (Border)((Button)dots.Children[index]).Content;
            mark.Width = index == heroIndex ? 22 : 8; mark.Background = index == heroIndex ? Theme.Ink : Theme.Mute;
        }
    }
    /// <summary>
    /// The key is HeroKey. A repeated key fails Add, so details are fetched at most once
    /// per card until Clear. The fetch runs without being awaited.
    /// </summary>
    private void EnrichHero(CardRow card)
    {
        if (HeroDetails is null || !enriched.Add(HeroKey(card))) return;
        _ = CompleteHero(card);
    }
    /// <summary>
    /// Exposes no child peers while the home view is hidden.
    /// </summary>
    private sealed class HomeAutomationPeer(HomeCanvas owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override System.Collections.Generic.IList<AutomationPeer> GetChildrenCore() =>
            ((HomeCanvas)Owner).IsVisible() ? base.GetChildrenCore() : null;
    }
    // Hide the whole Home peer tree while any ancestor is collapsed or fully transparent.
    private bool IsVisible()
    {
        // Walks from this control up through its visual parents. A single collapsed or
        // zero-opacity ancestor makes the whole view count as hidden.
        for (DependencyObject current = this; current is not null;
            current = VisualTreeHelper.GetParent(current))
            if (current is UIElement visual && (visual.Visibility == Visibility.Collapsed
                || visual.Opacity == 0)) return false;
        return true;
    }
    /// <summary>
    /// The result is ignored when it is null, when nothing is featured, or when its Generation
    /// differs from the featured card's. Otherwise it replaces matching candidates, and it
    /// refreshes the hero only if the same card with unchanged images is still shown. Any exception
    /// ends the method with no effect.
    /// </summary>
    private async Task CompleteHero(CardRow card)
    {
        try
        {
            var full = await HeroDetails(card);
            if (full is null || Featured is null || full.Generation != Featured.Generation) return;
            for (int i = 0; i < candidates.Length; i++)
                if (HeroKey(candidates[i]) == HeroKey(full)) candidates[i] = full;
            if (HeroKey(Featured) == HeroKey(card) && Featured.Images == full.Images) RefreshHero(full);
        }
        catch { }
    }
}
