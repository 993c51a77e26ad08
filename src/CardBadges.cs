/*
 * Episode labels on series posters. CardBadges owns the labels of one surface (the home canvas or
 * the series grid): Label answers from what it knows (an unread new-episode alert gives "새 회차",
 * else a known episode count gives "N화") and, when asked to enqueue, collects the card's view item
 * id under the card's source library. The collected ids go out after the current dispatcher turn,
 * deduplicated, one request per source with at most ShowStats.MaxIds ids each; results are stored
 * and repainted through the changed callback only while the owner's lifetime is alive, so a retired
 * surface cannot be painted by late replies. EpisodeBadge is the small label on the artwork.
 */
using System.Text;
using System.Text.Json;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

internal sealed class CardBadges(CancellationToken lifetime, HttpClient main, Func<CardRow, LibraryRow?> source,
    Func<LibraryRow, long[], CancellationToken, Task<Dictionary<long, long>>> stats, Action changed)
{
    /// <summary>Episode counts by source library and view item id.</summary>
    private readonly Dictionary<(LibraryRow Source, long Item), long> counts = [];
    /// <summary>Ids asked for or in flight, so each is requested once.</summary>
    private readonly HashSet<(LibraryRow Source, long Item)> requested = [];
    /// <summary>Ids waiting for the next batch, grouped by their source in first-seen order.</summary>
    private readonly List<(LibraryRow Source, List<long> Ids)> pending = [];
    private EpisodeAlert[] alerts = [];
    private bool flushQueued;
    private long alertRevision;

    internal bool Active => !lifetime.IsCancellationRequested;

    internal string? Label(CardRow card, bool enqueue)
    {
        if (lifetime.IsCancellationRequested || source(card) is not { } library) return null;
        var key = (library, card.ItemId);
        var unread = alerts.Any(alert => alert.Matches(library, card));
        if (counts.TryGetValue(key, out var count)) return ShowStats.Label(count, unread);
        if (enqueue && card.ItemId > 0 && requested.Add(key))
        {
            var group = pending.FindIndex(entry => entry.Source == library);
            if (group < 0) pending.Add((library, [card.ItemId]));
            else pending[group].Ids.Add(card.ItemId);
            if (!flushQueued) { flushQueued = true; _ = Flush(); }
        }
        return ShowStats.Label(0, unread);
    }

    private async Task Flush()
    {
        // Yielding lets every Label call of this layout pass join the batch.
        await Task.Yield();
        flushQueued = false;
        var batches = pending.SelectMany(entry => entry.Ids.Chunk(ShowStats.MaxIds).Select(ids => (entry.Source, Ids: ids))).ToArray();
        pending.Clear();
        await Task.WhenAll(batches.Select(batch => Fetch(batch.Source, batch.Ids)));
    }

    private async Task Fetch(LibraryRow library, long[] ids)
    {
        try
        {
            var values = await stats(library, ids, lifetime);
            if (lifetime.IsCancellationRequested) return;
            foreach (var id in ids) counts[(library, id)] = values.GetValueOrDefault(id);
            changed();
        }
        catch
        {
            // A failed batch may be asked for again by a later realization.
            foreach (var id in ids) requested.Remove((library, id));
        }
    }

    /// <summary>
    /// Reads the unread episode alerts again. A library and card name the series page just left:
    /// its alerts are dropped at once, since the page showed the new episodes.
    /// </summary>
    internal async void RefreshAlerts(LibraryRow? library, CardRow? card = null)
    {
        if (lifetime.IsCancellationRequested) return;
        var revision = ++alertRevision;
        if (library is not null && card is not null)
        {
            alerts = alerts.Where(alert => !alert.Matches(library, card)).ToArray();
            changed();
        }
        try
        {
            using var response = await main.GetAsync("notifications", lifetime);
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(lifetime));
            var read = EpisodeAlert.Parse(document.RootElement);
            if (lifetime.IsCancellationRequested || revision != alertRevision) return;
            alerts = read;
            changed();
        }
        catch { }
    }

    internal static async Task<Dictionary<long, long>> FetchStats(HttpClient client, LibraryRow library, long[] ids, CancellationToken cancellation)
    {
        using var body = new StringContent(ShowStats.Request(ids), Encoding.UTF8, "application/json");
        using var response = await client.PostAsync($"libraries/{library.Id}/shows/stats", body, cancellation);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
        return ShowStats.Parse(document.RootElement);
    }
}

/// <summary>
/// The label in the top corner of a poster's artwork. It overlays the artwork and takes no room of
/// its own, so showing or hiding it leaves the card's bounds as they are. A null label hides it.
/// </summary>
public sealed class EpisodeBadge : UserControl
{
    private readonly TextBlock text = new() { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Theme.AccentInk };

    public EpisodeBadge()
    {
        Content = new Border { Child = text, Background = Theme.Accent, CornerRadius = new(4), Padding = new(6, 2, 6, 2) };
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Top;
        Margin = new(6);
        IsHitTestVisible = false;
        Visibility = Visibility.Collapsed;
    }

    internal void Show(string? label)
    {
        text.Text = label ?? "";
        Visibility = label is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
