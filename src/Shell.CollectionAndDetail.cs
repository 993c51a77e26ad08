/*
 * Builds and drives the collection grid and title detail pages that overlay the main body. A row's
 * items open in a wrap grid whose card size follows a poster-scale slider and the grid's width,
 * and a card opens details through OpenDetails. Episode clicks go through a serialized activation
 * that loads versions before StartVod. Closing a page waits for an idle dispatcher turn, then
 * restores the captured scroll offsets and focus. Revision counters and cancellation scopes, reset
 * by StopDetails, make late async results drop out, and the watchlist heart posts or deletes
 * entries on the bound client.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    /// <summary>
    /// Builds the collection layer once: a header with a back button, the title and a poster-size
    /// control, above the card grid. It also adds both layers to root and wires the detail canvas.
    /// </summary>
    private void InitializeContentPages()
    {
        detailLayer.Background = Theme.Bg; detailLayer.Children.Add(detail);
        Grid.SetRow(detailLayer, 0); Grid.SetRowSpan(detailLayer, 2); root.Children.Add(detailLayer);
        collectionLayer.Background = Theme.Bg;
        collectionLayer.RowDefinitions.Add(new() { Height = GridLength.Auto });
        collectionLayer.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        StackPanel header = new() { Spacing = 16, Margin = new(24, 12, 24, 20) };
        Button back = new() { Content = "‹  돌아가기" };
        back.Click += async (_, _) => await CloseCollection();
        header.Children.Add(back);
        Grid toolbar = new();
        toolbar.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        toolbar.Children.Add(collectionTitle);
        StackPanel posterControl = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
        Grid icon = new() { Width = 18, Height = 18 };
        // The icon is a 2x2 grid of four 5px outlined squares; square i goes to row i / 2 and
        // column i % 2, so i = 3 lands at row 1, column 1.
        for (int i = 0; i < 2; i++) { icon.RowDefinitions.Add(new()); icon.ColumnDefinitions.Add(new()); }
        for (int i = 0; i < 4; i++)
        {
            Border rectangle = new() { BorderBrush = Theme.Sub, BorderThickness = new(1.2), Width = 5, Height = 5 };
            Grid.SetRow(rectangle, i / 2); Grid.SetColumn(rectangle, i % 2); icon.Children.Add(rectangle);
        }
        posterControl.Children.Add(icon); posterControl.Children.Add(collectionScale);
        Grid.SetColumn(posterControl, 1); toolbar.Children.Add(posterControl);
        header.Children.Add(toolbar);
        collectionLayer.Children.Add(header);
        AutomationProperties.SetName(collectionScale, "포스터 크기");
        collectionScale.Value = catalog.PosterScale.Value;
        // The slider only applies a size while the collection is open, so ShowCollection can
        // preset Value before setting collectionOpen without triggering a resize. The value is
        // rounded to an int before it is applied, and the grid is then refitted.
        collectionScale.ValueChanged += async (_, e) => { if (collectionOpen) { await catalog.ApplyPosterSizeAsync((int)Math.Round(e.NewValue), !DevProfile.Testing); FitCollection(); } };
        collectionCards.ItemTemplate = (DataTemplate)Application.Current.Resources["CollectionPosterCard"];
        collectionCards.ItemContainerStyle = new(typeof(GridViewItem));
        collectionCards.ItemContainerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        collectionCards.ItemContainerStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
        collectionCards.SizeChanged += (_, _) => FitCollection();
        // The GridView can create its panel late, after row measurement.  Fit
        // every layout pass, not only the first SizeChanged, before exposing it.
        collectionCards.LayoutUpdated += (_, _) => FitCollection();
        collectionCards.Margin = new(24, 0, 24, 24);
        collectionCards.ItemClick += async (_, e) =>
        {
            if (e.ClickedItem is CardRow item) await OpenDetails(item, false);
        };
        Grid.SetRow(collectionCards, 1); collectionLayer.Children.Add(collectionCards);
        Grid.SetRow(collectionLayer, 1); root.Children.Add(collectionLayer);
        ConnectVaultSearch();
        ConnectVaultExtras();
        // Removing and re-adding detailLayer makes it root's last child, so it draws above
        // collectionLayer and anything the two Connect calls added. It spans both rows and covers
        // the whole shell.
        root.Children.Remove(detailLayer); root.Children.Add(detailLayer);
        ConnectDetail();
    }

    private void ConnectDetail()
    {
        detail.Scrolled = offset => { if (detailOpen) HeaderScroll(offset); };
        detail.ActivateMetadata = ActivateDetailMetadata;
        detail.ActivatePerson = OpenDetailPerson;
        detail.BindVaultItem = BindVideoFavorite;
        // A null library makes both cast checks false. Spoiler cast additionally needs
        // SpoilerAccess to be open.
        detail.CanOpenVaultCast = () => detailLibrary?.Spoiler == true && SpoilerAccess.IsOpen;
        detail.CanOpenPublicCast = () => detailLibrary?.Spoiler == false;
        detail.Back.Click += async (_, _) => await CloseDetails();
        detail.Play.Click += async (_, _) => await DefaultDetailPlay();
        detail.First.Click += async (_, _) => await PlayFirstEpisode();
        // Retry reopens the same card with the second argument set to true. Nothing happens when
        // no card is current.
        detail.Retry.Click += async (_, _) => { if (detailCard != null) await OpenDetails(detailCard, true); };
        detail.SelectSeason = season => LoadDetailEpisodes(season, false);
        // Loads the next episode page of the selected season, or completes immediately when no
        // season is selected.
        detail.LoadMore = () => detail.SelectedSeason is { } season ? LoadDetailEpisodes(season, true) : Task.CompletedTask;
        detail.Episodes.ItemClick += async (_, e) => { if (e.ClickedItem is EpisodeRow row) await PlayDetailEpisode(row); };
    }

    /// <summary>
    /// Repeated clicks on the episode already activating share its pending task. Any other click
    /// starts a new activation that supersedes the old one through episodePlayRevision.
    /// </summary>
    private Task PlayDetailEpisode(EpisodeRow episode)
    {
        // Ignores the click while details are closed, a VOD session exists or is closing, or the
        // episode is not in the current episode list.
        if (!detailOpen || vodSession != null || vodClosing ||
            !detailEpisodes.Any(x => x.Id == episode.Id)) return Task.CompletedTask;
        // Serialize activations against metadata and version readiness, not just
        // starting a VOD. Otherwise a late version response can overwrite another
        // episode's VodUrl and pair its progress key with a different media.
        if (activatingEpisode == episode.Id && episodeActivation is { IsCompleted: false })
            return episodeActivation;
        activatingEpisode = episode.Id;
        long revision = ++episodePlayRevision;
        return episodeActivation = PlayDetailEpisodeCore(episode.Id, revision, detailRevision);
    }

    /// <summary>
    /// After the versions load, playback starts only if this is still the newest activation, the
    /// detail page it started from is still current, the versions belong to this episode, and a
    /// version is selected.
    /// </summary>
    private async Task PlayDetailEpisodeCore(long metadataId, long playRevision, long startDetailRevision)
    {
        try
        {
            await LoadDetailVersions(metadataId);
            if (playRevision != episodePlayRevision || !DetailCurrent(startDetailRevision) ||
                versionTarget != metadataId || !versionsReceived ||
                detail.Versions.SelectedItem is not VersionRow) return;
            await StartVod();
        }
        finally { if (playRevision == episodePlayRevision) activatingEpisode = null; }
    }

    /// <summary>
    /// A person action opens the person page. A bonus video (play_preview) plays in the player as
    /// a preview session: its address is loaded as a ready source, with no playback decision and
    /// no progress reports, and Back or its end closes it to this page. Any other item whose value
    /// is a title id is a related work, opened as the favourite-work path opens a title: its
    /// view_item_id is read first, then its own detail page opens.
    /// </summary>
    private async Task ActivateDetailMetadata(MetadataItem item)
    {
        if (item.Action is "open_person" or "actor_ppkey") { await OpenPerson(item); return; }
        if (!detailOpen || api == null || detailClient is not { } client || detailLibrary is not { } library
            || detailDocument is not { } document || detailCard is not { } card || detailScope is null) return;
        var revision = detailRevision;
        if (item.Action == "play_preview")
        {
            if (vodSession != null || vodClosing || vodStartPending || string.IsNullOrWhiteSpace(item.Value)) return;
            try
            {
                var uri = VodSource.SafeUri(client.BaseAddress!, item.Value);
                // The client's headers go only to its own origin.
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (uri.Authority == client.BaseAddress!.Authority)
                    foreach (var header in client.DefaultRequestHeaders) headers[header.Key] = string.Join(", ", header.Value);
                var reopen = new VodReopen { owner = this, stamp = epoch, content = contentGeneration, library = library };
                var created = new VodSession(Client(client.BaseAddress!, client.DefaultRequestHeaders.Authorization?.Parameter),
                    vod, device, 0, library.Id, document.ViewItemId, 0, new("preview", "preview", "preview"),
                    () => reopen.IsStillCurrent() && vodSession != null && !vodClosing, VodTestSilent, false, null, null,
                    new VodSource(uri, headers, "ready", "", null, null, null, 0));
                var close = new VodClose { active = created, reopen = reopen };
                created.StopRequested = reason => _ = window.DispatcherQueue.TryEnqueue(() => close.OnClosed(reason));
                vodSession = created;
                // The preview is no episode: closing it records no duration or progress.
                playingEpisode = null;
                created.Volume(vod.Volume.Value);
                vod.SetTitle(card.Title + " · " + item.Title);
                vod.SetMarkers([]); vod.SetEpisodes([], 0, []);
                vod.Status.Text = "재생을 준비하고 있습니다…";
                SetVodImmersive(true); vodLayer.Visibility = Visibility.Visible; detailLayer.Visibility = Visibility.Collapsed;
                vod.Back.Focus(FocusState.Programmatic);
                await created.Start();
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                if (vodSession != null) await CloseVod(true, "start");
                else if (DetailCurrent(revision)) detail.Status.Text = "영상을 재생할 수 없습니다.";
            }
            return;
        }
        if (!long.TryParse(item.Value, out var id) || id <= 0) return;
        try
        {
            using var workJson = await ReadDetail(client, $"libraries/{library.Id}/{(library.Kind == "tv" ? "shows" : "movies")}/{id}", detailScope.Token);
            if (!DetailCurrent(revision)) return;
            var itemId = DetailWire.Number(workJson.RootElement, "view_item_id") ?? 0;
            if (itemId > 0)
                await OpenDetails(new CardRow(item.Title, "", item.Title, item.Image, card.ViewId, itemId, card.Images, card.Generation,
                    MetadataId: id, IsShow: library.Kind == "tv"));
            else detail.Status.Text = "이 작품의 정보를 찾을 수 없습니다.";
        }
        catch (OperationCanceledException) { }
        catch (Exception failure) when (failure is HttpRequestException or JsonException or InvalidDataException or IOException)
        {
            if (DetailCurrent(revision)) detail.Status.Text = "작품 정보를 불러오지 못했습니다.";
        }
    }

    // Size and fill the visible wrap grid so opening one page and changing its
    // intrinsic width does not leave a stale layout. Measure only while visible:
    // the hidden body can still be part of XAML layout with an ancestor width,
    // and a poster sized from that ancestor would be clipped when revealed.
    private void FitCollection()
    {
        // Widths under 40 are treated as not yet laid out. Bailing out here also keeps the last
        // metrics intact.
        if (!collectionOpen || collectionCards.ActualWidth < 40) return;
        double available = collectionCards.ActualWidth - 20;
        // Subtracts 20 for the grid's chrome and allows 12 of gap per card. If ActualWidth were
        // 1000 and the poster width 150: available 980, columns floor(980 / 162) = 6, width
        // floor(980 / 6) - 12 = 151, card height 226.5, and grid items 163 by 296.5.
        int columns = Math.Max(1, (int)Math.Floor(available / (PosterSizing.Width((int)collectionScale.Value) + 12)));
        double width = Math.Max(24, Math.Floor(available / columns) - 12);
        // Metrics are rewritten only when the width moves by more than 0.1. LayoutUpdated calls
        // this on every pass, so same-size passes change no bound values.
        if (Math.Abs(collectionMetrics.CardWidth - width) > 0.1)
        {
            collectionMetrics.CardWidth = width;
            collectionMetrics.CardHeight = width * 1.5;
        }
        // The panel may not exist yet. A later LayoutUpdated pass sets its item size then.
        if (collectionCards.ItemsPanelRoot is ItemsWrapGrid grid)
        {
            grid.ItemWidth = width + 12;
            grid.ItemHeight = width * 1.5 + 70;
        }
    }

    /// <summary>
    /// Walks from the focused control up the visual tree and records every ScrollViewer ancestor's
    /// offsets, innermost first. Returns null, with an empty list, when there is no XamlRoot or the
    /// focused element is not a Control.
    /// </summary>
    private Control? CaptureReturn(List<(ScrollViewer Scroll, double X, double Y)> offsets)
    {
        offsets.Clear();
        Control? focus = root.XamlRoot == null ? null : FocusManager.GetFocusedElement(root.XamlRoot) as Control;
        for (DependencyObject? node = focus; node != null; node = VisualTreeHelper.GetParent(node))
            if (node as ScrollViewer is { } scroll)
                offsets.Add((scroll, scroll.HorizontalOffset, scroll.VerticalOffset));
        return focus;
    }

    private async Task RestoreReturn(Control? focus, List<(ScrollViewer Scroll, double X, double Y)> offsets)
    {
        // Captured before yielding so the restore is abandoned if content is regenerated or
        // another detail page opens during the wait.
        long generation = contentGeneration;
        long revision = detailRevision;
        // ItemsControl may populate the element tree outside the dispatcher turn
        // that closed the page.  Wait until the tree is idle so restoring focus
        // can see the library/collection controls that actually return.
        TaskCompletionSource turn = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // If the low-priority item cannot be queued, nothing is restored.
        if (!root.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
                () => turn.TrySetResult())) return;
        await turn.Task;
        if (closed || generation != contentGeneration || revision != detailRevision || detailOpen)
            return;
        root.UpdateLayout();
        // Offsets are applied without animation before focusing, so focusing does not scroll from
        // a stale position. Focus is skipped for controls that have since been unloaded.
        foreach ((ScrollViewer scroll, double x, double y) in offsets) scroll.ChangeView(x, y, null, true);
        if (focus?.IsLoaded == true) focus.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Bumping every revision makes in-flight continuations that compare a captured revision
    /// discard their results. Each scope is cancelled before it is disposed and nulled. The HTTP
    /// client is disposed only when this page owns it.
    /// </summary>
    private void StopDetails()
    {
        ClearPreparedNext();
        detailSeasons = Array.Empty<SeasonRow>();
        episodePlayRevision++;
        activatingEpisode = null;
        episodeActivation = null;
        detailRevision++; episodeRevision++; versionRevision++;
        detailScope?.Cancel(); episodeScope?.Cancel(); versionScope?.Cancel();
        detailScope?.Dispose(); episodeScope?.Dispose(); versionScope?.Dispose();
        detailScope = null; episodeScope = null; versionScope = null;
        if (ownsDetailClient) detailClient?.Dispose();
        detailClient = null; ownsDetailClient = false;
        versionTarget = null; versionsReceived = false; detailDocument = null; detailLibrary = null; detailEpisodes.Clear();
    }

    /// <summary>
    /// Resets both pages at once without restoring focus or scroll, and drops the captured return
    /// state.
    /// </summary>
    private void DismissContentPages()
    {
        DismissPeople();
        StopDetails();
        detailOpen = collectionOpen = false;
        detailLayer.Visibility = collectionLayer.Visibility = Visibility.Collapsed; body.Visibility = Visibility.Visible;
        detail.Clear(); collectionCards.ItemsSource = null; detailCard = null; detailReturnFocus = collectionReturnFocus = null;
        detailScroll.Clear(); collectionScroll.Clear();
    }

    private void ShowCollection(HomeRow row)
    {
        // Refuses while either page is already open, or when any row item fails Live.
        if (detailOpen || collectionOpen || row.Items.Any(x => !Live(x))) return;
        collectionReturnFocus = CaptureReturn(collectionScroll);
        collectionScale.Value = catalog.PosterScale.Value;
        collectionTitle.Text = row.Title; collectionCards.ItemsSource = row.Items;
        collectionOpen = true; body.Visibility = Visibility.Collapsed; collectionLayer.Visibility = Visibility.Visible;
        collectionCards.Focus(FocusState.Programmatic);
    }

    private async Task CloseCollection()
    {
        // An open detail page is closed first, so its own return state is restored before the
        // collection's.
        if (detailOpen) await CloseDetails();
        if (!collectionOpen) return;
        collectionOpen = false;
        collectionLayer.Visibility = Visibility.Collapsed; body.Visibility = Visibility.Visible;
        collectionCards.ItemsSource = null;
        await RestoreReturn(collectionReturnFocus, collectionScroll);
    }

    /// <summary>
    /// With no library the null source id concatenates as empty, giving "/42" for id 42.
    /// </summary>
    private string DurationKey(long id) => detailLibrary?.SourceId + "/" + id;
    /// <summary>
    /// Prefers the card's continue-watching episode when it is positive, otherwise
    /// preferredEpisode, then the first episode. Returns null when the list is empty.
    /// </summary>
    private EpisodeRow? PreferredEpisode() => detailEpisodes.FirstOrDefault(x => x.Id == (detailCard?.ContinueMetadata > 0 ? detailCard.ContinueMetadata : preferredEpisode)) ?? detailEpisodes.FirstOrDefault();

    private void SetDetailPlayLabel(EpisodeRow? row)
    {
        playLabelEpisode = row?.Id;
        // The first-episode button is hidden for movies or when no episodes are loaded. For a
        // partly watched episode the label shows the minutes left, treating Duration as seconds:
        // Duration 3000 with Progress 0.4 gives ceil(1800 / 60) = 30.
        detail.First.Visibility = detailLibrary?.Kind == "movie" || detailEpisodes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (detailLibrary?.Kind == "movie") detail.Play.Content = "▶ 보기";
        else if (row == null) detail.Play.Content = "▶ 1화 보기";
        else detail.Play.Content = "▶ " + row.Title + (row.Progress > 0 && !row.Completed ? " 이어보기" + (row.Duration > 0 ? " · " + Math.Ceiling(row.Duration * (1 - row.Progress) / 60) + "분 남음" : "") : " 보기");
    }

    /// <summary>
    /// Matches only non-spoiler tv or movie views with the same peer and id; a null peer matches
    /// only a null peer.
    /// </summary>
    private LibraryRow? FindPublicFavoriteView(long? peer, long id) => registry.FirstOrDefault(row => !row.Spoiler && row.Kind is "tv" or "movie" && row.Peer == peer && row.Id == id);

    /// <summary>
    /// Uses ConfigureAwait(false), so the caller resumes on whatever context it awaited from.
    /// Failing status codes throw HttpRequestException, and a non-object root throws JsonException.
    /// </summary>
    private static async Task<WatchlistItem[]> ReadWatchlist(HttpClient main, CancellationToken cancellation)
    {
        using HttpResponseMessage response = await main.GetAsync(WatchlistPath, cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false));
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException();
        return WatchlistItem.Read(document.RootElement);
    }

    /// <summary>
    /// Clears the tooltip and accessible name before rebinding, so the previous title's text does
    /// not linger. Spoiler libraries bind the vault item. Everything else, including a null
    /// library, starts the watchlist binding without awaiting it.
    /// </summary>
    private void BindVideoFavorite(DetailCanvas canvas, CardRow card, DetailDocument document)
    {
        ToolTipService.SetToolTip(canvas.VaultItemButton, null);
        AutomationProperties.SetName(canvas.VaultItemButton, "");
        if (detailLibrary?.Spoiler == true) BindVaultItem(canvas, card, document);
        else _ = BindWatchlistItem(canvas, document);
    }

    private async void ToggleWatchlistItem(object sender, RoutedEventArgs args)
    {
        // The control's current binding, not a canvas captured from the async
        // state machine, decides whether a later response may alter the title.
        if (sender is not Button button || button.Tag is not WatchlistBinding binding ||
            !detailOpen || PersonVisible || !ReferenceEquals(detail, binding.Canvas) ||
            !ReferenceEquals(api, binding.Main)) return;
        // One write slot follows the stable saved client/profile/title.
        var (main, canvas, document, outer) = binding;
        var identity = (main, outer.Peer, document.MediaId);
        // At most one write runs per client, peer and media id; a second click during it is
        // ignored.
        if (!watchlistWrites.Add(identity)) return;
        CancellationToken cancellation = contentScope.Token;
        // The button stays disabled until the write ends. It is re-enabled only if it still holds
        // this binding.
        button.IsEnabled = false;
        try
        {
            if (binding.Saved)
            {
                // Without a known entry id the list is read and matched. If nothing matches, no
                // delete is sent and the binding still becomes unsaved.
                if (binding.ItemId is null)
                {
                    WatchlistItem[] items = await ReadWatchlist(main, cancellation);
                    binding.ItemId = binding.Match(items);
                }
                if (binding.ItemId is { } exactItemId)
                {
                    using HttpResponseMessage response = await main.DeleteAsync(
                        "playlists/me/items/" + exactItemId, cancellation);
                    response.EnsureSuccessStatusCode();
                }
                binding.ItemId = null;
            }
            else
            {
                Dictionary<string, object?> add = new()
                {
                    ["entry_type"] = binding.Kind, ["metadata_item_id"] = document.MediaId,
                    ["library_view_id"] = outer.Id
                };
                // The view item and source server fields are sent only when present.
                if (document.ViewItemId > 0) add["view_item_id"] = document.ViewItemId;
                if (outer.Peer is { } peer) add["source_server_id"] = peer;
                using HttpResponseMessage response = await main.PostAsJsonAsync(
                    "playlists/me/items", add, cancellation);
                response.EnsureSuccessStatusCode();
            }
            // The saved state flips only after the request succeeds. A thrown exception leaves it
            // unchanged.
            binding.Saved = !binding.Saved;
            favoriteListingDirty |= tab == "찜 목록";
            // The route target may have moved while the bound save or remove was
            // in flight. Keep the binding's truth; just leave an unbound old view.
            if (ReferenceEquals(button.Tag, binding))
            {
                if (canvas.Status.Text == FavoriteFailed) canvas.Status.Text = "";
                SetFavoriteHeart(button, binding.Saved, binding.Kind == "show");
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException)
        {
            // The failure text is shown only while the button still carries this binding, so an
            // older write cannot mark a newer title.
            if (ReferenceEquals(button.Tag, binding)) canvas.Status.Text = FavoriteFailed;
        }
        finally
        {
            // Always releases the write slot, including after cancellation, so the same title can
            // be toggled again.
            watchlistWrites.Remove(identity);
            if (ReferenceEquals(button.Tag, binding)) button.IsEnabled = true;
        }
    }
}
