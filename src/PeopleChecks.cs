/*
 * Runs a fixed chain of assertions covering people-hit merging, cast matching, linked-person
 * lookup, watchlist parsing and private-collection card captions, all built from in-memory rows
 * and inline JSON. Run first builds shared fixtures (two library views, a poster card and a base
 * hit), and most later cases are `with` copies of them, so editing a fixture shifts several checks
 * at once. Every check goes through Require, so the first failure stops the run with that check's
 * description.
 */
using System.IO;
using Windows.UI;
using System.Net.Http;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Input;
using Microsoft.Windows.AppLifecycle;
using System.Text.Json;
using System;
namespace Norrevel.Windows.Dev;

static class PeopleChecks
        {
        internal static void Run()
        {
            const string place = "local", type = "movie", library = "영화", series = "시리즈", show = "tv";
            const long viewId = 7;
            // Both views share id 7 but differ in place and names, so the merge check can see that
            // both survive, in order.
            LibraryRow local = new(place, series, show, viewId, null, place, null, false),
                remote = new("peer", library, type, viewId, 4, "peer", null, false);
            var uri = new Uri("https://people.invalid/");
            var poster = new CardRow("송강호", "", "", null, viewId, 0, new ImageSession(null!, uri), 1, null,
                0, 0, "", "", "", 0, 0, 0, 0, false);
            var hit = new PeopleHit("tmdb:1", "송강호", "", "", null, poster, 3, [local], true);
            // Changes views, count, job and poster so the merge result shows which entry each
            // field came from.
            var source = hit with { Views = [remote], Count = 4, Job = "Director", Portrait = poster with { Poster = "/poster" } };
            // Both hits share key "tmdb:1", so Merge must collapse them to one entry, and Single
            // throws otherwise.
            var joined = PeopleHit.Merge([hit, source], "송강호").Single();
            // Counts add up (3 + 4 = 7). Views keep the order local then remote. Poster and Job
            // must equal the second entry's values, and Thumb stays null.
            Require(joined.Count == 7 && joined.Views.SequenceEqual([local, remote])
                && joined.Portrait.Poster == "/poster" && joined.Thumb == null
                && joined.Job == source.Job, "merge retains the first source and all views");
            // The cast name is padded with spaces, yet the first check expects it to match the
            // unpadded key.
            var cast = new MetadataItem("  출연자 ", "다른 캐릭터", null, null, null, "");
            var unqualified = hit with { Key = "name:출연자", Name = "출연자" };
            Require(PeopleHit.ForCast([unqualified], cast) == unqualified, "ordinary names have no role suffix");
            // The role after '|' differs from the cast's role text only by a missing space, and a
            // match is still expected.
            var server = unqualified with { Key = "name:출연자|다른캐릭터",
                Alt = "표시용 이름" };
            Require(PeopleHit.ForCast([server], cast) == server, "role comparisons use the server key");
            // When two candidates both match, ForCast returns null instead of picking one.
            Require(PeopleHit.ForCast([unqualified, server], cast) is null, "ambiguous cast stays closed");
            const string name = "김대호";
            const string tmdb = "tmdb";
            const string person = "77";
            // Provider and id give LinkedPerson the key "tmdb:77" to look for.
            var selected = new MetadataItem(name, "", null, tmdb, person, "");
            var canonical = hit with { Key = $"{tmdb}:{person}", Name = "다른 표기" };
            var unlinked = hit with { Key = $"name:{name}", Name = name };
            // The id match wins even though canonical's Name differs from the selected name.
            Require(Shell.LinkedPerson([unlinked, canonical], selected) == canonical, "linked person prefers the same tmdb id");
            Require(Shell.LinkedPerson([unlinked], selected) == unlinked, "linked person falls back to one unlinked cast with the same name");
            Require(Shell.LinkedPerson([unlinked, unlinked with { Key = $"name:{name}|역할" }], selected) is null,
                "two unlinked namesakes stay closed");
            // A same-name hit whose key carries a different tmdb id must be rejected.
            Require(Shell.LinkedPerson([hit with { Key = "tmdb:5", Name = name }], selected) is null,
                "a namesake with another tmdb id is not used");
            Require(Shell.LinkedPerson([unlinked with { Cast = false }], selected) is null, "crew namesakes are not used");
            // The fixture mixes season and episode rows that must be dropped. It also has a show
            // with a source server and an explicit false availability, and a movie with a null
            // source and no availability field.
            using var items = JsonDocument.Parse("""
                {"movies":[{"item_id":2,"entry_type":"movie","library_view_id":7,"metadata_item_id":9,"title":"영화","source":null}],
                 "shows":[{"item_id":4,"entry_type":"season","show_id":9},
                          {"item_id":3,"entry_type":"show","library_view_id":7,"metadata_item_id":9,"show_id":9,"view_item_id":29,
                           "show_title":"시리즈","source":{"server_id":4},"available":false}],
                 "episodes":[{"item_id":5,"entry_type":"episode"}]}
                """);
            var watched = WatchlistItem.Read(items.RootElement);
            // The show is expected before the movie even though movies come first in the JSON.
            // Availability defaults to true when absent.
            Require(watched.Length == 2 && watched[0] is { Id: 3, Kind: "show", Metadata: 9, ViewItem: 29, Peer: 4, Available: false }
                && watched[1] is { Id: 2, Kind: "movie", Peer: null, Metadata: 9, Available: true },
                "watchlist keeps sources and skips seasons/episodes");
            var vaultView = new LibraryRow("vault", "방영 · 유모", type, 8, 4, "peer", null, true);
            var vaultImages = new ImageSession(null!, uri);
            using var years = JsonDocument.Parse("""
                [{"title":"작품","year":2024,"view_item_id":1},{"title":"연도 없음","view_item_id":2}]
                """);
            var used = Shell.VaultCard(years.RootElement[0], vaultImages, vaultView, 1).Item1;
            var missing = Shell.VaultCard(years.RootElement[1], vaultImages, vaultView, 1).Item1;
            // The caption joins the view name's part after " · " with the year. A row with no year
            // gives that part alone, and ViewId comes from the view (8).
            Require(used is not null && used.Year == "유모 · 2024" && used.ViewId == 8
                && missing.Year == "유모", "vault card caption shows the view name and year");
            // The remote view is not private, so the caption is only the year.
            Require(Shell.VaultCard(years.RootElement[0], vaultImages, remote, 1).Item1.Year == "2024",
                "public person works keep the year only");
            // VaultYear turns a caption back into the bare year, or "" when the caption has none.
            Require(vaultView.VaultYear(used.Year) == "2024" && vaultView.VaultYear(missing.Year) == "",
                "vault favorites store the year only");
        }
        /// <summary>
        /// Throws InvalidDataException with the check's description as its message.
        /// </summary>
        static void Require(bool passed, string name)
        {
            if (!passed) throw new InvalidDataException(name);
        }
}
