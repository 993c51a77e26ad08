/*
 * Shows one card's poster as a decoded bitmap, loading it only while the control is really on
 * screen and at a width derived from its rendered size. Refresh decides what is needed: keep the
 * current image, reuse a bitmap from a shared least-recently-used cache, or start Load. Load
 * fetches bytes through the static FetchSized or Fetch delegate, decodes them, shows them and adds
 * them to the cache. The attempt counter and the static generation let a late load see that Stop
 * or ClearDecoded has superseded it. A private poster that comes back empty can be retried once
 * through RetrySpoilerPosters.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
using System.Threading.Channels;

namespace Norrevel.Windows.Dev;

public sealed class PosterImage : UserControl
{
	/// <summary>
	/// generation is bumped by ClearDecoded so that results of loads started earlier are dropped;
	/// decodedBytes is the sum of Cost over cached entries.
	/// </summary>
	private static long decodedBytes, generation;
	/// <summary>
	/// Maps cache keys to nodes in recent; Remove and the insert in Load keep the two in step.
	/// </summary>
	private static readonly Dictionary<string, LinkedListNode<Decoded>> decoded = new();
	/// <summary>
	/// Oldest first: hits move to the end and eviction takes First.
	/// </summary>
	private static readonly LinkedList<Decoded> recent = new();
	private static Func<CardRow, CancellationToken, Task<byte[]>>? fetch;
	/// <summary>
	/// Gets the target width and landscape flag, and is used instead of the plain fetcher whenever
	/// it is set.
	/// </summary>
	internal static Func<CardRow, int, bool, CancellationToken, Task<byte[]>>? FetchSized;
	internal static int Decodes, Reuses;
	internal bool ShowPlaceholder;
	internal bool HomeCardArtwork;
	private CancellationTokenSource? load;
	private CardRow? requested;
	/// <summary>
	/// requestedWidth belongs to the load in flight and shownWidth to the displayed bitmap; zero
	/// means none.
	/// </summary>
	private int requestedWidth, shownWidth;
	/// <summary>
	/// Bumped by every Stop; a load keeps its starting value and drops its result if they no longer
	/// match.
	/// </summary>
	private long attempt;
	/// <summary>
	/// Both are reset only by Stop(true), so a bound row gets at most one retry.
	/// </summary>
	private bool pendingSpoilerRetry, spoilerRetried;
	internal bool LowQuality, HeroBackground;
	private readonly Image picture = new() { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
	private readonly TextBlock fallback = new()
	{
		Foreground = Theme.Sub,
		FontSize = 14,
		TextWrapping = TextWrapping.Wrap,
		TextAlignment = TextAlignment.Center,
		HorizontalAlignment = HorizontalAlignment.Center,
		VerticalAlignment = VerticalAlignment.Center,
		Margin = new(12),
		MaxLines = 3,
	};
	internal static Func<CardRow, CancellationToken, Task<byte[]>>? Fetch
	{
		get => fetch;
		set
		{
			// Assigning a plain fetcher clears FetchSized, so FetchSized must be set after Fetch.
			fetch = value;
			FetchSized = null;
		}
	}
	internal static readonly List<WeakReference<PosterImage>> BrowseLoaded = [];
	/// <summary>
	/// Completes true on the first shown image, or false when a load ends with nothing shown;
	/// continuations run asynchronously.
	/// </summary>
	private readonly TaskCompletionSource<bool> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
	internal Task<bool> Ready => ready.Task;
	internal bool HasImage => shownWidth > 0;
	public bool BrowsePoster
	{
		get => browsePoster;
		set
		{
			// Adds a weak entry on each false-to-true change; entries for collected controls are
			// pruned by RetrySpoilerPosters.
			if (value && !browsePoster) BrowseLoaded.Add(new(this));
			browsePoster = value;
		}
	}
	internal static async Task Prefetch(CardRow card, int pixels)
	{
		// Passes landscape as true and no cancellation; the bytes are discarded and any exception
		// is swallowed.
		try
		{
			if (FetchSized is not null)
			{
				await FetchSized(card, pixels, true, CancellationToken.None);
				return;
			}
			if (fetch is not null) await fetch(card, CancellationToken.None);
		}
		catch { }
	}
	internal CardRow? ContextRow;
	private bool browsePoster;
	bool watching;
	public PosterImage()
	{
		Content = new Grid { Children = { fallback, picture } };
		HorizontalContentAlignment = HorizontalAlignment.Stretch;
		VerticalContentAlignment = VerticalAlignment.Stretch;
		// Queued at low priority so layout has given the control its size before visibility is
		// checked.
		Loaded += (_, _) => DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,
			() => Refresh(VisibleNow()));
		Unloaded += (_, _) => Stop(true);
		DataContextChanged += (_, _) =>
		{
			ContextRow = DataContext as CardRow;
			// Rebinding to the row already requested keeps the current image or load.
			if (ReferenceEquals(DataContext, requested)) return;
			Stop(true); fallback.Text = ShowPlaceholder ? (DataContext as CardRow)?.Title ?? "" : ""; if (IsLoaded)
				Refresh(VisibleNow());
		};
		SizeChanged += (_, _) => { if (IsLoaded) Refresh(VisibleNow()); };
		// Viewport changes are watched until ImageReady; Stop(true) watches again.
		Watch(true);
	}
	private void ImageReady()
	{
		ready.TrySetResult(true);
		Watch(false);
	}
	void Watch(bool on)
	{
		if (on == watching) return;
		watching = on;
		if (on) EffectiveViewportChanged += Viewport;
		else EffectiveViewportChanged -= Viewport;
	}
	void Viewport(FrameworkElement sender, EffectiveViewportChangedEventArgs e)
	{
		var viewport = e.EffectiveViewport;
		// Counts as visible when the effective viewport is non-empty and overlaps the control's
		// bounds; Refresh still confirms this with VisibleNow.
		Refresh(viewport.Width > 0 && viewport.Height > 0 &&
			viewport.Right > 0 && viewport.Bottom > 0 &&
			viewport.Left < ActualWidth && viewport.Top < ActualHeight);
	}
	protected override AutomationPeer OnCreateAutomationPeer()
	{
		return HomeCardArtwork
			? new HomeTileAutomationPeer(this, AutomationTitle)
			: new LeafPeer(this, AutomationTitle);
	}
	private string AutomationTitle() => (DataContext as CardRow)?.Title ?? "";
	/// <summary>
	/// The shape of the art a card shows: a poster is 2:3, a card with only a wide still is 16:9.
	/// </summary>
	internal static double AspectRatio(CardRow row) => row.Poster is null && row.Landscape is not null ? 16.0 / 9 : 2.0 / 3;
	/// <summary>
	/// The home tile size of that art at the default pane width: a 280 by 158 wide card or a 168
	/// by 252 poster (HomeMetrics).
	/// </summary>
	internal static global::Windows.Foundation.Size TargetSize(CardRow row) => AspectRatio(row) > 1 ? new(280, 158) : new(168, 252);
	/// <summary>
	/// Rounds physical pixels up to a multiple of 64 and clamps to 96–8192. Example: width 174 at
	/// scale 1.5 gives 261, and ceil(261/64) = 5, so 320.
	/// </summary>
	internal static int DecodeWidth(double width, double scale) => Math.Clamp((int)(Math.Ceiling(width * scale / 64) * 64), 96, 8192);
	internal bool VisibleOnScreen => IsLoaded && VisibleNow();
	private bool VisibleNow()
	{
		if (ActualWidth <= 0 || ActualHeight <= 0) return false;
		for (var node = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(this);
			node is not null; node = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(node))
		{
			// Any collapsed ancestor or disabled control makes the poster count as hidden.
			if (node is UIElement { Visibility: Visibility.Collapsed } or
				Control { IsEnabled: false }) return false;
			if (node is ScrollViewer scroll)
			{
				var bounds = TransformToVisual(scroll)
					.TransformBounds(new(0, 0, ActualWidth, ActualHeight));
				if (bounds.Right <= 0 || bounds.Bottom <= 0 ||
					bounds.Left >= scroll.ActualWidth || bounds.Top >= scroll.ActualHeight) return false;
			}
		}
		return true;
	}
	/// <summary>
	/// Stop(false) only cancels the load in flight; Stop(true) also clears the picture, request and
	/// retry flags.
	/// </summary>
	private void Stop(bool clear)
	{
		attempt++;
		load?.Cancel();
		load?.Dispose();
		load = null;
		if (!clear) return; 
		picture.Source = null;
		fallback.Visibility = Visibility.Visible;
		requested = null; shownWidth = requestedWidth = 0; pendingSpoilerRetry = spoilerRetried = false;
		Watch(true);
	}
	private void Refresh(bool visible)
	{
		// Leaving view cancels a pending load but keeps an image that is already shown.
		if ( !(IsLoaded && visible && VisibleNow()))
		{
			if (load is not null)
				Stop(false);
			return;
		}
		if (DataContext is not CardRow row || (fetch is null && FetchSized is null)) return;
		var width = HeroBackground ? DecodeWidth(XamlRoot?.Size.Width ?? ActualWidth, XamlRoot?.RasterizationScale ?? 1)
 : LowQuality ? 32 : DecodeWidth(ActualWidth, XamlRoot?.RasterizationScale ?? 1);
		var landscape = HeroBackground || ActualWidth > ActualHeight;
		// Returns early when the same row is already shown or loading at least this wide, so
		// growing the control reloads it and shrinking it does not.
		if (ReferenceEquals(requested, row) && (picture.Source is not null && shownWidth >= width || load is not null && requestedWidth >= width)) return;
 
		Stop(false);
		requested = row; requestedWidth = width;
		var revision = attempt;
		var stamp = generation;
		// Width and orientation are part of the key, so different sizes of one poster are cached
		// side by side.
		var key = row.Images.Origin.AbsoluteUri + "\n" + row.ViewId + "\n" + 
			SpoilerPosterTickets.CacheKeyPart(row.Images.Origin, row.CurrentPoster) + "\n" +
			width + "\n" + landscape;
		if (decoded.TryGetValue(key, out var item))
		{
			if (item.Value.Image is { } cached)
			{
				recent.Remove(item); recent.AddLast(item); picture.Source = cached; fallback.Visibility = Visibility.Collapsed; shownWidth = width; Reuses++; ImageReady(); return;
			}
			// An entry without an image is dropped and loaded again.
			Remove(item);
		}
		// Keeps its own source, so the finally block clears load only if no newer load replaced
		// it.
		var pending = load = new();
		_ = Load(row, width, landscape, key, revision, stamp, pending);
	}
	private async Task Load(CardRow row, int width, bool landscape, string key, long revision, long stamp, CancellationTokenSource pending)
	{
		var token = pending.Token;
		try
		{
			byte[]? bytes;
			if (FetchSized is not null) bytes = await FetchSized(row, width, landscape, token);
			else bytes = await fetch!(row, token);
			// Drops the result if the load was cancelled, superseded by Stop, outlived a cache
			// clear, or the control was bound to another row.
			if (token.IsCancellationRequested || revision != attempt ||
				stamp != generation ||
				!ReferenceEquals(DataContext, row)) return;
			if (bytes is null)
			{
				// An empty result for a local private poster is marked for the single retry.
				if (!spoilerRetried && SpoilerPosterTickets.IsLocalPrivate(row.Images.Origin, row.CurrentPoster))
					pendingSpoilerRetry = true;
				return;
			}
			using var stream = new InMemoryRandomAccessStream();
			using (var writer = new DataWriter(stream))
			{
				writer.WriteBytes(bytes);
				await writer.StoreAsync();
				// Detaching stops the writer's disposal from closing the stream, which is then
				// read from the start.
				writer.DetachStream();
			}
			stream.Seek(0);
			// Decoding at the requested width avoids holding full-size bitmaps.
			var image = new BitmapImage { DecodePixelWidth = width };
			await image.SetSourceAsync(stream);
			if (token.IsCancellationRequested || revision != attempt ||
				stamp != generation ||
				!ReferenceEquals(DataContext, row)) return;
			picture.Source = image; fallback.Visibility = Visibility.Collapsed; shownWidth = width;
			pendingSpoilerRetry = false;
			// Hero images log requested versus decoded pixels; an existing entry for this key is
			// replaced and its cost subtracted.
			Decodes++; ImageReady(); if (HeroBackground) ReviewTrace.Write("hero-pixels", new { requested = width, decoded_width = image.PixelWidth, decoded_height = image.PixelHeight, window_pixels = (XamlRoot?.Size.Width ?? ActualWidth) * (XamlRoot?.RasterizationScale ?? 1) }); if (decoded.Remove(key, out var old)) 
			{
				recent.Remove(old); decodedBytes -= old.Value.Cost;
			}
			// Estimates four bytes per pixel; for example, 320×480 costs 614,400 bytes.
			var cost = (long)Math.Max(1, image.PixelWidth) * Math.Max(1, image.PixelHeight) * 4; 
			// An image larger than 192 MiB is shown but not cached; otherwise the oldest entries
			// are evicted until the total is at most 192 MiB and 512 entries.
			if (cost <= 192L << 20)
			{
				decoded[key] = recent.AddLast(new Decoded(key, image, cost, DateTime.UtcNow)); decodedBytes += cost;
				while (decodedBytes > 192L << 20 || recent.Count > 512) Remove(recent.First!);
			}
		}
		catch (OperationCanceledException)
		{
			return;
		}
		catch { }
		finally
		{
			if (picture.Source is null) ready.TrySetResult(false);
			if (ReferenceEquals(load, pending))
			{
				load = null;
				pending.Dispose();
			}
		}
	}

	/// <summary>
	/// The node must still be in recent.
	/// </summary>
	private static void Remove(LinkedListNode<Decoded> item)
	{
		recent.Remove(item); decoded.Remove(item.Value.Key);
		decodedBytes -= item.Value.Cost;
	}

	private sealed record Decoded(string Key, BitmapImage Image, long Cost, DateTime Stored);

	internal static void RetrySpoilerPosters(long viewId)
	{
		// Rows in other views are left alone; requested is cleared so Refresh does not skip the
		// retry.
		BrowseLoaded.RemoveAll(x => !x.TryGetTarget(out _));
		foreach (var reference in BrowseLoaded)
		{
			if (reference.TryGetTarget(out var poster) &&
				poster.HasImage == false && poster.pendingSpoilerRetry &&
				!poster.spoilerRetried &&
				poster.ContextRow?.ViewId == viewId)
			{
				poster.pendingSpoilerRetry = false;
				poster.spoilerRetried = true;
				poster.requested = null;
				if (poster.IsLoaded) poster.Refresh(poster.VisibleNow());
			}
		}
	}

	internal static void ClearDecoded()
	{
		// Bitmaps already on screen stay shown; only the cache is emptied.
		generation++;
		decoded.Clear(); recent.Clear(); decodedBytes = 0;
	}
	internal static object CacheSize => new {
		bytes = decodedBytes,
		entries = decoded.Count,
		decodes = Decodes,
		reuses = Reuses,
    };
	/// <summary>
	/// Gives the same counters as CacheSize, but as a tuple.
	/// </summary>
	internal static (long bytes, int items, int decodes, int reuses) State => (
		decodedBytes,
		decoded.Count,
		Decodes,
		Reuses);
}
