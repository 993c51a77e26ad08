/*
 * shows a track's art and reports its dominant colour. Show builds a key from the client's base
 * address, the view id and the tag. it drops repeats, cancels any earlier load, and answers from
 * static caches shared by every cover when it can. otherwise Load fetches through the host's
 * Fetch, then decodes, caches and computes the tint, checking after each await that the control
 * still wants that key. Clear empties all three caches.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
using Windows.UI;

namespace Norrevel.Windows.Dev;

// a track's own art. the bytes come through Fetch, are decoded at the pixel
// width asked for and cached, and the dominant color is reported to Tinted.
// a miss leaves the placeholder glyph showing.
internal sealed class MusicCover : UserControl
{
  // the fetch of the image bytes, set by the host. while it is unset no cover
  // loads
  internal static Func<HttpClient, long, string, int, CancellationToken, Task<byte[]>> Fetch;

  private readonly Image picture = new() { Stretch = Stretch.UniformToFill };
  /// <summary>
  /// the decode width. it is also part of the image cache key, so the same art decoded at 160 and
  /// at 320 pixels is cached twice.
  /// </summary>
  private readonly int pixels;
  private CancellationTokenSource load;
  private string shownKey;
  /// <summary>
  /// raised with MusicCoverColor.Surface when there is nothing to show, otherwise with the track's
  /// dominant colour.
  /// </summary>
  internal Action<Color> Tinted;

  internal MusicCover(double size, int pixels, double corner = 12, bool note = true)
  {
    Width = size;
    Height = size;
    this.pixels = pixels;
    this.corner = corner;
    var frame = new Border
    {
      CornerRadius = new CornerRadius(corner),
      Background = Theme.Surface2,
      // the glyph under the picture is the placeholder
      Child = new Grid { Children =
      {
        new FontIcon { Glyph = "\uE8D6", FontFamily = new FontFamily("Segoe Fluent Icons"),
          Foreground = Theme.Mute, FontSize = Math.Max(14, size / 4),
          Visibility = note ? Visibility.Visible : Visibility.Collapsed },
        picture
      }}
    };
    this.frame = frame;
    Content = frame;
  }

  private readonly Border frame;
  private readonly double corner;

  /// <summary>
  /// on makes the frame a circle by using half the control's width as radius. off restores the
  /// corner given at construction.
  /// </summary>
  internal void Round(bool on) =>
    frame.CornerRadius = new CornerRadius(on ? Width / 2 : corner);

  internal static void Clear()
  {
    decoded.Clear();
    recent.Clear();
    tints.Clear();
  }

  // thumb is the tag off the item info, null when there is no art or no link
  // to ask with. the same cover shown again asks nothing
  internal void Show(HttpClient client, long viewId, string thumb)
  {
    // pixels is left out of this key so it can also index tints, which are shared across decode
    // widths.
    var key = $"{client?.BaseAddress}\n{viewId}\n{thumb}";
    if (key == shownKey) return;
    shownKey = key;
    // the earlier load is cancelled and the picture blanked first, so a slow earlier fetch cannot
    // land on this control.
    load?.Cancel();
    load = null;
    picture.Source = null;
    if (client == null || thumb == null || Fetch == null)
    {
      Tinted?.Invoke(MusicCoverColor.Surface);
      return;
    }
    // decoded already, come back without a single request
    if (decoded.TryGetValue($"{key}\n{pixels}", out var hit))
    {
      // moving the hit to the end of recent marks it as newest, so eviction takes the cover shown
      // least recently.
      recent.Remove(hit);
      recent.AddLast(hit);
      picture.Source = hit.Value.Item2;
      if (Tinted == null) return;
      if (tints.TryGetValue(key, out var hued)) { Tinted(hued); return; }
      // the image is here but its tint never resolved: load again for it
    }
    var ct = (load = new CancellationTokenSource()).Token;
    _ = Load(client, viewId, thumb, key, ct);
  }

  private async Task Load(HttpClient client, long viewId, string thumb, string key, CancellationToken ct)
  {
    try
    {
      var bytes = await Fetch!(client, viewId, thumb, pixels, ct);
      if (ct.IsCancellationRequested || shownKey != key) return;
      // a null result from Fetch counts as no art: the placeholder stays and the tint falls back
      // to Surface.
      if (bytes == null) { Tinted?.Invoke(MusicCoverColor.Surface); return; }
      BitmapImage decoded = null;
      // a picture already shown from the cache is not decoded again
      if (picture.Source == null)
      {
        using (var stream = new InMemoryRandomAccessStream())
        {
          using (var writer = new DataWriter(stream))
          {
            writer.WriteBytes(bytes);
            await writer.StoreAsync();
            // detaching keeps the stream open when the writer is disposed, and Seek(0) rewinds it
            // so the decode reads from the first byte.
            writer.DetachStream();
          }
          stream.Seek(0);
          decoded = new BitmapImage { DecodePixelWidth = pixels };
          await decoded.SetSourceAsync(stream);
          // the decode awaits, and the control may have been handed other
          // work meanwhile: only the control that asked takes the picture
          if (ct.IsCancellationRequested || shownKey != key) return;
          picture.Source = decoded;
          Remember($"{key}\n{pixels}", decoded);
        }
      }
      if (Tinted == null) return;
      // the dominant color belongs to the track, not to this control, so it
      // is computed once and shared by every cover that shows it
      if (!tints.TryGetValue(key, out var color))
      {
        // worked out on the thread pool from the raw fetched bytes, not from the decoded bitmap.
        color = await Task.Run(() => MusicCoverColor.FromBytes(bytes));
        tints[key] = color;
      }
      if (!ct.IsCancellationRequested && shownKey == key) Tinted(color);
    }
    catch { if (!ct.IsCancellationRequested && shownKey == key) Tinted?.Invoke(MusicCoverColor.Surface); }
  }

  // the decodes shared by every cover, the oldest dropped past 400
  private static readonly Dictionary<string, LinkedListNode<(string key, BitmapImage image)>> decoded = new();
  private static readonly LinkedList<(string key, BitmapImage image)> recent = new();
  private static readonly Dictionary<string, Color> tints = new();

  private static void Remember(string key, BitmapImage bitmap)
  {
    if (decoded.ContainsKey(key)) return;
    // only a new key is added, at the newest end. past 400 entries the oldest are dropped from
    // both the list and the dictionary. tints has no limit and is emptied only by Clear.
    decoded[key] = recent.AddLast((key, bitmap));
    while (recent.Count > 400)
    {
      decoded.Remove(recent.First!.Value.key);
      recent.RemoveFirst();
    }
  }
}
