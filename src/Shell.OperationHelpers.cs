/*
 * Helper classes for Shell that hold the state that asynchronous work captures: building watchlist
 * cards, matching favourites, collecting an actor's credits and shows from linked servers, reading
 * people data, handling live TV controls and deciding whether on-demand playback still applies.
 * The actor loaders share one PersonRoute page. Its Scope token cancels their work, and its
 * Sources map records which library each card came from. Each loader waits on a shared gate before
 * it opens a client, adds its cards to a shared found list and releases the gate in finally.
 * Cancellation passes up to the caller, while any other failure only drops that one source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Media.Core;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Microsoft.Graphics.Display;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using WinRT.Interop;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    private sealed partial class WatchlistEntries
    {
        /// <summary>
        /// Returns the card and, only when an image session could be opened, the library row that
        /// serves it.
        /// </summary>
        internal async Task<(CardRow, LibraryRow?)> BuildEntry(WatchlistItem item)
        {
            // Only items marked available look up a public favourite view; the rest go straight to
            // the fallback artwork rules below.
            LibraryRow? libraryRow = item.Available ? scope.shell.FindPublicFavoriteView(item.Peer, item.View) : null;
            ImageSession? imageSession = ((libraryRow == null) ? null : (await openSession(libraryRow)));
            // A thumbnail that is not already absolute cannot be constructed without
            // knowing which peer to ask first; do not guess another host.
            string? artwork;
            // Without a session, a peer item keeps its thumbnail only if it parses as an absolute
            // URI; a relative path such as "thumbs/1.jpg" becomes null.
            if (imageSession == null && item.Peer.HasValue)
            {
                Uri result;
                artwork = (Uri.TryCreate(item.Thumb, UriKind.Absolute, out result) ? item.Thumb : null);
            }
            else
            {
                // Items with a session, or with no peer, keep the thumbnail as given.
                artwork = item.Thumb;
            }
            // The card falls back to the local image session when none was opened, and the row is
            // returned only alongside a session it actually served.
            return (new CardRow(item.Title, item.Year, item.Title, artwork, item.View,
                item.ViewItem, imageSession ?? local, scope.content, null, 0L, 0.0, "", "", "", item.Metadata,
                0L, 0L, 0L, false), imageSession == null ? null : libraryRow);
        }
    }

    private sealed class FavoriteMatch
    {
        public VaultFavorite target;

        public LibraryRow view;

        public Button button;

        public HttpClient main;

        public CancellationToken cancellation;

        public Shell owner;

        public PersonRoute page;

        /// <summary>
        /// Kind and key must match, and then the peer must too, so the same key on another peer is
        /// not a match. Two views with no peer compare equal.
        /// </summary>
        internal bool Matches(VaultFavorite item)
        {
            if (item.Kind == target.Kind && item.Key == target.Key)
            {
                return item.View.Peer == view.Peer;
            }
            return false;
        }
    }

    private sealed class FavoriteSave
    {
        public bool saved; public FavoriteMatch favorite;
    }

    private sealed class PersonCreditsLoad
    {
        public PersonRoute page;

        public SemaphoreSlim gate;

        public HttpClient main;

        public Shell owner;

        public string tmdbId;

        public long content;

        public List<CardRow> found;

        internal bool IsCreditSource(LibraryRow x)
        {
            bool isCreditKind;

            // Only rows from the page's own source that have a peer and are not spoilers can
            // qualify.
            if (x.SourceId == page.Library.SourceId && x.Peer.HasValue && !x.Spoiler)
            {
                string kind = x.Kind;
                // For example, a "tv" or "movie" row passes this step, while any other kind is
                // excluded.
                isCreditKind = ((kind == "tv" || kind == "movie") ? true : false);
            }
            else
            {
                isCreditKind = false;
            }

            if (isCreditKind)
                return x.Key != page.Library.Key;
            return false;
        }

        internal async Task LoadCredits(LibraryRow row)
        {
            CreditsSourceOpen open = new() { load = this, row = row };
            // The wait is outside the try, so a wait cancelled while queued throws without
            // releasing a slot it never took.
            await gate.WaitAsync(page.Scope.Token);

            try
            {
                try
                {
                    // Opening the source client runs on the thread pool under the page token.
                    HttpClient httpClient = await Task.Run(new Func<Task<HttpClient>>(open.Open), page.Scope.Token);
                    using JsonDocument document = await ReadDetail(httpClient,
                        "people/tmdb/" + Uri.EscapeDataString(tmdbId), page.Scope.Token);
                    ImageSession images = new(httpClient, httpClient.BaseAddress);
                    // Each credit copies the page card but carries this source's images and the
                    // captured content generation.
                    CardRow card = page.Card with { Images = images, Generation = content };

                    foreach (CardRow item in PersonCanvas.Credits(document.RootElement, card))
                    {
                        // Maps the image origin and view id to the source row; a later source with
                        // the same key overwrites the entry.
                        page.Sources[(images.Origin, item.ViewId)] = open.row;
                        found.Add(item);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation stops the whole gather, while the empty catch below leaves only
                    // this source's credits out.
                    throw;
                }
                catch
                {
                }
            }
            finally
            {
                gate.Release();
            }
        }
    }

    private sealed class CreditsSourceOpen
    {
        public LibraryRow row;

        public PersonCreditsLoad load;

        /// <summary>
        /// Gives Task.Run a delegate with no parameters by reading the row and the load from
        /// fields.
        /// </summary>
        internal Task<HttpClient> Open()
        {
            return SourceAccess.Open(load.main, row, admin: false, new Func<Uri, string, HttpClient>(load.owner.Client),
                                     load.page.Scope.Token);
        }
    }

    private sealed class ActorShowsLoad
    {
        public SemaphoreSlim gate;

        public PersonRoute page;

        public HttpClient main;

        public Shell owner;

        public string ppkey;

        public long content;

        public List<CardRow> found;

        /// <summary>
        /// Counts sources whose read failed, including ones that answered with something other than
        /// an array.
        /// </summary>
        public int failed;

        internal async Task LoadShows(LibraryRow row)
        {
            ActorShowsSourceOpen open = new() { load = this, row = row };
            await gate.WaitAsync(page.Scope.Token);
            try
            {

                try
                {
                    // A row without a peer is read with the main client; a peer row gets its own
                    // opened client.
                    HttpClient client = ((!open.row.Peer.HasValue)
                        ? main
                        : (await Task.Run(new Func<Task<HttpClient>>(open.Open), page.Scope.Token)));
                    // Asks for up to 200 shows, sorted by title and filtered by the escaped actor
                    // key.
                    JsonDocument document = await ReadDetail(client,
                        $"libraries/{open.row.Id}/shows?limit=200&sort=title&actor_ppkey={Uri.EscapeDataString(ppkey)}",
                        page.Scope.Token);
                    try
                    {
                        if (document.RootElement.ValueKind != JsonValueKind.Array)
                        {
                            // A non-array reply is thrown into the catch below, so it is counted
                            // in failed.
                            throw new InvalidDataException();
                        }

                        ImageSession images = new(client, client.BaseAddress);
                        // The source is registered before parsing, so it is recorded even when the
                        // array is empty.
                        page.Sources[(images.Origin, open.row.Id)] = open.row;
                        foreach (JsonElement item in document.RootElement.EnumerateArray())
                        {
                            CardRow card = CatalogView.Parse(item, images, content, false, null);
                            // A card without a positive view id takes the library's id; a card
                            // parsed with ViewId 0 from row 7 becomes ViewId 7.
                            found.Add(card.ViewId > 0 ? card : card with
                            {
                                ViewId = open.row.Id
                            });
                        }
                    }
                    finally
                    {
                        // The document is disposed even when parsing throws.
                        document?.Dispose();
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    failed++;
                }
            }
            finally
            {
                gate.Release();
            }
        }
    }

    private sealed class ActorShowsSourceOpen
    {
        public LibraryRow row;

        public ActorShowsLoad load;

        internal Task<HttpClient> Open()
        {
            return SourceAccess.Open(load.main, row,
                admin: false, new Func<Uri, string, HttpClient>(load.owner.Client), load.page.Scope.Token);
        }
    }

    private sealed class PeopleViewMatch
    {
        public LibraryRow view;

        public Shell owner;

        public HttpClient main;

        internal bool IsSameView(LibraryRow row)
        {
            // Rows with the same key count only when they are not spoilers.
            if (row.Key == view.Key && !row.Spoiler)
            {
                return true;
            }
            return false;
        }
    }

    private sealed class PeopleRead
    {
        public ImageSession images;

        public PeopleViewMatch match;

        internal Task<(CardRow, string)[]> Read(LibraryRow row, string path, Func<JsonElement, ImageSession, (CardRow, string)> parse, CancellationToken token)
        {
            PeopleSessionOpen open = new() { row = row, token = token, read = this };
            // Hands ReadPeople a session factory bound to this row and token.
            return match.owner.ReadPeople<(CardRow, string)>(match.main, row,
                new Func<Task<ImageSession>>(open.Open), path, parse, token);
        }
    }

    private sealed class PeopleSessionOpen
    {
        public LibraryRow row;

        public CancellationToken token;

        public PeopleRead read;

        internal Task<ImageSession> Open()
        {
            // Other rows open their own people session, while the page's own view reuses the
            // images that are already open.
            if (!(row.Key == read.match.view.Key))
            {
                return read.match.owner.OpenPeopleSession(read.match.main, row, token);
            }
            return Task.FromResult<ImageSession>(read.images);
        }
    }

    private sealed class PersonVaultRead
    {
        public Shell owner;

        public PersonRoute page;

        public LibraryRow row;

        public HttpClient main;

        internal bool IsPageCurrent()
        {
            // Work that ends after the page was removed or cancelled checks this before touching
            // the page.
            return owner.peoplePages.Contains(page) && !page.Scope.IsCancellationRequested;
        }

        internal bool IsSameSource(LibraryRow view)
        {
            return view.SourceId == row.SourceId;
        }

        internal async Task<(CardRow, string)[]?> Read(LibraryRow view, string path, Func<JsonElement, ImageSession, (CardRow, string)> parse, CancellationToken cancellation)
        {
            var (result, statusCode) = await owner.ReadVault<(CardRow, string)>(main, view, path, parse, cancellation);
            // A Forbidden or NotFound status becomes null, and any other status returns the result
            // unchanged.
            return ((statusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound) ? null : result);
        }
    }

    private sealed class LiveHandlers
    {
        public Shell owner;

        public Task pointerPause;

        internal void SelectGroup(string group)
        {
            owner.liveGroup = group;
            // The chosen group is stored on the shell and also saved through LivePreferences.
            LivePreferences.SaveGroup(group);
        }

        internal async void OnStop(object _, RoutedEventArgs _1)
        {
            owner.liveChoice++;
            await owner.StopLive(true, "stopped");
        }

        internal async void OnPause(object _, RoutedEventArgs _1)
        {
            if (owner.liveSession != null)
            {
                await owner.liveSession.Pause();
            }
        }

        internal async void OnReconnect(object _, RoutedEventArgs _1)
        {
            if (owner.liveSession != null)
            {
                await owner.liveSession.SafeReconnect(true);
            }
        }

        internal void OnVolume(object _, RangeBaseValueChangedEventArgs e)
        {
            // Invariant culture keeps the decimal point fixed, so 42.5 is sent as "42.5" in every
            // locale.
            owner.liveSession?.Native?.Command("set", "volume", e.NewValue.ToString(CultureInfo.InvariantCulture));
        }

        internal async Task PauseAfter(Task previous, LiveSession? active)
        {
            // Earlier pause requests finish first, so pauses apply in click order.
            await previous;

            // The pause is skipped when the live session changed after the click.
            if (active != null && active == owner.liveSession)
            {
                await active.Pause();
            }
        }

        internal async void OnPointerPause()
        {
            LiveSession active = owner.liveSession;
            // Each click chains onto the previous pause task and captures the session that was
            // active at click time.
            await (pointerPause = PauseAfter(pointerPause, active));
        }

        internal void OnFullScreen(object _, RoutedEventArgs _1)
        {
            owner.ToggleLiveFull();
        }

        internal void OnAudioChanged(object _, SelectionChangedEventArgs _1)
        {
            // Selection changes made while live.Selecting is set are ignored; otherwise a VodTrack
            // selection switches the session's track.
            if (!owner.live.Selecting && owner.live.Audio.SelectedItem is VodTrack item)
            { owner.liveSession?.Track(item); }
        }

        internal void OnSubsChanged(object _, SelectionChangedEventArgs _1)
        {
            if (!owner.live.Selecting && owner.live.Subs.SelectedItem is VodTrack item)
            { owner.liveSession?.Track(item); }
        }

        internal void OnSizeChanged(object _, SizeChangedEventArgs _1)
        {
            try
            {
                // Resize errors are swallowed so that a layout change never throws out of the size
                // handler.
                owner.liveSession?.Resize();
            }
            catch
            {
            }
        }

        internal void OnGuideTick(DispatcherQueueTimer _, object _1)
        {
            // Ticks while live TV is closed do nothing.
            if (owner.liveOpen)
            {
                owner.live.UpdateGuide();
            }
        }
    }

    private sealed class LiveChannelCards
    {
        public long content;

        public HttpClient client;

        internal CardRow ToCard(LiveChannel c)
        {
            // The channel name serves as both title and sort name, and the logo is the artwork.
            // The view id is 0, the channel id is the item id, and each card gets its own
            // ImageSession on the shared client.
            return new CardRow(c.Name, "", c.Name, c.Logo, 0L, c.Id,
                new ImageSession(client, client.BaseAddress), content, null, 0L, 0.0, "", "", "", 0L, 0L, 0L, 0L, false);
        }
    }

    private sealed class VodReopen
    {
        public Shell owner;

        public long stamp;

        public long content;

        public LibraryRow library;

        public Func<LibraryRow, bool> sameLibrary;

        internal bool IsStillCurrent()
        {
            // Reopening applies only while the stamp is still current, the content generation is
            // unchanged and the library is still in the registry.
            if (owner.Current(stamp) && owner.contentGeneration == content)
            {
                // The predicate is created once and cached in sameLibrary.
                return owner.registry.Any(sameLibrary ??= new Func<LibraryRow, bool>(IsSameLibrary));
            }
            return false;
        }

        internal bool IsSameLibrary(LibraryRow x)
        {
            return x.Key == library.Key;
        }

        internal bool IsVersionTarget(EpisodeRow x)
        {
            long? target = owner.versionTarget;
            // The HasValue term keeps a null versionTarget from matching id 0: GetValueOrDefault
            // gives 0, 0 == 0 is true, but true & false is false.
            return ((x.Id == target.GetValueOrDefault()) & target.HasValue);
        }
    }

    private sealed class VodClose
    {
        public VodSession active;

        public VodReopen reopen;

        internal void OnClosed(string reason)
        {
            // Only the session that is still active closes playback, so a late close from an older
            // session leaves a newer one running.
            if (reopen.owner.vodSession == active)
            {
                reopen.owner.CloseVod(restore: true, reason);
            }
        }
    }
}
