/*
 * Opens person pages. Both openers return early while PersonVisible is true. When they proceed,
 * each pushes a person route with PushPerson, shows a header on its canvas, binds a favourite
 * button and then awaits a loader that fills in credits or works.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
namespace Norrevel.Windows.Dev;
internal sealed partial class Shell
{
    private async Task OpenPerson(MetadataItem item)
    {
        // PushPerson is reached only when the action is one of the two person actions, the value
        // is non-blank and all the detail state it takes is present.
        if (PersonVisible || !(item.Action == "open_person" || item.Action == "actor_ppkey")
            || string.IsNullOrWhiteSpace(item.Value) || detailClient == null
            || detailCard == null || detailLibrary == null || detailDocument == null)
            return;
        PerfTrace.Begin("인물 열기");
        var route = PushPerson(detailCard, detailLibrary, detailClient, false);
        var canvas = route.Canvas;
        try
        {
            // The actor_ppkey path builds the header from the item itself, loads credits by the
            // item value and never binds a favourite.
            if (item.Action == "actor_ppkey")
            {
                canvas.ShowActor(item, route.Card, root.XamlRoot?.Size.Width ?? 1280,
                    (int)catalog.PosterScale.Value);
                await LoadActorCredits(route, item.Value);
                return;
            }
            // A linked favourite is bound only when the detail library is not a spoiler library.
            if (!route.Library.Spoiler)
                BindLinkedPersonFavorite(route, item);
            await LoadTmdbPerson(route, item.Value);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // A failure raised after the route's scope was cancelled is ignored, so no error is
            // drawn on that canvas.
            if (!route.Scope.IsCancellationRequested)
            {
                canvas.Fail("인물 정보를 불러오지 못했습니다. 돌아간 뒤 다시 선택해 주세요.");
                PerfTrace.Shown("인물 오류");
            }
        }
    }
    private async Task OpenVaultActor(VaultActor actor, bool fromSearch, bool allServerViews)
    {
        var main = api;
        if (main == null || PersonVisible || !Live(actor.Portrait) || !SpoilerAccess.IsOpen
            || fromSearch && (detailOpen || !catalog.VaultSearchVisible))
            return;
        // The first view picks the server and client, so Views must be non-empty.
        var row = actor.Views[0];
        var client = SpoilerAccess.For(row);
        if (client == null)
            return;
        PerfTrace.Begin("보관함 배우 열기");
        var page = PushPerson(actor.Portrait, row, client, fromSearch);
        // PersonVaultRead carries the page, the first view and main for the checks and reads below.
        var read = new PersonVaultRead { owner = this, page = page, row = row, main = main };
        page.Canvas.ShowLocalPerson(actor.Portrait, actor.Name, actor.Alt, root.XamlRoot?.Size.Width ?? 1280,
            (int)catalog.PosterScale.Value);
        BindVaultFavorite(page.Canvas.PersonFavoriteButton,
            new VaultFavorite("person", actor.Key, row, actor.Name, actor.Alt, actor.Thumb, default),
            read.IsPageCurrent);
        // A search opened without allServerViews queries only the actor's own views; otherwise
        // every library view on the first view's server is queried.
        var views = fromSearch && !allServerViews
            ? actor.Views
            : VaultViews().Where(read.IsSameSource).ToArray();
        // The loader captures main, the api value read on entry.
        await LoadLocalPersonWorks(page, actor.Key, views, read.Read, true);
    }
}
