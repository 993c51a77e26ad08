/*
 * Loads, shows and toggles vault favourites across every server that hosts a vault view. All reads
 * go through ReadServerFavorites, which shares one fetch task per HttpClient in vaultFavorites and
 * records servers answering Forbidden or NotFound in vaultUnavailable, so later calls skip the
 * network. ToggleVaultFavorites merges each server's reply into one newest-first list split into
 * people and titles. Detail pages bind a button whose click re-reads the server state, sends a PUT
 * or DELETE, clears the cache and reloads an open list. Revision counters and cancellation tokens
 * drop results that arrive after the user has moved on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.UI;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    /// <summary>
    /// Acts as open/close: a second call while the list is wanted closes it. Opening needs an open
    /// vault and a visible vault search, and bumps vaultFavoritesRevision so that an older load
    /// finishing later is ignored.
    /// </summary>
    private async Task ToggleVaultFavorites()
    {
        if (vaultFavoritesWanted)
        {
            CloseVaultFavorites();
            return;
        }
        if (!SpoilerAccess.IsOpen || !catalog.VaultSearchVisible) return;
        catalog.VaultSearch.Text = "";
        catalog.VaultFavoritesButton.Content = "찜 닫기";
        vaultFavoritesWanted = true;
        var revision = ++vaultFavoritesRevision;
        var cancellation = VaultExtrasToken();
        try
        {
            PerfTrace.Begin("보관함 찜 열기");
            // Finished successful reads are dropped so each open fetches fresh data, while a read
            // still in flight is kept and joined rather than sent twice.
            foreach (var client in vaultFavorites
                .Where(entry => entry.Value.IsCompletedSuccessfully)
                .Select(entry => entry.Key)
                .ToArray()) vaultFavorites.Remove(client);
            var responses = await ReadAllVaultFavorites(cancellation);
            // State may have changed during the await, so results from a cancelled, superseded or
            // locked-out load are discarded.
            if (cancellation.IsCancellationRequested || revision != vaultFavoritesRevision || !SpoilerAccess.IsOpen) return;
            // Newest first; an entry whose created_at failed to parse keeps the default
            // DateTimeOffset and sorts last.
            var favorites = responses
                .SelectMany(reply => reply.Items)
                .OrderByDescending(item => item.Created)
                .ToArray();
            // People become VaultActor rows whose photo path comes from PersonPhotos as a
            // thumbnail under the server's image origin; the CardRow fields not needed for an
            // actor are left empty or zero.
            var actors = favorites
                .Where(item => item.Kind == "person")
                .Select(item =>
                {
                    var client = item.View.For();
                    var images = new ImageSession(client, client.BaseAddress);
                    var path = PersonPhotos.Path(images.Origin, item.Thumb, vault: true);
                    var row = new CardRow(item.Title, "", item.Title, path, item.View.Id, 0, images, contentGeneration, null, 0, 0, "", "", "", 0, 0, 0, 0, false);
                    return new VaultActor(item.Key, item.Title, item.Subtitle ?? "", row, 0, [item.View], item.Thumb);
                })
                .ToArray();
            // long.Parse cannot fail here because FetchVideoFavorites already skipped item entries
            // whose key is not a positive plain integer.
            var cards = favorites
                .Where(item => item.Kind == "item")
                .Select(item =>
                {
                    var client = item.View.For();
                    var images = new ImageSession(client, client.BaseAddress);
                    return new CardRow(item.Title, item.View.VaultCaption(item.Subtitle ?? ""), item.Title, item.Thumb, item.View.Id, 0, images, contentGeneration, null, 0, 0, "", "", "", long.Parse(item.Key, CultureInfo.InvariantCulture), 0, 0, 0, false);
                })
                .ToArray();
            // Picking an actor from this list opens them across all of the server's views.
            catalog.ShowVaultFavorites(cards, actors, actor => OpenVaultActor(actor, fromSearch: true, allServerViews: true));
            PerfTrace.Shown("보관함 찜 목록");
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Sends one read per source server, using the first view of each SourceId group as the anchor;
    /// servers are read in parallel.
    /// </summary>
    private Task<ServerFavorites[]> ReadAllVaultFavorites(CancellationToken cancellation) =>
        Task.WhenAll(VaultViews()
            .GroupBy(view => view.SourceId)
            .Select(views => ReadServerFavorites(views.First(), cancellation)));

    private async Task<ServerFavorites> ReadServerFavorites(LibraryRow anchor, CancellationToken cancellation)
    {
        var client = anchor.For();
        // A missing client or a server already marked unavailable gets a synthetic empty Forbidden
        // reply with no request.
        if (client is null || vaultUnavailable.Contains(client)) return new(HttpStatusCode.Forbidden, []);
        // Callers for the same client share one cached task, so the list, detail buttons and
        // toggles do not send duplicate reads.
        if (!vaultFavorites.TryGetValue(client, out var request))
        {
            // The view lookup ignores the source id passed back, because the map is already
            // limited to this anchor's source.
            var views = VaultViews().Where(view => view.SourceId == anchor.SourceId).ToDictionary(view => view.Id);
            vaultFavorites[client] = request = FetchVideoFavorites(
                client,
                true,
                (_, id) => views.GetValueOrDefault(id),
                cancellation);
        }
        ServerFavorites result;
        try
        {
            result = await request;
        }
        catch (OperationCanceledException)
        {
            // A cancelled task is evicted only while it is still the cached one, so later reads
            // start a new request.
            if (vaultFavorites.GetValueOrDefault(client) == request) vaultFavorites.Remove(client);
            throw;
        }
        // If the anchor now resolves to another client or the server was marked unavailable
        // meanwhile, the result is reported as Forbidden instead of being used.
        if (cancellation.IsCancellationRequested || anchor.For() != client || vaultUnavailable.Contains(client)) return new(HttpStatusCode.Forbidden, []);
        if (result.Status is HttpStatusCode.Forbidden or HttpStatusCode.NotFound) vaultUnavailable.Add(client);
        // A failed task is evicted only while it is still the cached one, so a newer request
        // stored meanwhile survives.
        if (result.Status != HttpStatusCode.OK && vaultFavorites.GetValueOrDefault(client) == request) vaultFavorites.Remove(client);
        return result;
    }

    /// <summary>
    /// Never throws for transport or parse errors; it maps them to statuses: the exception's status
    /// or 503 for HttpRequestException, 503 for IOException, 502 for bad JSON or
    /// InvalidOperationException, and 408 for a timeout. Only a cancellation of the given token
    /// propagates.
    /// </summary>
    private static async Task<ServerFavorites> FetchVideoFavorites(
        HttpClient client,
        bool vault,
        Func<long?, long, LibraryRow?> findView,
        CancellationToken cancellation)
    {
        try
        {
            using var response = await client.GetAsync(
                VaultFavoritesPath + (vault ? "?private=true" : "?private=false"),
                cancellation).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return new(response.StatusCode, []);
            using var data = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false));
            var parsed = new List<VaultFavorite>();
            foreach (var element in DetailWire.Array(data.RootElement, "items"))
            {
                if (element.ValueKind != JsonValueKind.Object) continue;
                // An entry whose private flag disagrees with the requested section is skipped; an
                // entry without the flag is kept.
                if (element.TryGetProperty("private", out var flag) &&
                    flag.ValueKind != (vault ? JsonValueKind.True : JsonValueKind.False)) continue;
                var kind = CatalogRules.String(element, "kind");
                var key = CatalogRules.String(element, "key");
                var title = CatalogRules.String(element, "title");
                // Only person or item entries that have both a key and a title are kept.
                if (kind is not ("person" or "item") || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(title)) continue;
                // A missing library_view_id becomes 0, and an entry whose view cannot be found is
                // skipped.
                var view = findView(CatalogRules.Number(element, "source_server_id"), CatalogRules.Number(element, "library_view_id") ?? 0);
                if (view is null) continue;
                // NumberStyles.None allows digits only: "42" passes, while "-3", "+3" or " 42" are
                // skipped, as is 0.
                if (kind == "item" && (!long.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out var itemId) || itemId <= 0)) continue;
                // A failed parse leaves created at its default, which is still added.
                DateTimeOffset.TryParse(
                    CatalogRules.String(element, "created_at"),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var created);
                parsed.Add(new(kind, key, view, title, CatalogRules.String(element, "subtitle"), CatalogRules.String(element, "thumb"), created));
            }
            return new(HttpStatusCode.OK, [.. parsed]);
        }
        catch (HttpRequestException exception) { return new(exception.StatusCode ?? HttpStatusCode.ServiceUnavailable, []); }
        catch (IOException) { return new(HttpStatusCode.ServiceUnavailable, []); }
        catch (JsonException) { return new(HttpStatusCode.BadGateway, []); }
        catch (InvalidOperationException) { return new(HttpStatusCode.BadGateway, []); }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            return new(HttpStatusCode.RequestTimeout, []);
        }
    }

    /// <summary>
    /// Runs only for a spoiler library with a live client. The key is MediaId in invariant form,
    /// such as "42", so it matches the server's item keys by string equality.
    /// </summary>
    private void BindVaultItem(DetailCanvas canvas, CardRow card, DetailDocument doc)
    {
        if (detailLibrary is not { Spoiler: true } view || view.For() is null) return;
        var target = new VaultFavorite("item", doc.MediaId.ToString(CultureInfo.InvariantCulture), view, doc.Title, view.VaultYear(card.Year), card.Poster, default);
        // The predicate ties the later label update to this document, so a slower read cannot
        // change a page the user has left.
        BindVaultFavorite(
            canvas.VaultItemButton,
            target,
            () => canvas.Document == doc);
    }

    /// <summary>
    /// The button stays hidden until a fresh read confirms the state. Removing the handler before
    /// adding it keeps exactly one subscription when the button is rebound, and Tag holds the
    /// target so stale completions can detect rebinding.
    /// </summary>
    private async void BindVaultFavorite(Button button, VaultFavorite target, Func<bool> current)
    {
        var client = target.View.For();
        if (client is null) return;
        var cancellation = VaultExtrasToken();
        button.Tag = target;
        button.IsEnabled = true;
        button.Visibility = Visibility.Collapsed;
        button.Click -= ToggleBoundVaultFavorite;
        button.Click += ToggleBoundVaultFavorite;
        try
        {
            var response = await ReadServerFavorites(target.View, cancellation);
            // Updates only if the read wasn't cancelled, the page is current, the button still
            // holds this target and the server answered OK and is still available.
            if (!cancellation.IsCancellationRequested && current() && ReferenceEquals(button.Tag, target) &&
                response.Status == HttpStatusCode.OK && !vaultUnavailable.Contains(client))
            {
                SetVaultFavoriteButton(
                    button,
                    response.Items.Any(item => item.Kind == target.Kind && item.Key == target.Key));
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Shows the remove label when the title is a favourite and the add label otherwise, then
    /// reveals the button.
    /// </summary>
    private static void SetVaultFavoriteButton(Button button, bool hasFavorite)
    {
        button.Content = hasFavorite ? "찜 해제" : "찜";
        button.Visibility = Visibility.Visible;
    }

    private async void ToggleBoundVaultFavorite(object sender, RoutedEventArgs args)
    {
        // The (client, kind, key) entry in vaultFavoriteWrites blocks a second write for the same
        // favourite while one is pending, such as after a double click.
        if (sender is not Button button || button.Tag is not VaultFavorite target) return;
        var client = target.View.For();
        if (client is null || vaultUnavailable.Contains(client) ||
            !vaultFavoriteWrites.Add((client, target.Kind, target.Key))) return;
        button.IsEnabled = false;
        var cancellation = VaultExtrasToken();
        try
        {
            // Direction is taken from a fresh server read rather than the button label, so a label
            // left stale by another change still sends the right request.
            var snapshot = await ReadServerFavorites(target.View, cancellation);
            if (snapshot.Status != HttpStatusCode.OK || !ReferenceEquals(button.Tag, target)) return;
            var remove = snapshot.Items.Any(item => item.Kind == target.Kind && item.Key == target.Key);
            using var response = await ChangeVideoFavorite(client, target, true, remove, cancellation);
            cancellation.ThrowIfCancellationRequested();
            if (target.View.For() != client) return;
            // Forbidden, or NotFound on a delete, means the vault is gone on this server: it is
            // marked unavailable, its cache is cleared, availability is refreshed and the button
            // hidden.
            if (response.StatusCode == HttpStatusCode.Forbidden ||
                (response.StatusCode == HttpStatusCode.NotFound && remove))
            {
                vaultUnavailable.Add(client);
                vaultFavorites.Remove(client);
                await UpdateVaultFavoritesAvailability(cancellation);
                if (ReferenceEquals(button.Tag, target)) button.Visibility = Visibility.Collapsed;
                return;
            }
            // A Conflict body's detail text replaces the generic message when present.
            if (!response.IsSuccessStatusCode)
            {
                var message = FavoriteFailed;
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    using var data = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
                    message = CatalogRules.String(data.RootElement, "detail") ?? message;
                }
                if (ReferenceEquals(button.Tag, target) && !cancellation.IsCancellationRequested) await ShowVaultFavoriteError(message);
                return;
            }
            // Clearing the cache makes the next read see the change.
            vaultFavorites.Remove(client);
            if (ReferenceEquals(button.Tag, target)) SetVaultFavoriteButton(button, !remove);
            // Resetting vaultFavoritesWanted first makes ToggleVaultFavorites take its open path
            // and reload the visible list instead of closing it.
            if (vaultFavoritesWanted && catalog.VaultSearchVisible)
            {
                vaultFavoritesWanted = false;
                await ToggleVaultFavorites();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException)
        {
            if (ReferenceEquals(button.Tag, target) && !cancellation.IsCancellationRequested)
                await ShowVaultFavoriteError(FavoriteFailed);
        }
        finally
        {
            // Runs on every exit, so the write lock is always released; the button is re-enabled
            // only while it still holds this target.
            vaultFavoriteWrites.Remove((client, target.Kind, target.Key));
            if (ReferenceEquals(button.Tag, target)) button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Deletes go by query string and adds by a JSON PUT. Vault requests never carry
    /// source_server_id, since peer is only read outside the vault. Example: removing vault item
    /// "42" sends "?private=true&amp;kind=item&amp;key=42".
    /// </summary>
    private static Task<HttpResponseMessage> ChangeVideoFavorite(
        HttpClient client,
        VaultFavorite target,
        bool vault,
        bool remove,
        CancellationToken cancellation)
    {
        var peer = vault ? null : target.View.Peer;
        if (remove)
        {
            var suffix = (vault ? "?private=true" : "?private=false") + "&kind=" + target.Kind +
                "&key=" + Uri.EscapeDataString(target.Key);
            if (peer.HasValue) suffix += "&source_server_id=" + peer.Value.ToString(CultureInfo.InvariantCulture);
            return client.DeleteAsync(VaultFavoritesPath + suffix, cancellation);
        }
        var body = new Dictionary<string, object?>
        {
            ["kind"] = target.Kind,
            ["private"] = vault,
            ["key"] = target.Key,
            ["library_view_id"] = target.View.Id,
            ["title"] = target.Title,
            ["subtitle"] = target.Subtitle,
            ["thumb"] = target.Thumb,
        };
        if (peer.HasValue) body["source_server_id"] = peer.Value;
        return client.PutAsJsonAsync(VaultFavoritesPath, body, cancellation);
    }

    /// <summary>
    /// Shows a modal dialog on the window's XamlRoot with a single close button.
    /// </summary>
    private Task ShowVaultFavoriteError(string message) =>
        new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Content = message,
            CloseButtonText = "확인",
        }.ShowAsync().AsTask();

    /// <summary>
    /// An item with its own action opens directly; otherwise the cast is looked up in the vault or
    /// public index according to the current library.
    /// </summary>
    private Task OpenDetailPerson(MetadataItem item)
    {
        if (!string.IsNullOrEmpty(item.Action)) return OpenPerson(item);
        return detailLibrary?.Spoiler == true ? FindVaultCast(item) : FindPublicCast(item);
    }

    /// <summary>
    /// Searches the vault for the escaped name, up to 200 results, and opens a person only when
    /// exactly one result matches both the normalised name and the role.
    /// </summary>
    private async Task FindVaultCast(MetadataItem item)
    {
        if (api is null || detailLibrary is not { Spoiler: true } row || detailScope is null) return;
        var revision = detailRevision;
        var click = ++vaultCastRevision;
        var cancellation = detailScope.Token;
        try
        {
            var result = (await ReadVaultActors(
                api,
                row,
                Uri.EscapeDataString(item.Title),
                200,
                contentGeneration,
                cancellation)).Actors;
            // vaultCastRevision drops older clicks, and the detail revision drops results for a
            // page that has since changed.
            if (click != vaultCastRevision || !DetailCurrent(revision) || PersonVisible || row.For() is null) return;
            var name = KoreanSearch.Normalize(item.Title);
            var role = NormalizeVaultRole(item.Subtitle);
            // Two matches are enough to tell a unique hit from an ambiguous one, which opens
            // nothing.
            var accepted = result
                .Where(actor => KoreanSearch.Normalize(actor.Name) == name &&
                    string.Equals(NormalizeVaultRole(actor.Alt), role, StringComparison.OrdinalIgnoreCase))
                .Take(2)
                .ToArray();
            if (accepted.Length == 1) await OpenVaultActor(accepted[0], fromSearch: false, allServerViews: false);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Strips all whitespace and composes to NFC, so "Main  Role" and "MainRole" compare equal.
    /// </summary>
    internal static string NormalizeVaultRole(string role) =>
        new string(role.Where(c => !char.IsWhiteSpace(c)).ToArray())
            .Normalize(NormalizationForm.FormC);

    private Task OpenVaultSearchActor(VaultActor actor) => OpenVaultActor(actor, fromSearch: true, allServerViews: false);

    private async Task OpenVaultFavoriteDetails(CardRow card)
    {
        // Ignored while a detail page is open, the card is stale or the favourites list is closed.
        if (detailOpen || !Live(card) || !catalog.VaultFavoritesOpen) return;
        var revision = ++vaultFavoriteOpenRevision;
        // The view must match both the card's view id and its image client, so a card from one
        // server is never opened through another.
        var row = VaultViews().FirstOrDefault(view => view.Id == card.ViewId && view.For() == card.Images.Client);
        if (row is null || vaultUnavailable.Contains(card.Images.Client)) return;
        var cancellation = contentScope.Token;
        // Example: library 7 of kind "tv" and metadata id 42 read "libraries/7/shows/42"; any
        // other kind uses "movies".
        var kind = row.Kind == "tv" ? "shows" : "movies";
        try
        {
            using var data = await ReadDetail(card.Images.Client, $"libraries/{row.Id}/{kind}/{card.MetadataId}", cancellation);
            if (cancellation.IsCancellationRequested || detailOpen || !catalog.VaultFavoritesOpen || revision != vaultFavoriteOpenRevision || row.For() is null) return;
            // The detail is opened with the view_item_id from the response; a missing or
            // non-positive id shows the load-failure dialog instead.
            if (DetailWire.Number(data.RootElement, "view_item_id") is { } itemId && itemId > 0)
                await OpenDetails(card with { ItemId = itemId }, false);
            else await ShowVaultFavoriteError("이 작품의 상세 정보를 불러오지 못했습니다.");
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException)
        {
            // Errors are reported only for the latest open request while the vault is still open.
            if (!cancellation.IsCancellationRequested && revision == vaultFavoriteOpenRevision && SpoilerAccess.IsOpen)
                await ShowVaultFavoriteError("이 작품의 상세 정보를 불러오지 못했습니다.");
        }
    }
}
