/*
 * Part of the Shell class that drives several page flows: drawing a person's page, dropping
 * spoiler-protected libraries along with their cached state, signing out, and opening either a
 * favorited title or a person from a listing or detail view. Each async flow captures a
 * cancellation token up front. After every await it rechecks that token and the relevant page or
 * generation state, so a result that arrives after the user moved on is discarded instead of
 * drawn. Flags such as favoriteWorkOpening and publicPersonOpening block re-entry while a flow
 * runs and are always reset in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
namespace Norrevel.Windows.Dev;
internal sealed partial class Shell
{
private async Task LoadTmdbPerson(PersonRoute page, string id)
{
    CancellationToken stop = page.Scope.Token;
    // The credits request starts before the detail is awaited, so both requests run at the same
    // time.
    Task<CardRow[]> listed = OtherLibraryCredits(page, id);
    try
    {
        JsonDocument detail = await ReadDetail(page.Client, "people/tmdb/" + Uri.EscapeDataString(id), stop);
        try
        {
            CardRow[] credits = await listed;
            // The page may have been popped from peoplePages during the awaits, and drawing it
            // then would update a page that is no longer shown.
            if (stop.IsCancellationRequested || !peoplePages.Contains(page)) return;
            // Falls back to a width of 1280 when the XAML root is not available yet.
            page.Canvas.Show(detail.RootElement, page.Card, root.XamlRoot?.Size.Width ?? 1280, (int)catalog.PosterScale.Value, credits);
            PerfTrace.Shown("인물");
        }
        finally { detail.Dispose(); }
    }
    catch (OperationCanceledException) {}
    catch
    {
    // Any other failure puts an error message on the page, unless the page's own scope was
    // cancelled.
    if (stop.IsCancellationRequested) return;
    page.Canvas.Fail("인물 정보를 불러오지 못했습니다. 돌아간 뒤 다시 선택해 주세요.");
    PerfTrace.Shown("인물 오류");
}
}
private async Task LockSpoiler(bool tellServers)
{
    ClearVaultExtras();
    ClearVaultSearch();
    spoilerClock?.Stop();
    // The spoiler rows are copied out before RemoveAll, so their keys are still there for the
    // cache purge below.
    var removed = registry.Where(x => x.Spoiler).ToArray();
    // With tellServers the lock request starts here and is awaited only at the end, so local
    // cleanup and navigation don't wait on it; otherwise access state is cleared locally only.
    Task access = tellServers ? SpoilerAccess.Lock() : Task.CompletedTask;
    if (!tellServers) SpoilerAccess.Clear();
    registry.RemoveAll(x => x.Spoiler);
    foreach (var row in removed)
    {
        titleIndex.Forget(row);
        viewChoices.Remove(row.Key);
        // Cache keys start with the library key plus a newline, so row key "a" removes "a\nx" but
        // not "ab\nx".
        var cached = browseMemory.Keys.Where(x => x.StartsWith(row.Key + "\n", StringComparison.Ordinal)).ToArray();
        foreach (string key in cached) browseMemory.Remove(key);
        spoilerRefresh.ForgetPrefix(row.Key + "\n");
    }
    DetailCache.Clear();
    posters.Clear();
    PosterImage.ClearDecoded();
    // Read before the refresh and the navigation, so the series or movie tab is reloaded only if a
    // spoiler library was actually on screen.
    bool visible = selectedView?.Spoiler == true || detailLibrary?.Spoiler == true;
    RefreshSpoilerEntry();
    if (visible && (tab == "시리즈" || tab == "영화")) await Navigate(tab);
    await access;
}
private async Task Logout()
{
    ClearPreparedNext();
    contentScope.Cancel();
    await HomeSnapshot.Clear();
    await StopLive(false, "stopped");
    await CloseVod(false, "stopped");
    // The live, collection, detail and people layers go, so the sign-in form below them shows.
    DismissLive(); DismissContentPages();
    await LogoutMusic();
    searchDelay?.Stop();
    ResetCaches();
    SecureLoginStore.Forget(DevProfile.Root, device);
    // Keeps the remembered profile but drops its token.
    remembered = remembered is null ? null : remembered with { Token = null };
    loginSaved = false;
    reconnect.Visibility = Visibility.Collapsed;
    epoch++;
    contentScope.Cancel();
    foreach (var item in contentClients) item.Dispose();
    contentClients.Clear();
    viewClient = null;
    selectedView = null;
    viewChoices.Clear();
    lastLibraries = null;
    // The source is cancelled, disposed and replaced, so later flows get a fresh, uncancelled
    // token.
    scope.Cancel();
    scope.Dispose();
    scope = new();
    // api is moved to a local and nulled first, so flows that check api stop; the logout request
    // still uses the old client, which is disposed whether or not the post succeeds.
    var server = api;
    api = null;
    registry.Clear();
    libraries.Clear();
    ClearCards();
    foreach (var b in tabs.Values) b.IsEnabled = false;
    try { if (server is not null) await server.PostAsync("auth/logout", null); } catch {} finally { server?.Dispose(); }
    message.Text = "";
    ShowLogin();
}
private async Task OpenFavoriteWork(CardRow card, LibraryRow? view)
{
    // Does nothing unless the favorites tab is active, the card is live, and no detail, person
    // page or other favorite open is in progress.
    if (tab != "찜 목록" || !Live(card) || detailOpen || PersonVisible || favoriteWorkOpening) return;
    if (view is null || FindPublicFavoriteView(view.Peer, view.Id) is null)
    {
        subtitle.Text = UnavailableFavorite;
        return;
    }
    favoriteWorkOpening = true;
    CancellationToken stop = contentScope.Token;
    try
    {
        // A card with no positive ItemId is resolved through its metadata detail; a missing
        // view_item_id becomes 0, which leads to the unavailable message.
        if (card.ItemId <= 0)
        {
            // "tv" views use the shows path, and every other kind uses movies.
            string prefix = view.Kind == "tv" ? "shows" : "movies";
            using var detail = await ReadDetail(card.Images.Client, $"libraries/{view.Id}/{prefix}/{card.MetadataId}", stop);
            card = card with { ItemId = DetailWire.Number(detail.RootElement, "view_item_id") ?? 0 };
        }
        if (!stop.IsCancellationRequested && card.ItemId > 0) await OpenDetails(card, false);
        else if (!stop.IsCancellationRequested) subtitle.Text = UnavailableFavorite;
    }
    catch (OperationCanceledException) {}
    catch (Exception error) when (error is HttpRequestException || error is IOException || error is JsonException)
    {
        if (!stop.IsCancellationRequested) subtitle.Text = UnavailableFavorite;
    }
    finally { favoriteWorkOpening = false; }
}
private async Task OpenPeopleResult(PeopleHit hit, bool fromListing)
{
    HttpClient? main = api;
    if (main is null || publicPersonOpening || PersonVisible || !Live(hit.Portrait)) return;
    // From a listing, no detail may be open; otherwise a detail must be open and have a
    // detailScope.
    if (fromListing ? detailOpen : detailOpen == false || detailScope is null) return;
    LibraryRow? view = hit.Views.FirstOrDefault();
    if (view is null || !registry.Any(x => x.Key == view.Key)) return;
    publicPersonOpening = true;
    // Both counters are captured so the check after the session opens can tell whether the content
    // or the detail was replaced meanwhile.
    long generation = contentGeneration, detailGeneration = detailRevision;
    CancellationToken stop = fromListing ? contentScope.Token : detailScope!.Token;
    PerfTrace.Begin("인물 열기");
    try
    {
        ImageSession images = await OpenPeopleSession(main, view, stop);
        if (stop.IsCancellationRequested || generation != contentGeneration || PersonVisible || (fromListing ? detailOpen : !DetailCurrent(detailGeneration))) return;
        CardRow person = hit.Portrait with { Images = images, ViewId = view.Id, Poster = PersonPhotos.Path(images.Origin, hit.Thumb) };
        PersonRoute page = PushPerson(person, view, images.Client, fromListing);
        BindPublicPersonFavorite(page, hit);
        // People with a TMDB id load through LoadTmdbPerson; others show local info first, then
        // load works from their views with the captured client and image session.
        if (hit.TmdbId.Length > 0) await LoadTmdbPerson(page, hit.TmdbId);
        else
        {
            page.Canvas.ShowLocalPerson(hit.Portrait, hit.Name, hit.Subtitle, root.XamlRoot?.Size.Width ?? 1280, (int)catalog.PosterScale.Value);
            // PeopleRead reuses the open session for the hit's own view and opens one for each other view.
            var read = new PeopleRead { images = images, match = new PeopleViewMatch { view = view, owner = this, main = main } };
            await LoadLocalPersonWorks(page, hit.Key, hit.Views, read.Read, false);
        }
    }
    catch (OperationCanceledException) {}
    catch (Exception error) when (error is HttpRequestException || error is IOException || error is JsonException)
    {
        if (!stop.IsCancellationRequested) subtitle.Text = "인물 정보를 불러오지 못했습니다.";
    }
    finally { publicPersonOpening = false; }
}
}
