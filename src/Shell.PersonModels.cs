/*
 * Declares the private data shapes Shell uses for stacked person pages and favorites. These are a
 * snapshot of a page left behind, the mutable state of one run of person pages, a saved favorite,
 * and a server reply that pairs its HTTP status with the favorites it returned. They hold data and
 * no logic beyond ToString.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using Microsoft.UI.Xaml.Controls;
using Control = Microsoft.UI.Xaml.Controls.Control;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell {
    private sealed partial record WatchlistBinding;

    /// <summary>An open person page behind the current one.</summary>
    private sealed record PersonDetail(DetailCanvas Canvas, CardRow Card, LibraryRow Library, DetailDocument Document, HttpClient Client, bool OwnsClient, SeasonRow[] Seasons, EpisodeRow[] Episodes, long? Version, bool Received, Control Focus, (ScrollViewer Scroll, double Horizontal, double Vertical)[] Scroll, double Offset, object Facts);

    /// <summary>One open run of person pages.</summary>
    private sealed class PersonRoute {
        internal readonly PersonCanvas Canvas;
        internal readonly CardRow Card;
        internal readonly LibraryRow Library;
        internal readonly HttpClient Client;
        internal readonly CancellationTokenSource Scope;

        /// <summary>
        /// The key is URL plus version, so one URL at two versions maps to two separate rows.
        /// </summary>
        internal readonly Dictionary<(Uri Url, long Version), LibraryRow> Sources = new();

        /// <summary>
        /// Unlike the readonly fields above, these fields can change while the route stays open.
        /// </summary>
        internal PersonDetail Parent;
        internal Control Focus;
        internal double Offset;
        internal bool Opening;
        internal bool FromListing;

        public PersonRoute(PersonCanvas canvas, CardRow card, LibraryRow library, HttpClient client, CancellationTokenSource scope) {
            Canvas = canvas;
            Card = card;
            Library = library;
            Client = client;
            Scope = scope;
        }
    }

    /// <summary>One saved record.</summary>
    private sealed record VaultFavorite(string Kind, string Key, LibraryRow View, string Title, string Subtitle, string Thumb, DateTimeOffset Created = default) {
        /// <summary>
        /// String conversion shows only Title, so Kind and Key never appear in text.
        /// </summary>
        public override string ToString() => Title;
    }

    /// <summary>A server-held list of favorites, with the status it came back with.</summary>
    private sealed record ServerFavorites(HttpStatusCode Status, VaultFavorite[] Items);
}
