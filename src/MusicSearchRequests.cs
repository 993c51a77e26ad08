/*
 * Turns a search query into per-library server requests, parses each JSON reply into hits, and
 * ranks the combined hits. Run starts one task per kind and library, limits each server to two
 * requests at a time, and streams replies through a channel as they finish. For track hits with no
 * part, Read uses ResolveParts, which looks up the album's tracks. Build then merges all replies
 * that have arrived. It sorts each kind and picks one best hit by comparing titles with the query.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal static class MusicSearch
{
	internal const int DebounceMs = 300;
	internal const string InitialsHint = "초성 대신 아티스트, 앨범 또는 곡 이름을 입력해 주세요.";
	internal const string NoResults = "검색 결과가 없습니다.";
	/// <summary>
	/// Tasks are created in this order, so every library's track query is queued before any artist
	/// or album query.
	/// </summary>
	internal static readonly MusicSearchKind[] RequestOrder = [MusicSearchKind.Track, MusicSearchKind.Artist, MusicSearchKind.Album];

	/// <summary>
	/// The same number goes into the request path and is checked again in Hit, so a row whose
	/// metadata_type does not match the requested kind is dropped.
	/// </summary>
	internal static int MetadataType(MusicSearchKind kind) =>
		kind == MusicSearchKind.Artist ? 8 : kind == MusicSearchKind.Album ? 9 : 10;

	/// <summary>
	/// The query is trimmed and then escaped, so " a b " becomes "q=a%20b".
	/// </summary>
	internal static string Path(long viewId, string query, MusicSearchKind kind) =>
		"libraries/" + viewId + "/search?q=" + Uri.EscapeDataString(query.Trim())
		+ "&metadata_type=" + MetadataType(kind) + "&limit=30&music_expand=true&music_sort=popular";

	/// <summary>
	/// A body that is not an array throws, and Run reports that as an empty failed reply. If
	/// several rows give the same key, only the first is kept.
	/// </summary>
	internal static List<MusicSearchHit> Parse(JsonElement body, LibraryRow view, MusicSearchKind kind)
	{
		if (body.ValueKind != JsonValueKind.Array)
		{
			throw new InvalidDataException();
		}
		var hits = new List<MusicSearchHit>();
		var seen = new HashSet<string>();
		foreach (var row in body.EnumerateArray())
		{
			var hit = Hit(row, view, kind);
			if (hit is not null && seen.Add(hit.Key))
			{
				hits.Add(hit);
			}
		}
		return hits;
	}

	private static MusicSearchHit? Hit(JsonElement row, LibraryRow view, MusicSearchKind kind)
	{
		// A row that is not an object, has a missing metadata_type, or has another kind's type
		// gives no hit.
		if (row.ValueKind != JsonValueKind.Object || CatalogRules.Number(row, "metadata_type") != MetadataType(kind))
		{
			return null;
		}
		var id = CatalogRules.Number(row, "id") ?? 0;
		var title = CatalogRules.String(row, "title");
		// A missing id counts as 0 and is rejected together with blank titles.
		if (id <= 0 || string.IsNullOrWhiteSpace(title))
		{
			return null;
		}
		var artwork = MusicParser.Artwork(CatalogRules.String(row, "thumb_url"));
		var hit = new MusicSearchHit(view, kind, id, title, CatalogRules.String(row, "original_title"),
			artwork, CatalogRules.Number(row, "music_sort_rank"));
		return kind switch
		{
			MusicSearchKind.Artist => hit with { Artist = new MusicArtist(id, title, CatalogRules.String(row, "sort_title"), artwork) },
			MusicSearchKind.Album => hit with { Album = Album(row, id, title, artwork) },
			_ => Track(row, hit, view, title, artwork),
		};
	}

	/// <summary>
	/// The album exists only when album_id is positive, and it reuses the track's artwork. A blank
	/// code, a part_id of zero or less, and a duration that is not a positive number all become
	/// null. A null part_id is what makes ResolveParts look the part up.
	/// </summary>
	private static MusicSearchHit Track(JsonElement row, MusicSearchHit hit, LibraryRow view, string title, string artwork)
	{
		var albumId = CatalogRules.Number(row, "album_id") ?? 0;
		var album = albumId > 0 ? Album(row, albumId, CatalogRules.String(row, "album") ?? "", artwork) : null;
		var code = CatalogRules.String(row, "metadata_code");
		var partId = CatalogRules.Number(row, "part_id");
		var duration = row.TryGetProperty("duration_sec", out var time) && time.ValueKind == JsonValueKind.Number && time.GetDouble() > 0
			? time.GetDouble() : (double?)null;
		var track = new MusicTrack(hit.Id, title, string.IsNullOrWhiteSpace(code) ? null : code,
			CatalogRules.Number(row, "disc_number"), CatalogRules.Number(row, "track_number"),
			partId is > 0 ? partId : null, duration, CatalogRules.String(row, "artist"));
		return hit with { Album = album, Track = track };
	}

	private static MusicAlbum Album(JsonElement row, long id, string title, string artwork) => new(id, title,
		CatalogRules.String(row, "sort_title"), CatalogRules.Number(row, "year") is { } year ? (int)year : null,
		artwork, CatalogRules.Number(row, "artist_id"), CatalogRules.String(row, "artist"));

	/// <summary>
	/// Order within each kind is: ranked hits before unranked ones, then by ascending rank, then by
	/// the library's position in views, then by arrival. For example, ranks 3, none, 1 sort as 1,
	/// 3, none. Libraries not in views sort last. A repeated key keeps its first arrival.
	/// </summary>
	internal static MusicSearchResults Build(string query, IReadOnlyList<LibraryRow> views, IEnumerable<MusicSearchHit> arrived)
	{
		var order = new Dictionary<string, int>();
		for (var i = 0; i < views.Count; i++)
		{
			order.TryAdd(views[i].Key, i);
		}
		var seen = new HashSet<string>();
		var all = arrived.Where(x => seen.Add(x.Key)).Select((hit, n) => (hit, n)).ToList();
		var groups = new Dictionary<MusicSearchKind, List<MusicSearchHit>>();
		foreach (var kind in Enum.GetValues<MusicSearchKind>())
		{
			groups[kind] = all.Where(x => x.hit.Kind == kind)
				.OrderBy(x => !x.hit.Rank.HasValue).ThenBy(x => x.hit.Rank ?? 0)
				.ThenBy(x => order.GetValueOrDefault(x.hit.View.Key, int.MaxValue)).ThenBy(x => x.n)
				.Select(x => x.hit).ToList();
		}
		return new MusicSearchResults(Best(query, groups), groups);
	}

	/// <summary>
	/// Each hit scores the smaller of its title and original-title scores, and the lowest score
	/// wins. Because the comparison is strict, ties keep the earlier hit in enum and sort order. If
	/// nothing scores, the top artist is used, or null.
	/// </summary>
	private static MusicSearchHit? Best(string query, Dictionary<MusicSearchKind, List<MusicSearchHit>> groups)
	{
		MusicSearchHit? best = null;
		var score = int.MaxValue;
		foreach (var kind in Enum.GetValues<MusicSearchKind>())
		{
			foreach (var hit in groups[kind])
			{
				var a = KoreanSearch.Score(hit.Title, query);
				var b = hit.Original is { } text ? KoreanSearch.Score(text, query) : null;
				var value = a is null ? b : b is null ? a : Math.Min(a.Value, b.Value);
				if (value < score && value is not null)
				{
					best = hit;
					score = value.Value;
				}
			}
		}
		return best ?? groups[MusicSearchKind.Artist].FirstOrDefault();
	}

	/// Fills in the parts of track hits and drops hits whose key repeats.
	internal static async Task<(List<MusicSearchHit> hits, bool fellBack)> ResolveParts(
		List<MusicSearchHit> hits, Func<MusicAlbum, Task<List<MusicTrack>?>> load)
	{
		// Each album's tracks are loaded at most once per call. Failed loads are cached as null so
		// they are not retried.
		var loaded = new Dictionary<long, List<MusicTrack>?>();
		var resolved = new List<MusicSearchHit>();
		foreach (var hit in hits)
		{
			if (hit.Track is not { } track || hit.Album is not { } album || track.PartId is not null)
			{
				resolved.Add(hit);
				continue;
			}
			if (!loaded.TryGetValue(album.Id, out var tracks))
			{
				loaded[album.Id] = tracks = await load(album).ConfigureAwait(false);
			}
			var parts = (tracks ?? []).Where(MusicParser.Playable).ToList();
			// The first choice is the playable track with the same id. If there is none and the
			// hit has a code, the first playable track whose code matches, ignoring case, is used.
			var part = parts.FirstOrDefault(x => x.Id == track.Id)
				?? (string.IsNullOrWhiteSpace(track.Code) ? null
					: parts.FirstOrDefault(x => string.Equals(x.Code, track.Code, StringComparison.OrdinalIgnoreCase)));
			resolved.Add(part is null ? hit : hit with { Id = part.Id, Track = track with { Id = part.Id, PartId = part.PartId } });
		}
		var seen = new HashSet<string>();
		// The second value is true if any album load failed.
		return (resolved.Where(x => seen.Add(x.Key)).ToList(),
			loaded.Values.Any(x => x is null));
	}

	/// Queries libraries one request at a time and yields each result as it lands.
	internal static IAsyncEnumerable<MusicSearchReply> Run(string query, IReadOnlyList<LibraryRow> views,
		MusicRepository repository, CancellationToken ct)
	{
		var channel = System.Threading.Channels.Channel.CreateUnbounded<MusicSearchReply>();
		// One slot per server, not per library: two music libraries of one server share its throttle.
		var slots = new Dictionary<string, SemaphoreSlim>();
		var queries = new List<Task>();
		foreach (var kind in RequestOrder)
		{
			foreach (var view in views)
			{
				// Libraries with no BaseUrl all share one slot.
				var server = view.BaseUrl?.TrimEnd('/') ?? "main";
				if (!slots.TryGetValue(server, out var slot))
				{
					slots[server] = slot = new SemaphoreSlim(2);
				}
				queries.Add(Ask(view, kind, slot));
			}
		}
		// The channel completes only after every Ask has finished, and that completion is what
		// ends ReadAllAsync for the caller.
		_ = Task.WhenAll(queries).ContinueWith(_ => channel.Writer.TryComplete(), TaskScheduler.Default);
		return channel.Reader.ReadAllAsync(ct);

		async Task Ask(LibraryRow view, MusicSearchKind kind, SemaphoreSlim slot)
		{
			try
			{
				await slot.WaitAsync(ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				// Cancelled before the slot was acquired, so nothing is released.
				return;
			}
			MusicSearchReply reply;
			try
			{
				reply = await Read(view, kind, query, repository, ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				return;
			}
			catch (Exception)
			{
				// One library down must not blank every other library's results.
				reply = new MusicSearchReply(view, kind, [], true);
			}
			finally
			{
				// Released before writing, so a free slot can go to the next waiting query right
				// away.
				slot.Release();
			}
			channel.Writer.TryWrite(reply);
		}
	}

	private static async Task<MusicSearchReply> Read(LibraryRow view, MusicSearchKind kind, string query,
		MusicRepository repository, CancellationToken ct)
	{
		var client = await repository.Open(view, ct).ConfigureAwait(false);
		List<MusicSearchHit> hits;
		using (var json = await MusicRepository.Get(client, Path(view.Id, query, kind), ct).ConfigureAwait(false))
		{
			hits = Parse(json.RootElement, view, kind);
		}
		if (kind != MusicSearchKind.Track)
		{
			return new MusicSearchReply(view, kind, hits, false);
		}
		// Album loads that fail without cancellation return null, so the track hits keep their
		// missing part and the reply is marked fellBack. A cancelled load is rethrown, and Ask
		// drops it.
		var (resolved, fellBack) = await ResolveParts(hits, async album =>
		{
			try
			{
				return await repository.Tracks(view, album, ct).ConfigureAwait(false);
			}
			catch (Exception) when (!ct.IsCancellationRequested)
			{
				return null;
			}
		}).ConfigureAwait(false);
		return new MusicSearchReply(view, kind, resolved, fellBack);
	}

	/// <summary>
	/// Everything up to and including the two-character marker is cut off, then leading separators
	/// and spaces are trimmed. If nothing is left, the full name is returned.
	/// </summary>
	internal static string LibraryName(LibraryRow view)
	{
		var index = view.Name.IndexOf("음악", StringComparison.Ordinal);
		var text = index >= 0 ? view.Name[(index + 2)..] : view.Name;
		text = text.TrimStart(' ', '|', '｜', '⏐', '·', '-');
		return string.IsNullOrWhiteSpace(text) ? view.Name : text;
	}
}
