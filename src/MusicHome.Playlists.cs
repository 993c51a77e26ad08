/*
 * Drives the playlist page and the saved album and artist shelves of this partial MusicHome.
 * Opening a playlist builds the page once, resets its state and calls ReloadPlaylist, which
 * fetches tracks off the UI thread and syncs row objects into playlistRows. Both the narrow list
 * and the wide table use playlistRows as their ItemsSource. ShowPlaylistHead updates the count,
 * buttons and empty hints, then copies that state into the wide hero and cover mosaic. Row and
 * page menu edits go through Edit, which sends the request and then reloads, while saved shelves
 * use a stamp so an older fill never overwrites a newer one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Norrevel.Windows.Dev;

internal sealed partial class MusicHome
{
	Grid BuildPlaylist()
	{
		var header = PageHeader("", ClosePlaylist, out var panel);
		// The cast takes the header's second child as the title and throws if that child is not a
		// TextBlock.
		playlistTitle = (TextBlock)header.Children[1];
		// Adds a third column so the more button can sit at column 2, to the right of the title.
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		// The lambdas read openPlaylist when invoked rather than when built, so the menu always
		// targets the playlist that is open now.
		playlistMore = MusicMenu.More(() => openPlaylist, (_, anchor, at) => PageMenu(anchor, at));
		MusicMenu.RightClick(playlistTitle, () => openPlaylist, (_, anchor, at) => PageMenu(anchor, at));
		Grid.SetColumn(playlistMore, 2);
		header.Children.Add(playlistMore);
		var head = new StackPanel { Spacing = 10, Margin = new(0, 0, 0, 10) };
		playlistCount = new TextBlock { FontSize = 14, Foreground = Theme.Sub };
		head.Children.Add(playlistCount);
		var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
		// Both buttons read playlistTracks at click time, so they play whatever the latest reload
		// stored.
		playlistAll = MusicLists.Pill("전체 듣기", true, () => StartTracks(playlistTracks, -1));
		playlistShuffle = MusicLists.Pill("셔플", false, () => StartTracks(playlistTracks, -1, shuffle: true));
		actions.Children.Add(playlistAll);
		actions.Children.Add(playlistShuffle);
		head.Children.Add(actions);
		playlistStatus = Status();
		head.Children.Add(playlistStatus);
		head.Children.Add(EmptyHint());
		var list = MusicLists.Column();
		list.Header = head;
		list.Padding = new(0, 0, 24, 16);
		MusicLists.Tiles(list, _ => new MusicPlaylistTrackRow(RowMenu),
			(tile, item) => ((MusicPlaylistTrackRow)tile).Bind((MusicPlaylistLine)item));
		list.ItemClick += (_, e) =>
		{
			// Only playable entries start playback, and the null-conditional skips rows with no
			// track.
			if (e.ClickedItem is MusicPlaylistLine line && line.Track?.Entry is { Playable: true })
				StartTracks(playlistTracks, line.Index);
		};
		// The wide table binds the same collection, so a single Sync updates both layouts.
		list.ItemsSource = playlistRows;
		Grid.SetRow(list, 1);
		panel.Children.Add(list);
		BuildPlaylistWide(panel, list);
		var page = new Grid { Visibility = Visibility.Collapsed };
		page.Children.Add(panel);
		Children.Add(page);
		return page;
	}

	async Task OpenPlaylist(MusicPlaylist playlist)
	{
		PerfTrace.Begin("음악 플리 열기");
		// The page is built on first open and reused after that.
		playlistPage ??= BuildPlaylist();
		openPlaylist = playlist;
		// State is cleared before the page shows so the previous playlist's rows and count never
		// flash. Setting playlistLoaded to false keeps the empty hint hidden until this load
		// finishes.
		playlistTracks = [];
		playlistLoaded = false;
		playlistRows.Clear();
		playlistTitle.Text = playlist.Name;
		// The more button is hidden when PageMenu offers no labels for this playlist name.
		playlistMore.Visibility = MusicPlaylistApi.PageMenu(playlist.Name).Length == 0 ? Visibility.Collapsed : Visibility.Visible;
		ShowPlaylistHead();
		Open(playlistPage);
		await ReloadPlaylist();
		PerfTrace.Shown("playlist");
	}

	void ShowPlaylistHead()
	{
		var playable = playlistTracks.Any(x => x.Entry.Playable);
		playlistCount.Text = $"{playlistTracks.Count}곡";
		playlistAll.IsEnabled = playable;
		playlistShuffle.Visibility = playable ? Visibility.Visible : Visibility.Collapsed;
		// The empty hint shows only after a finished load with zero tracks, and never for the
		// playlist whose name equals this literal.
		var empty = playlistLoaded && playlistTracks.Count == 0 && openPlaylist?.Name != "❤\uFE0F 내 애창곡"
			? Visibility.Visible : Visibility.Collapsed;
		// playlistEmpty holds the hint from each layout, because EmptyHint runs once for narrow
		// and once for wide.
		foreach (var hint in playlistEmpty) hint.Visibility = empty;
		ShowPlaylistWide();
	}

	async Task ReloadPlaylist()
	{
		if (openPlaylist is not { } playlist || Lists is not { } lists) return;
		// Cancels any earlier load and stores the new source so the next reload or ClosePlaylist
		// can drop this one.
		playlistLoad?.Cancel();
		var cancel = playlistLoad = new();
		Feedback(playlistStatus, "불러오는 중…");
		var tracks = await Task.Run(() => lists.Tracks(playlist.Id));
		// After the await, the result is discarded if a newer load started or a different playlist
		// was opened meanwhile.
		if (cancel.IsCancellationRequested || openPlaylist?.Id != playlist.Id) return;
		// A null result means the fetch failed: playlistTracks keeps its old value and the status
		// offers a retry that reloads again.
		if (tracks is null) { Feedback(playlistStatus, "연결을 확인해 주세요.", () => _ = ReloadPlaylist()); return; }
		playlistTracks = tracks;
		var rows = new List<object>();
		for (var index = 0; index < tracks.Count; ++index)
		{
			// Clients are awaited one track at a time, which keeps row order. Each row stores its
			// index and the total, which RowMenu uses to choose the move labels.
			rows.Add(new MusicPlaylistLine(tracks[index], index, tracks.Count, await Client(tracks[index].Entry.View)));
		}
		// Checked again because the Client awaits can outlast a newer load.
		if (cancel.IsCancellationRequested) return;
		// Sync is used instead of swapping collections so both list views stay bound to the same
		// instance.
		Sync(playlistRows, rows);
		playlistLoaded = true;
		ShowPlaylistHead();
		Feedback(playlistStatus, null);
	}

	StackPanel EmptyHint()
	{
		var hint = new StackPanel { Spacing = 12, Margin = new(0, 16, 0, 0), Visibility = Visibility.Collapsed };
		hint.Children.Add(new TextBlock { Text = "곡 옆 ⋮ → 플리에 추가로 담을 수 있어요", FontSize = 14, Foreground = Theme.Sub, TextWrapping = TextWrapping.Wrap });
		var go = MusicLists.Pill("곡 찾기", true, FindTracks);
		go.HorizontalAlignment = HorizontalAlignment.Left;
		hint.Children.Add(go);
		// Registering each hint here lets ShowPlaylistHead toggle every copy at once.
		playlistEmpty.Add(hint);
		return hint;
	}

	void FindTracks()
	{
		ClosePlaylist();
		OpenSearch();
	}

	void RowMenu(object item, FrameworkElement anchor, global::Windows.Foundation.Point? at)
	{
		if (item is not MusicPlaylistLine line) return;
		// The item id is captured when the menu opens, so each action targets that track even if
		// the list reloads first.
		var itemId = line.Track.ItemId;
		var actions = MusicPlaylistApi.RowMenu(line.Index, line.Count).Select(label => (label, (Action)(() =>
		{
			// Up and down move the row by one place; the remove label removes the track.
			var delta = RowDelta(label);
			if (delta != 0) _ = Move(itemId, delta);
			else _ = Remove(itemId);
		})));
		// When the entry yields a queue item, go-to actions with album set are appended after the
		// edit actions.
		if (line.Track.Entry.QueueItem() is { } queue)
		{
			var merged = new List<(string, Action)>();
			merged.AddRange(actions);
			merged.AddRange(GoItems(queue, album: true));
			actions = merged;
		}
		MusicMenu.Show(anchor, at, actions);
	}

	void PageMenu(FrameworkElement anchor, global::Windows.Foundation.Point? at)
	{
		if (openPlaylist is not { } playlist) return;
		MusicMenu.Show(anchor, at, MusicPlaylistApi.PageMenu(playlist.Name).Select(label => (label, (Action)(() =>
		{
			// Any label other than rename runs the delete path.
			if (label == "이름 바꾸기") _ = RenamePlaylist(playlist);
			else _ = DeletePlaylist(playlist);
		}))));
	}

	/// <summary>
	/// Sends the current order of item ids together with the moved id and the signed delta.
	/// </summary>
	Task Move(long itemId, int delta) => Edit((main, id) => MusicPlaylistApi.Move(main, id,
		[.. playlistTracks.Select(x => x.ItemId)], itemId, delta, Lists.Views));

	async Task Edit(Func<HttpClient, long, Task<bool>> request)
	{
		if (openPlaylist is not { } playlist || Lists is not { } lists) return;
		// The id is captured before the await so the request targets the playlist that was open
		// when the edit began.
		var id = playlist.Id;
		if (!await Task.Run(() => lists.Change(main => request(main, id))))
			Notice("처리하지 못했습니다. 잠시 뒤 다시 해 주세요.");
		// Reloads whether or not the change succeeded, so the list always reflects the fetched
		// state.
		await ReloadPlaylist();
	}

	async Task RenamePlaylist(MusicPlaylist playlist)
	{
		if (await MusicMenu.AskName(XamlRoot, "이름 바꾸기", playlist.Name) is not { } name) return;
		// The request starts before the title changes, so the header updates at once while the
		// save runs. The title is changed only if that playlist is still open, and `with` creates
		// a renamed copy of the record.
		var done = false;
		var saved = Edit(async (main, id) => done = await MusicPlaylistApi.RenameTo(main, id, name));
		if (openPlaylist?.Id == playlist.Id) { openPlaylist = playlist with { Name = name }; playlistTitle.Text = name; }
		await saved;
		// When the save did not go through, the open playlist and title return to the old name.
		if (!done && openPlaylist?.Id == playlist.Id) { openPlaylist = playlist; playlistTitle.Text = playlist.Name; }
	}

	async Task DeletePlaylist(MusicPlaylist playlist)
	{
		// The confirmation shows the track count of the playlist currently loaded on the page.
		if (Lists is not { } lists || !await MusicMenu.AskDelete(XamlRoot, playlist.Name, playlistTracks.Count)) return;
		if (await Task.Run(() => lists.Change(main => MusicPlaylistApi.DeleteList(main, playlist.Id))))
		{
			// Closes the page only if the deleted playlist is still the one open.
			if (openPlaylist?.Id == playlist.Id) ClosePlaylist();
		}
		else Notice("처리하지 못했습니다. 잠시 뒤 다시 해 주세요.");
	}

	/// <summary>
	/// Cancelling the load makes an in-flight ReloadPlaylist drop its result.
	/// </summary>
	void ClosePlaylist() { playlistLoad?.Cancel(); openPlaylist = null; Close(playlistPage); }

	void BuildPlaylistWide(Grid root, LeanListView narrow)
	{
		playlistNarrowList = narrow;
		var hero = playlistHero = new("플리");
		hero.ArtSlot.Children.Add(playlistMosaic);
		// Echo connects the narrow title and count to the hero text.
		MusicPageHero.Echo(playlistTitle, hero.Title);
		MusicPageHero.Echo(playlistCount, hero.Line);
		MusicMenu.RightClick(hero.Title, () => openPlaylist, (_, anchor, at) => PageMenu(anchor, at));
		playlistWideAll = MusicLists.Pill("전체 듣기", true, () => StartTracks(playlistTracks, -1));
		playlistWideShuffle = MusicLists.Pill("셔플", false, () => StartTracks(playlistTracks, -1, shuffle: true));
		hero.Buttons.Children.Add(playlistWideAll);
		hero.Buttons.Children.Add(playlistWideShuffle);
		hero.Text.Children.Add(Follow(playlistStatus));
		hero.Text.Children.Add(EmptyHint());
		var head = new StackPanel();
		head.Children.Add(hero);
		head.Children.Add(MusicTopTableRow.Header());
		var list = playlistWideList = MusicLists.Column();
		list.Header = head;
		list.Padding = new(0, 0, 16, 24);
		// The wide table starts collapsed, and WidePlaylist then picks which list to show.
		list.Visibility = Visibility.Collapsed;
		MusicLists.Tiles(list, _ => new MusicTopTableRow(RowMenu),
			(tile, item) => { var line = (MusicPlaylistLine)item; ((MusicTopTableRow)tile).Bind(line, line.Track.Entry, $"{line.Index + 1}", line.Client); });
		list.ItemClick += (_, e) =>
		{
			if (e.ClickedItem is MusicPlaylistLine line && line.Track?.Entry is { Playable: true })
				StartTracks(playlistTracks, line.Index);
		};
		list.ItemsSource = playlistRows;
		Grid.SetRow(list, 1);
		root.Children.Add(list);
		WidePlaylist();
	}

	void WidePlaylist()
	{
		Swap(playlistNarrowList, playlistWideList);
		// In wide mode the hero shows the title, so the header title is hidden.
		if (playlistTitle is not null && playlistWideList is not null)
			playlistTitle.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
	}

	void ShowPlaylistWide()
	{
		// Returns until both layouts' buttons and the hero exist.
		if (playlistHero is null || playlistWideAll is null || playlistWideShuffle is null
			|| playlistAll is null || playlistShuffle is null) return;
		// The wide buttons copy the narrow ones, so ShowPlaylistHead must set the narrow state
		// first.
		playlistWideAll.IsEnabled = playlistAll.IsEnabled;
		playlistWideShuffle.Visibility = playlistShuffle.Visibility;
		// The mosaic takes the first four rows that have both artwork and a view. If only two rows
		// qualify, it gets two.
		var arts = playlistRows.OfType<MusicPlaylistLine>()
			.Where(x => x.Track.Entry is { Artwork: not null, View: not null })
			.Take(4)
			.Select(x => (x.Client, x.Track.Entry.View.Id, x.Track.Entry.Artwork))
			.ToList();
		playlistMosaic.Show(arts);
	}

	(StackPanel panel, ObservableCollection<object> items, MusicSavedKind kind)[] SavedRows =>
		[(savedAlbumSection, savedAlbums, MusicSavedKind.Album), (savedArtistSection, savedArtists, MusicSavedKind.Artist)];

	/// <summary>
	/// Items that are not saved cards are ignored.
	/// </summary>
	void OpenSavedItem(object item) { if (item is MusicSavedCard card) OpenSavedCard(card); }

	StackPanel BuildSaved()
	{
		var root = new StackPanel();
		// Albums and artists are built the same way, each from its own panel, collection and kind.
		foreach (var saved in SavedRows)
		{
			var section = saved.panel;
			var head = Heading(MusicSavedApi.Title(saved.kind));
			head.Children.Add(MoreLink(saved.kind, 14));
			section.Children.Add(head);
			section.Children.Add(CardInteraction.Rail(ArtworkShelf(saved.items, OpenSavedItem), 222, 176));
			root.Children.Add(section);
		}
		return root;
	}

	void BuildSavedWide()
	{
		foreach (var saved in SavedRows)
		{
			var section = Section(MusicSavedApi.Title(saved.kind), BigShelf(saved.items, OpenSavedItem), out var head);
			head.Children.Add(MoreLink(saved.kind, 15));
			Mirror(saved.panel, section);
			wideHome.Children.Add(section);
		}
	}

	Button MoreLink(MusicSavedKind kind, double size)
	{
		var button = MusicLists.Link("더보기", () => OpenSaved(kind));
		button.Foreground = Theme.Sub;
		button.FontSize = size;
		return button;
	}

	internal void ShowSaved() { _ = FillSaved(); }

	async Task FillSaved()
	{
		// Each call takes a new stamp, and the check after the awaits lets only the latest call
		// apply. For example, if calls 1 and 2 overlap, call 1 sees savedStamp as 2 and returns.
		var stamp = ++savedStamp;
		// Hearts refresh even when Saved is null.
		ShowSavedHearts();
		if (Saved is not { } saved) return;
		var albums = await SavedCards(saved.Items(MusicSavedKind.Album));
		var artists = await SavedCards(saved.Items(MusicSavedKind.Artist));
		if (stamp != savedStamp) return;
		Replace(savedAlbums, albums);
		Replace(savedArtists, artists);
		// A shelf with no cards is hidden entirely.
		savedAlbumSection.Visibility = albums.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
		savedArtistSection.Visibility = artists.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
		SavedTab(savedTab);
		// The stamp is passed on so shortcut filling can drop itself the same way.
		await FillShortcuts(stamp);
	}

	async Task<List<object>> SavedCards(IReadOnlyList<MusicSavedItem> items)
	{
		var cards = new List<object>(items.Count);
		foreach (var item in items)
		{
			// The view is null when nothing matches, and that null is passed on to the card and to
			// Client.
			var view = views.FirstOrDefault(item.Key.Matches);
			cards.Add(new MusicSavedCard(item, view, await Client(view)));
		}
		return cards;
	}
}
