/*
 * Shows the favourites listing, binds the person-favourite heart button, and manages a stack of
 * person pages that sit above the detail view. OpenFavorites fetches favourite people and works at
 * the same time, gets each person's thumbnail through an image session for that person's source,
 * and hands the cards to the catalog. A pushed person page loads credits from every visible
 * library and can open a work. When the page came from the listing, the work opens directly.
 * Otherwise the current detail is parked in a PersonDetail so that ReturnToPerson can restore it.
 * After each await, the work checks contentGeneration, the page's cancellation scope and the
 * current tab, and drops its result once any of them has moved on.
 */
using System.Net;
using System.Net.Http;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Norrevel.Windows.Dev;

sealed partial class Shell
{
   /// <summary>
   /// Series mode changes only the tooltip; the accessible name always carries the plain save or
   /// unsave label. The button becomes visible only here, so a heart stays hidden until some state
   /// has been bound.
   /// </summary>
   static void SetFavoriteHeart(Button button, bool saved, bool series = false)
   {
      var label = saved ? "찜 해제" : "찜";
      button.Content   = FavoriteHeart(saved, 18);
      AutomationProperties.SetName(button, label);
      ToolTipService.SetToolTip(button, series ? "찜하면 새 회차가 나올 때 알려 드립니다" : label);
      button.Visibility = Visibility.Visible;
   }
   /// <summary>
   /// Saved hearts use the filled glyph and the accent colour; unsaved hearts use the outline glyph
   /// and the ink colour.
   /// </summary>
   internal static FontIcon FavoriteHeart(bool saved, double size) => new()
   {
      FontFamily = new FontFamily("Segoe MDL2 Assets"),
      Glyph      = saved ? "\uEB52" : "\uEB51",
      Foreground = saved ? Theme.Accent : Theme.Ink,
      FontSize   = size
   };
   /// <summary>
   /// Reloads only when a favourite changed while the listing tab was active but covered by a
   /// person page or a detail view. In every other case nothing is fetched.
   /// </summary>
   Task RefreshFavoriteListing() =>
      tab == "찜 목록" && favoriteListingDirty && !PersonVisible && !detailOpen
         ? OpenFavorites(contentGeneration)
         : Task.CompletedTask;
   /// <summary>
   /// The dirty flag is cleared before fetching, so a change made while the load runs sets it again
   /// and the next refresh reloads.
   /// </summary>
   async Task OpenFavorites(long content)
   {
      if (api is not { } main) return;
      favoriteListingDirty = false;
      PerfTrace.Begin("찜 목록 열기");
      // The token from contentScope cancels both requests and every thumbnail fetch started below.
      var cancellation = contentScope!.Token;
      heading.Text  = "찜 목록";
      subtitle.Text = "찜 목록을 불러오고 있습니다…";
      try
      {
         // Both requests start before either is awaited, so people and works load in parallel. A
         // failure to read works comes back as null instead of throwing.
         var peopleRequest = ReadPublicPersonFavorites(main, cancellation);
         var worksRequest = ReadFavoriteWorks(main, cancellation);
         var peopleReply = await peopleRequest;
         var worksReply = await worksRequest;
         if (!FavoritesCurrent(content, cancellation)) return;
         // Holds one opening task per view, so favourites that share a view open it only once even
         // while their thumbnails load concurrently.
         var local = new ImageSession(main, main.BaseAddress!);
         var sessions = new FavoriteSessions(this, main, content, local, cancellation);
         // Only entries of kind person are kept, newest first. Task.WhenAll returns results in
         // that same order.
         var people = await Task.WhenAll(peopleReply.Items
            .Where(item => item.Kind == "person")
            .OrderByDescending(item => item.Created)
            .Select(sessions.Person));
         // A work whose public view cannot be found or opened is still built, on the main session.
         // It carries a null view, so the catalog receives it in the set of cards without a view.
         var works = new WatchlistEntries { scope = (this, content), local = local, openSession = sessions.TrySession };
         var rows = worksReply is null ? [] : await Task.WhenAll(worksReply.Select(works.BuildEntry));
         if (!FavoritesCurrent(content, cancellation)) return;
         // The map is keyed by the exact card instances passed to the catalog, so the click
         // handler finds each card's view even if two rows compare equal by value.
         var byCard = rows.ToDictionary(item => item.Item1, item => item.Item2,
            ReferenceEqualityComparer.Instance);
         foreach (var (card, view) in rows) if (view is not null) sessions.ByCard[card] = view;
         catalog.ShowFavoriteWorks(
            rows.Select(item => item.Item1).ToArray(),
            people,
            rows.Where(item => item.Item2 is null).Select(item => item.Item1),
            OpenListedPerson,
            async card =>
            {
               // A card with a view opens through the public favourite path. A card without one opens
               // as ordinary details, and gets the main client only when its images came from the
               // main server.
               if (byCard[card] is not null) await sessions.Open(card);
               else await OpenDetails(card, rememberBack: false, sourceClient: card.Images.Origin == main.BaseAddress ? main : null);
            });
         // A missing works reply or a non-OK people status gives the partial-failure text. Zero
         // rows plus zero people gives the empty text. Anything else clears the subtitle; for
         // example, 3 people and 0 works shows no subtitle.
         subtitle.Text = worksReply is null || peopleReply.Status != HttpStatusCode.OK
            ? "찜 목록 일부를 불러오지 못했습니다."
            : rows.Length + people.Length == 0 ? "찜한 배우·작품이 없습니다." : "";
         PerfTrace.Event($"찜 목록 배우 {people.Length} · 작품 {rows.Length}");
         PerfTrace.Shown("찜 목록");
      }
      catch (OperationCanceledException) { }
   }
   /// <summary>
   /// Network, I/O and JSON failures become null, so the listing can still show people and report a
   /// partial load. Cancellation and other exceptions still propagate.
   /// </summary>
   static async Task<WatchlistItem[]?> ReadFavoriteWorks(HttpClient main, CancellationToken cancellation)
   {
      try { return await ReadWatchlist(main, cancellation); }
      catch (Exception failure) when (failure is HttpRequestException or IOException or System.Text.Json.JsonException)
      { return null; }
   }
   /// <summary>
   /// Both the listing and the person heart use this read, so they judge saved state from the same
   /// kind of reply.
   /// </summary>
   Task<ServerFavorites> ReadPublicPersonFavorites(HttpClient main, CancellationToken cancellation) =>
      FetchVideoFavorites(main, false, FindPublicFavoriteView, cancellation);
   /// <summary>
   /// Searches the page's library for the metadata title, taking up to 200 hits and loading images
   /// with the page's own client. The heart is bound only when LinkedPerson finds a single match
   /// and the page is still open.
   /// </summary>
   async Task BindLinkedPersonFavorite(PersonRoute page, MetadataItem item)
   {
      if (api is not { } main) return;
      var cancellation = page.Scope.Token;
      try
      {
         var hits = await ReadPeopleHits(main, page.Library,
            () => Task.FromResult(new ImageSession(page.Client, page.Client.BaseAddress!)),
            item.Title, 200, contentGeneration, cancellation);
         if (LinkedPerson(hits, item) is { } person && !cancellation.IsCancellationRequested)
            await BindPublicPersonFavorite(page, person);
      }
      catch (OperationCanceledException) { }
   }
   /// <summary>
   /// An exact TMDB id match wins. Otherwise a cast entry that has no TMDB id and whose normalized
   /// name equals the normalized title is accepted only when exactly one distinct key matches, and
   /// Take(2) is enough to detect ambiguity. For example, two such entries with different keys give
   /// null, while two with the same key give that entry. An empty normalized title never matches.
   /// </summary>
   internal static PeopleHit? LinkedPerson(IEnumerable<PeopleHit> hits, MetadataItem item)
   {
      var people = hits.ToArray();
      if (people.FirstOrDefault(person => person.TmdbId.Length > 0 && person.TmdbId == item.Value) is { } exact)
         return exact;
      var name = KoreanSearch.Normalize(item.Title);
      var matches = people.Where(person => person.Cast && person.TmdbId.Length == 0
         && KoreanSearch.Normalize(person.Name) == name)
         .DistinctBy(person => person.Key)
         .Take(2).ToArray();
      return name.Length > 0 && matches.Length == 1 ? matches[0] : null;
   }
   /// <summary>
   /// The favourite target always uses the person's first view. Saved state is read once at bind
   /// time, and each click reads the server again before choosing between delete and save.
   /// </summary>
   async Task BindPublicPersonFavorite(PersonRoute page, PeopleHit person)
   {
      if (api is not { } main || page.Scope.IsCancellationRequested) return;
      var cancellation = page.Scope.Token;
      var view = person.Views[0];
      var target = new VaultFavorite("person", person.Key, view, person.Name,
         person.FavoriteSubtitle, person.Thumb, default);
      var button = page.Canvas.PersonFavoriteButton;
      try
      {
         var reply = await ReadPublicPersonFavorites(main, cancellation);
         // When this first read is cancelled or not OK, the method returns before the heart is
         // shown and before any click handler is attached.
         if (cancellation.IsCancellationRequested || reply.Status != HttpStatusCode.OK) return;
         var saved = reply.Items.Any(item => item.Key == target.Key
            && item.View.Peer == target.View.Peer && item.View.Id == target.View.Id);
         SetFavoriteHeart(button, saved);
         button.Click += async (_, _) =>
         {
            // Ignores clicks while a toggle is still running and clicks after the button has left
            // the visual tree. Spoiler views also require spoiler access to be open.
            if (button.IsEnabled == false || button.XamlRoot is null || target.View.Spoiler && !SpoilerAccess.IsOpen) return;
            // The button stays disabled for the whole round trip. The finally block re-enables it
            // unless the page has been cancelled.
            button.IsEnabled = false;
            ToolTipService.SetToolTip(button, null);
            try
            {
               var current = await ReadPublicPersonFavorites(main, cancellation);
               if (current.Status != HttpStatusCode.OK) throw new HttpRequestException(null, null, current.Status);
               var existing = current.Items.FirstOrDefault(item => item.Key == target.Key
                  && item.View.Peer == target.View.Peer && item.View.Id == target.View.Id);
               var exists = existing is not null;
               // Shows the state just read before toggling, so the heart matches the server even
               // if the toggle then fails.
               SetFavoriteHeart(button, exists);
               try
               {
                  var done = exists
                     ? await DeleteVaultFavorite(main, target, cancellation)
                     : await SaveVaultFavorite(main, [target], cancellation);
                  // A done request flips the state read above; a refused one keeps it.
                  SetFavoriteHeart(button, done != exists);
                  // Marks the listing stale only while the favourites tab is active, so
                  // RefreshFavoriteListing reloads it when the person page closes.
                  favoriteListingDirty = tab == "찜 목록";
                  if (done) button.XamlRoot?.ShowNotice(exists ? $"{target.Title}을(를) 찜 목록에서 뺐습니다."
                     : $"{target.Title}을(를) 찜 목록에 담았습니다.", "출연자");
                  else button.XamlRoot?.ShowNotice(exists
                     ? "찜 해제에 실패했습니다."
                     : "인물을 찜할 수 없습니다.", AppNotificationSeverity.Error);
               }
               catch (Exception) when (!cancellation.IsCancellationRequested)
               {
                  // On failure the heart goes back to the state read just before the attempt.
                  SetFavoriteHeart(button, exists);
                  button.XamlRoot?.ShowNotice(exists
                     ? "찜 해제에 실패했습니다."
                     : "인물을 찜할 수 없습니다.", AppNotificationSeverity.Error);
               }
            }
            catch (Exception) when (!cancellation.IsCancellationRequested)
            {
               // Reading the current state failed, so the heart returns to the state known at bind
               // time.
               SetFavoriteHeart(button, saved);
               button.XamlRoot?.ShowNotice("찜 상태를 확인하지 못했습니다.",
                  AppNotificationSeverity.Error);
            }
            catch (OperationCanceledException) { }
            finally
            {
               if (!cancellation.IsCancellationRequested) button.IsEnabled = true;
            }
         };
      }
      catch (OperationCanceledException) { }
   }
   /// <summary>
   /// Returns nothing for admins, for pages without a peer, or when there is no client. Otherwise
   /// it reads the TMDB person from the other tv and movie libraries of the page's source
   /// (PersonCreditsLoad), at most four at once, and keeps the credits each one lists.
   /// </summary>
   async Task<CardRow[]> OtherLibraryCredits(PersonRoute page, string tmdbId)
   {
      if (isAdmin || page.Library.Peer is null || api is not { } main) return [];
      var load = new PersonCreditsLoad
      {
         page = page, gate = new SemaphoreSlim(4), main = main, owner = this, tmdbId = tmdbId,
         content = contentGeneration, found = []
      };
      try { await Task.WhenAll(registry.Where(load.IsCreditSource).ToArray().Select(load.LoadCredits)); }
      catch (OperationCanceledException) { }
      finally { load.gate.Dispose(); }
      // Cancellation is swallowed, so any cards found before it are still returned.
      return load.found.ToArray();
   }
   /// <summary>
   /// Requests the shows of the actor ppkey from every visible library, four at a time, and counts
   /// failures instead of aborting. The cards are then merged, deduplicated and sorted before the
   /// canvas shows them along with the failure count.
   /// </summary>
   async Task LoadActorCredits(PersonRoute page, string ppkey)
   {
      var main = api;
      var content = contentGeneration;
      var views = registry.Where(view => !view.Spoiler || SpoilerAccess.IsOpen).ToArray();
      var found = new List<CardRow>();
      var gate = new SemaphoreSlim(4);
      try
      {
         // ActorShowsLoad reads each library's shows filtered by the actor key and counts the
         // libraries whose read failed.
         var load = new ActorShowsLoad { gate = gate, page = page, main = main, owner = this, ppkey = ppkey, content = content, found = found };
         try { await Task.WhenAll(views.Select(load.LoadShows)); }
         catch (OperationCanceledException) { return; }
         var failed = load.failed;
         if (page.Scope.IsCancellationRequested || !peoplePages.Contains(page)) return;
         // Duplicates are removed by origin, view and item, so the same item reported twice from
         // one view appears once, while an item seen in two views stays twice. Titles are ordered
         // with Korean culture rules.
         var cardRows = found.GroupBy(card => (card.Images.Origin, card.ViewId, card.ItemId))
            .Select(group => group.First())
            .OrderBy(card => card.Title, StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("ko-KR"), false))
            .ToArray();
         page.Canvas.ShowActorCards(cardRows, failed);
         PerfTrace.Shown("인물 모아보기");
      }
      finally { gate.Dispose(); }
   }
   /// <summary>
   /// True only when the top of the stack is a person page that is currently shown; a page hidden
   /// behind opened details does not count.
   /// </summary>
   bool PersonVisible => peoplePages.TryPeek(out var page) && page.Canvas.Visibility == Visibility.Visible;
   /// <summary>
   /// The page scope is linked to contentScope, so a content reload also cancels the page's work.
   /// The element focused before opening is saved for ClosePerson. A page opened from the listing
   /// hides the body and starts at offset zero; otherwise it keeps the detail's current person
   /// offset.
   /// </summary>
   PersonRoute PushPerson(CardRow source, LibraryRow library, HttpClient client, bool fromListing)
   {
      var canvas = new PersonCanvas();
      var page = new PersonRoute(canvas, source, library, client,
         CancellationTokenSource.CreateLinkedTokenSource(contentScope!.Token))
      {
         Focus = root.XamlRoot is { } xamlRoot
            ? FocusManager.GetFocusedElement(xamlRoot) as Control : null,
         Offset = fromListing ? 0 : detail.PersonOffset,
         FromListing = fromListing
      };
      if (fromListing) body.Visibility = Visibility.Collapsed;
      peoplePages.Push(page);
      Grid.SetRowSpan(canvas, 2);
      // Inserted directly after the detail layer, so the person canvas draws over the details.
      root.Children.Insert(root.Children.IndexOf(detailLayer) + 1, canvas);
      canvas.Back.Click += async (_, _) => await ClosePerson();
      canvas.OpenWork = card => OpenPersonWork(page, card);
      canvas.Back.Focus(FocusState.Programmatic);
      return page;
   }
   async Task OpenPersonWork(PersonRoute page, CardRow card)
   {
      // Skips pages that are stale or hidden, a second open while one is still running, cards that
      // are no longer live, and locked spoiler libraries.
      if (!PersonVisible || peoplePages.Peek() != page || page.Opening || !Live(card)
         || page.Library.Spoiler && !SpoilerAccess.IsOpen) return;
      // The library is looked up first in the page's source map by image origin and view. If that
      // fails, it falls back to the registry entry with the same source and view id.
      var library = page.Sources.GetValueOrDefault((card.Images.Origin, card.ViewId))
         ?? registry.FirstOrDefault(value => value.SourceId == page.Library.SourceId
            && value.Id == card.ViewId);
      if (library is null) { page.Canvas.Fail(UnavailableFavorite); return; }
      page.Opening = true;
      // A card without an item id needs its work detail fetched to learn view_item_id. A missing
      // or non-positive value is handled like any other failure.
      if (card.ItemId <= 0)
      {
         try
         {
            using var workJson = await ReadDetail(card.Images.Client,
               $"libraries/{library.Id}/" + (library.Kind == "tv" ? "shows" : "movies") + $"/{card.MetadataId}",
               page.Scope.Token);
            if (!PersonVisible || peoplePages.Peek() != page || page.Scope.IsCancellationRequested) return;
            if ((card = card with { ItemId = DetailWire.Number(workJson.RootElement, "view_item_id") ?? 0 }).ItemId <= 0)
               throw new InvalidDataException();
         }
         catch (OperationCanceledException) { return; }
         catch { page.Canvas.Fail("이 작품의 상세 정보를 불러오지 못했습니다."); return; }
         finally { page.Opening = false; }
         // The finally block cleared Opening for the early returns, so it is set again once the
         // lookup has succeeded.
         page.Opening = true;
      }
      // A page opened from the listing has no detail to park, so the person canvas is hidden and
      // the details open directly.
      if (page.FromListing)
      {
         page.Canvas.Visibility = Visibility.Collapsed;
         try
         {
            await OpenDetails(card, false);
         }
         finally { page.Opening = false; }
         return;
      }
      // Without a complete current detail there is nothing to come back to, so the open is
      // abandoned.
      if (detailCard is null || detailLibrary is null || detailDocument is null || detailClient is null)
      {
         page.Opening = false;
         return;
      }
      // Snapshots the current detail canvas and all its state, including the person offset, so
      // ReturnToPerson can restore them. A fresh canvas then takes over the detail layer.
      page.Parent = new PersonDetail(detail, detailCard, detailLibrary, detailDocument, detailClient,
         ownsDetailClient, detailSeasons, detailEpisodes.ToArray(), versionTarget, versionsReceived,
         detailReturnFocus, detailScroll.ToArray(), page.Offset, detailContextFacts);
      detail.Visibility = Visibility.Collapsed;
      detail = new DetailCanvas();
      ConnectDetail();
      detailLayer.Children.Add(detail);
      detailOpen = false;
      page.Canvas.Visibility = Visibility.Collapsed;
      try
      {
         // Trace entries are written only for libraries that are not spoiler libraries.
         if (!library.Spoiler) ReviewTrace.Write("person-work", new
         {
            title    = card.Title,
            view     = card.ViewId,
            item     = card.ItemId,
            metadata = card.MetadataId
         });
         await OpenDetails(card, false);
         if (!library.Spoiler) ReviewTrace.Write("person-work-shown", new
         {
            title    = detailDocument?.Title,
            loaded   = detailDocument is not null
         });
      }
      finally { page.Opening = false; }
   }
   /// <summary>
   /// Returns false when no person page is waiting. A listing page tears down the detail view and
   /// shows itself again. A page with a parked parent restores every saved detail field under a new
   /// scope linked to contentScope, and clears Parent so the restore happens only once.
   /// </summary>
   bool ReturnToPerson()
   {
      if (!peoplePages.TryPeek(out var page)) return false;
      if (page.FromListing)
      {
         PerfTrace.Begin(page.Library.Spoiler ? "보관함 배우로 돌아가기" : "인물로 돌아가기");
         StopDetails();
         detail.Clear();
         detailCard = null;
         detailReturnFocus = null;
         detailScroll.Clear();
         detailOpen = false;
         detailLayer.Visibility = Visibility.Collapsed;
         ApplyPageLayout(tab);
         page.Canvas.Visibility = Visibility.Visible;
         page.Canvas.RestoreFocus();
         PerfTrace.Shown(page.Library.Spoiler ? "보관함 출연작" : "인물 출연작");
         return true;
      }
      if (page.Parent is not { } parent) return false;
      PerfTrace.Begin("인물로 돌아가기");
      StopDetails();
      detailLayer.Children.Remove(detail);
      detail = parent.Canvas;
      detail.Visibility = Visibility.Visible;
      detailCard = parent.Card;
      detailLibrary = parent.Library;
      detailDocument = parent.Document;
      detailClient = parent.Client;
      ownsDetailClient = parent.OwnsClient;
      detailSeasons = parent.Seasons;
      detailEpisodes.AddRange(parent.Episodes);
      versionTarget = parent.Version;
      versionsReceived = parent.Received;
      detailReturnFocus = parent.Focus;
      detailScroll.Clear();
      detailScroll.AddRange(parent.Scroll);
      detailContextFacts = parent.Facts;
      detailScope = CancellationTokenSource.CreateLinkedTokenSource(contentScope!.Token);
      detailOpen = true;
      page.Parent = null;
      page.Canvas.Visibility = Visibility.Visible;
      detail.RestorePersonOffset(parent.Offset);
      page.Canvas.RestoreFocus();
      PerfTrace.Shown("보관한 인물");
      return true;
   }
   /// <summary>
   /// Cancels and disposes the top page's scope before removing it, so its pending loads stop. It
   /// then restores the body or the detail offset, refocuses the saved element if it is still
   /// loaded, and reloads the favourites listing if it went stale.
   /// </summary>
   Task ClosePerson()
   {
      if (!PersonVisible) return Task.CompletedTask;
      PerfTrace.Begin("인물에서 상세로");
      var page = peoplePages.Pop();
      page.Scope.Cancel();
      page.Scope.Dispose();
      root.Children.Remove(page.Canvas);
      if (page.FromListing) body.Visibility = Visibility.Visible;
      else detail.RestorePersonOffset(page.Offset);
      if (page.Focus?.IsLoaded == true) page.Focus.Focus(FocusState.Programmatic);
      PerfTrace.Shown("보관한 상세");
      return RefreshFavoriteListing();
   }
   /// <summary>
   /// Tears down every page on the stack, including parked parent detail canvases, without
   /// restoring focus or layout.
   /// </summary>
   void DismissPeople()
   {
      foreach (var page in peoplePages)
      {
         page.Scope.Cancel();
         page.Scope.Dispose();
         root.Children.Remove(page.Canvas);
         if (page.Parent is { } parent) detailLayer.Children.Remove(parent.Canvas);
      }
      peoplePages.Clear();
   }
   void ClearVaultFavorites()
   {
      // Closing runs first, so the revisions advance before the caches are emptied.
      CloseVaultFavorites();
      vaultFavorites.Clear();
      vaultFavoriteWrites.Clear();
      vaultUnavailable.Clear();
      catalog.VaultFavoritesButton.Visibility = Visibility.Collapsed;
   }
   void CloseVaultFavorites()
   {
      vaultFavoritesRevision++;
      vaultFavoriteOpenRevision++;
      vaultFavoritesWanted = false;
      catalog.CloseVaultFavorites();
   }
   /// <summary>
   /// After the read, the vault favourites button is shown when any vault replied OK, but only if
   /// spoiler access is still open and vault search is still visible. Otherwise the button is left
   /// as it was.
   /// </summary>
   async Task UpdateVaultFavoritesAvailability(CancellationToken cancellation)
   {
      try
      {
         var replies = await ReadAllVaultFavorites(cancellation);
         if (!cancellation.IsCancellationRequested && SpoilerAccess.IsOpen && catalog.VaultSearchVisible)
            catalog.VaultFavoritesButton.Visibility = replies.Any(reply => reply.Status == HttpStatusCode.OK)
               ? Visibility.Visible : Visibility.Collapsed;
      }
      catch (OperationCanceledException) { }
   }
}
