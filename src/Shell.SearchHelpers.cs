/*
 * Helper classes of Shell that hold the state for one operation each: searching libraries, warming
 * up paths, re-checking sign-in and changing player settings. LibrarySearch handles one library
 * row at a time. It returns titles from owner.titleIndex when Try has them. Otherwise it waits for
 * a per-source slot, reuses one session per key and tries the initial-search endpoint. When that
 * endpoint answers 404 it falls back to a full listing fetched by LibraryListing. ViewSearch
 * queries every view in parallel, stores each reply at its view's index and redraws the merged
 * cards after every reply. Both classes capture owner.contentGeneration as content and drop or
 * cancel work once the owner moves to a newer generation or closes.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Dispatching;
using Windows.Devices.Input;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Core;
using WinRT.Interop;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    private sealed class LibrarySearch
    {
        /// <summary>
        /// Failure counts keyed by "HTTP_403", "HTTP_" plus the status code, or the exception type
        /// name.
        /// </summary>
        public Dictionary<string, int> failuresByType;

        public Shell owner;

        public HttpClient main;

        public CancellationToken cancellation;

        /// <summary>
        /// Generation captured when the search starts; if it differs from owner.contentGeneration,
        /// the search is stale.
        /// </summary>
        public long content;

        /// <summary>
        /// Holds the session tasks rather than their results, so rows that share a key and arrive
        /// before the first open finishes await the same open. A faulted task stays cached, so
        /// later rows with that key fail too.
        /// </summary>
        public Dictionary<string, Task<ImageSession>> sessions;

        public string query;

        /// <summary>
        /// Property names of the first listing element, collected only when Program.LiveCheck is
        /// set.
        /// </summary>
        public HashSet<string> wireKeys;

        /// <summary>
        /// Resolved sessions under the same keys as sessions; ToCard indexes it directly, so
        /// HasSession must hold first.
        /// </summary>
        public Dictionary<string, ImageSession> resultSessions;

        internal void CountFailure(string type)
        {
            failuresByType[type] = failuresByType.GetValueOrDefault(type) + 1;
        }

        /// <summary>
        /// Rows without a Peer all share "local". Peer rows are keyed by row.Key for non-admins and
        /// by SourceId for admins, so two admin rows from one source share one session.
        /// </summary>
        internal string SessionKey(LibraryRow row)
        {
            if (!row.Peer.HasValue)
            {
                return "local";
            }
            if (!owner.isAdmin)
            {
                return row.Key;
            }
            return row.SourceId;
        }

        internal async Task<ImageSession> OpenSession(LibraryRow row)
        {
            if (!row.Peer.HasValue)
            {
                return new ImageSession(main, main.BaseAddress);
            }
            HttpClient c = await SourceAccess.Open(main, row, owner.isAdmin, owner.Client, cancellation);
            // The shell may have closed or moved to a new generation while the open was awaited;
            // the new client is then disposed and never registered.
            if (owner.closed || content != owner.contentGeneration)
            {
                c.Dispose();
                throw new OperationCanceledException();
            }
            owner.contentClients.Add(c);
            return new ImageSession(c, c.BaseAddress);
        }

        internal Task<ImageSession> Session(LibraryRow row)
        {
            string key = SessionKey(row);
            Task<ImageSession> session;
            if (!sessions.TryGetValue(key, out session))
            {
                session = OpenSession(row);
                sessions[key] = session;
            }
            return session;
        }

        internal async Task<(LibraryRow row, SearchTitle[] titles, bool failed, bool forbidden)> SearchLibrary(LibraryRow row)
        {
            LibraryListing listing = new LibraryListing { search = this, row = row };
            // Release only after WaitAsync succeeded; a cancellation during the wait must not
            // release a slot that was never taken.
            bool entered = false;
            SemaphoreSlim slot = null;
            try
            {
                // A hit from titleIndex.Try skips the slot and the network entirely.
                if (owner.titleIndex.Try(row, out var cached))
                {
                    return (row: row, titles: cached, failed: false, forbidden: false);
                }
                slot = owner.SearchSlots(main, row);
                await slot.WaitAsync(cancellation);
                entered = true;
                HttpClient client = (await Session(row)).Client;
                string path = "auth/norrevel/initial-search?view=" + row.Id + "&kind=" + row.Kind + "&q=" + Uri.EscapeDataString(query);
                using (HttpResponseMessage response = await client.GetAsync(path, cancellation))
                {
                    // A 404 means the server has no initial-search endpoint, so control falls to
                    // the full listing below; any other non-success status throws.
                    if (response.StatusCode != HttpStatusCode.NotFound)
                    {
                        response.EnsureSuccessStatusCode();
                        string body = await response.Content.ReadAsStringAsync(cancellation);
                        using JsonDocument json = JsonDocument.Parse(body);
                        return (row: row, titles: TitleSearchIndex.Parse(row, json.RootElement), failed: false, forbidden: false);
                    }
                }
                // listing.Fetch is handed to titleIndex.Get, which receives the cancellation
                // token.
                return (row: row, titles: await owner.titleIndex.Get(row, listing.Fetch, cancellation), failed: false, forbidden: false);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested || owner.closed || content != owner.contentGeneration)
            {
                throw;
            }
            catch (HttpRequestException h) when (h.StatusCode == HttpStatusCode.Forbidden)
            {
                CountFailure("HTTP_403");
                return (row: row, titles: Array.Empty<SearchTitle>(), failed: true, forbidden: true);
            }
            catch (Exception ex)
            {
                // StatusCode is nullable, so a 500 counts as "HTTP_InternalServerError" and an
                // error without a status counts as "HTTP_".
                CountFailure((ex is HttpRequestException h2) ? ("HTTP_" + h2.StatusCode) : ex.GetType().Name);
                return (row: row, titles: Array.Empty<SearchTitle>(), failed: true, forbidden: false);
            }
            finally
            {
                if (entered)
                {
                    slot.Release();
                }
            }
        }

        internal bool HasSession(SearchTitle x)
        {
            return resultSessions.ContainsKey(SessionKey(x.Library));
        }

        internal CardRow ToCard(SearchTitle x)
        {
            // Card built on the resolved session for the title's library, carrying the captured
            // generation.
            return new CardRow(x.Title, x.Subtitle, x.Title, x.Poster, x.Library.Id, x.Item, resultSessions[SessionKey(x.Library)], content, null, 0L, 0.0, "", "", "", 0L, 0L, 0L, 0L, false)
            {
                MetadataId = x.Metadata
            };
        }
    }

    private sealed class LibraryListing
    {
        public LibraryRow row;

        public LibrarySearch search;

        internal async Task<JsonElement> Fetch(CancellationToken ct)
        {
            // For Id 7 and Kind "tv" this requests "libraries/7/shows?sort=title&sort_dir=asc";
            // any other kind requests movies.
            string path = "libraries/" + row.Id + "/" + ((row.Kind == "tv") ? "shows" : "movies") + "?sort=title&sort_dir=asc";
            using HttpResponseMessage response = await (await search.Session(row)).Client.GetAsync(path, ct);
            response.EnsureSuccessStatusCode();
            string body = await response.Content.ReadAsStringAsync(ct);
            using JsonDocument json = JsonDocument.Parse(body);
            if (Program.LiveCheck != null && json.RootElement.ValueKind == JsonValueKind.Array && json.RootElement.GetArrayLength() > 0)
            {
                foreach (JsonProperty property in json.RootElement[0].EnumerateObject())
                {
                    search.wireKeys.Add(property.Name);
                }
            }
            // Clone is required because the JsonDocument is disposed when this method returns.
            return json.RootElement.Clone();
        }
    }

    private sealed class ViewSearch
    {
        /// <summary>
        /// Indexed like views; an entry keeps its default until Collect fills it.
        /// </summary>
        public (SearchTitle[] titles, ImageSession session, bool failed)[] replies;

        public Shell owner;

        public long content;

        public string query;

        public List<SearchTitle> visible;

        public LibraryRow[] views;

        public HttpClient main;

        public CancellationToken cancellation;

        /// <summary>
        /// A reply that arrives after the search went stale is dropped. Otherwise it is stored at
        /// its index and a partial render follows.
        /// </summary>
        internal async Task Collect(LibraryRow view, int index)
        {
            (int index, SearchTitle[] titles, ImageSession session, bool failed) tuple = await SearchView(view, index);
            if (!IsCurrent())
            {
                return;
            }
            replies[tuple.Item1] = (titles: tuple.Item2, session: tuple.Item3, failed: tuple.Item4);
            Render(complete: false);
        }

        /// <summary>
        /// Typing a different query into the search box also makes the search stale.
        /// </summary>
        internal bool IsCurrent()
        {
            if (!owner.closed && content == owner.contentGeneration)
            {
                return query == owner.searchText.Text.Trim();
            }
            return false;
        }

        internal void Render(bool complete)
        {
            // Titles from all replies so far are merged and matched against the query by
            // KoreanSearch.MatchMeili.
            IReadOnlyList<SearchTitle> source = KoreanSearch.MatchMeili(replies.SelectMany(((SearchTitle[] titles, ImageSession session, bool failed) x) => x.titles ?? Array.Empty<SearchTitle>()), query);
            if (complete)
            {
                // The final render replaces the list with the full matched order.
                visible = source.ToList();
            }
            else
            {
                // A partial render only appends titles with new identities, up to 80 in total, so
                // cards already shown keep their place. With 70 visible and 20 new titles, 10 are
                // added; with 80 or more visible, Take gets zero or less and adds none.
                HashSet<string> seen = visible.Select(Identity).ToHashSet();
                visible.AddRange(source.Where((SearchTitle x) => seen.Add(Identity(x))).Take(80 - visible.Count));
            }
            CardRow[] cards = visible.Select(delegate(SearchTitle title)
            {
                // The title's view position picks the session its card loads with.
                int viewIndex = Array.IndexOf(views, title.Library);
                ImageSession session = replies[viewIndex].session;
                return new CardRow(title.Title, title.Subtitle, title.Title, title.Poster, title.Library.Id, title.Item, session, content, null, 0L, 0.0, "", "", "", title.Metadata, 0L, 0L, 0L, title.Library.Kind == "tv");
            }).ToArray();
            owner.catalog.Browse(cards, false);
            owner.catalog.HideBrowseTools();
            // The subtitle shows the card count, plus a notice when any view failed.
            owner.subtitle.Text = cards.Length + "작품" + (replies.Any(((SearchTitle[] titles, ImageSession session, bool failed) x) => x.failed) ? " · 일부 라이브러리는 검색하지 못했습니다." : "");
            // Traced only on the final render or when cards exist, so empty partial renders are
            // not recorded.
            if (complete || cards.Length != 0)
            {
                PerfTrace.Shown("작품 " + cards.Length);
            }
        }

        internal async Task<(int index, SearchTitle[] titles, ImageSession session, bool failed)> SearchView(LibraryRow view, int index)
        {
            // Release only after WaitAsync succeeded; a cancellation during the wait must not
            // release a slot that was never taken.
            bool entered = false;
            SemaphoreSlim slot = null;
            try
            {
                slot = owner.SearchSlots(main, view);
                await slot.WaitAsync(cancellation);
                entered = true;
                ImageSession session = await owner.OpenPeopleSession(main, view, cancellation);
                // metadata_type is 2 for tv and 1 otherwise; at most 40 results per view.
                string path = "libraries/" + view.Id + "/search?q=" + Uri.EscapeDataString(query) + "&metadata_type=" + ((view.Kind == "tv") ? "2" : "1") + "&limit=40";
                using HttpResponseMessage response = await session.Client.GetAsync(path, cancellation);
                response.EnsureSuccessStatusCode();
                string body = await response.Content.ReadAsStringAsync(cancellation);
                using JsonDocument json = JsonDocument.Parse(body);
                return (index: index, titles: TitleSearchIndex.Parse(view, json.RootElement), session: session, failed: false);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                // Every other failure (an HTTP error or timeout, a bad reply, an address the
                // source rejects) leaves this library empty, as LibrarySearch does.
                return (index: index, titles: Array.Empty<SearchTitle>(), session: null, failed: true);
            }
            finally
            {
                if (entered)
                {
                    slot.Release();
                }
            }
        }
    }

    private sealed class PathWarmup
    {
        public Shell owner;

        public HttpClient client;

        /// <summary>
        /// Sends one GET capped at one second and disposes the response unread. Timeouts and HTTP
        /// errors are swallowed; cancellation rethrows only when the owner's scope was cancelled.
        /// </summary>
        internal async Task Touch(string path)
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(owner.scope.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(1.0));
            try
            {
                using (await client.GetAsync(path, timeout.Token))
                {
                }
            }
            catch (OperationCanceledException) when (!owner.scope.IsCancellationRequested)
            {
            }
            catch (HttpRequestException)
            {
            }
        }
    }

    private sealed class AuthCheck
    {
        public HttpClient session;

        public CancellationToken cancellation;

        public bool restoreHome;

        public Shell owner;

        internal async Task<HttpResponseMessage> RequestMe()
        {
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            // With ConfigureAwait(false) the continuation may run off the UI thread.
            HttpResponseMessage result = await session.GetAsync("auth/me", cancellation).ConfigureAwait(continueOnCapturedContext: false);
            if (restoreHome)
            {
                // Request time is traced only when the check runs for restoreHome.
                PerfTrace.Duration("시작 인증 요청", started);
            }
            return result;
        }

        /// <summary>
        /// The busy flag keeps rechecks from overlapping. This handler is async void, so every
        /// failure is caught here and shown as a message instead. The check runs with restoreHome
        /// set to false.
        /// </summary>
        internal async void OnRecheck(object sender, RoutedEventArgs e)
        {
            if (owner.busy)
            {
                return;
            }
            owner.busy = true;
            try
            {
                await owner.CheckAccess(owner.epoch, owner.scope.Token, restoreHome: false);
            }
            catch
            {
                owner.message.Text = "승인 상태를 확인할 수 없습니다.";
            }
            finally
            {
                owner.busy = false;
            }
        }

        internal async void OnLogout(object sender, RoutedEventArgs e)
        {
            await owner.Logout();
        }
    }

    private sealed partial class PlayerSettingsPage
    {
        public Shell owner;

        public StackPanel body;

        public List<Button> buttons;

        internal void SetPref(Func<PlayerPreference, PlayerPreference> change)
        {
            // Applies the change to the current preference and saves the result through the owner.
            owner.SavePlayerPreference(change(owner.playerPreference));
        }
    }
}
