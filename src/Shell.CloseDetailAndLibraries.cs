/*
 * Closes the title detail view, measures image brightness and reloads the library list, as three
 * independent tasks in the shell window. CloseDetail hides the detail layer, shows the collection
 * layer or body again, restores the saved focus and scroll, and then reloads the home page if it
 * was marked stale. LoadLibraries rebuilds the registry from the federated listing, polling
 * again while servers report they are still refreshing.
 */
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    private async Task CloseDetails()
    {
        // An open person view is closed first and the detail view stays open beneath it; the
        // detail view is also left alone when ReturnToPerson returns true.
        if (PersonVisible) await ClosePerson();
        else if (detailOpen && !ReturnToPerson())
        {
            // Only the 홈 and 시리즈 tabs have a badge owner; on other tabs owner is null and both
            // RefreshAlerts calls are skipped.
            CardBadges? owner = tab == "홈" ? catalog.HomeSurface.Badges
                : tab == "시리즈" ? catalog.GridBadges : null;
            // The open library and card are passed only for a loaded non-spoiler TV detail; in
            // every other case the owner's alerts are refreshed with nulls.
            if (detailDocument is not null && detailLibrary?.Kind == "tv" && !detailLibrary.Spoiler)
            {
                owner?.RefreshAlerts(detailLibrary, detailCard!);
            }
            else owner?.RefreshAlerts(null, null);
            StopDetails();
            detailOpen = false;
            detailLayer.Visibility = Visibility.Collapsed;
            detail.Clear();
            ApplyPageLayout(tab);
            (collectionOpen ? collectionLayer : body).Visibility = Visibility.Visible;
            await RestoreReturn(detailReturnFocus, detailScroll);
            await RefreshFavoriteListing();
            // The flag is cleared before the await, so a second close during the load does not
            // start another reload.
            if (homeStale && tab == "홈" && !collectionOpen && !closed)
            {
                homeStale = false;
                await LoadApprovedHome(contentGeneration, true);
            }
        }
    }
    private static async Task<object> ReadPixels(string path)
    {
        StorageFile file = await StorageFile.GetFileFromPathAsync(path);
        using var stream = await file.OpenReadAsync();
        // Alpha, EXIF orientation and colour management are all ignored, so the buffer holds four
        // bytes per stored pixel: B, G, R and an unused fourth byte.
        var decoder = await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        var pixels = await decoder.GetPixelDataAsync(
            global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            global::Windows.Graphics.Imaging.BitmapAlphaMode.Ignore,
            new global::Windows.Graphics.Imaging.BitmapTransform(),
            global::Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
            global::Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
        byte[] values = pixels.DetachPixelData();
        long brightness = 0;
        long nonBlack = 0;
        for (int position = 0; position < values.Length; position += 4)
        {
            // Each pixel is scored by its brightest colour channel; the fourth byte at position +
            // 3 is skipped.
            byte max = Math.Max(values[position],
                Math.Max(values[position + 1], values[position + 2]));
            brightness += max;
            // A pixel counts as non-black only when its brightest channel exceeds 24; for two
            // pixels scoring 30 and 10, the mean is 20 and the ratio 0.5.
            if (max > 24) nonBlack++;
        }
        int count = values.Length / 4;
        return new
        {
            width = decoder.PixelWidth, height = decoder.PixelHeight,
            mean_max_rgb = Math.Round((double)brightness / count, 2),
            nonblack_ratio = Math.Round((double)nonBlack / count, 4)
        };
    }
    private async Task LoadLibraries(long stamp, CancellationToken cancellation)
    {
        librariesSettled = false;
        // There are at most five requests, spaced 0, 500, 1200, 2500 and 5000 ms apart;
        // cancellation ends the wait by throwing.
        int[] delays = [0, 500, 1200, 2500, 5000];
        foreach (int delay in delays)
        {
            if (delay > 0) await Task.Delay(delay, cancellation);
            using HttpResponseMessage response = await api!.GetAsync(
                "libraries/federated", cancellation);
            response.EnsureSuccessStatusCode();
            using JsonDocument json = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancellation));
            // When Current(stamp) is false, the result is dropped before the registry is touched.
            if (!Current(stamp)) return;
            var received = new List<LibraryRow>();
            var sources = new HashSet<string>();
            foreach (JsonElement server in json.RootElement.GetProperty("servers")
                         .EnumerateArray())
            {
                bool remote = server.GetProperty("remote").GetBoolean();
                // Only remote servers carry a server id and base URL; local libraries get null for
                // both.
                long? sourceId = remote ? server.GetProperty("server_id").GetInt64()
                    : null;
                string source = server.GetProperty("server_uuid").GetString() ??
                                throw new InvalidDataException();
                sources.Add(source);
                foreach (JsonElement library in server.GetProperty("libraries")
                             .EnumerateArray())
                {
                    long localId = library.GetProperty("id").GetInt64();
                    received.Add(new LibraryRow(source + "/" +
                        library.GetProperty("federated_id").GetString(),
                        library.GetProperty("name").GetString(),
                        library.GetProperty("type").GetString(), localId, sourceId,
                        source, remote ? server.GetProperty("base_url").GetString() : null, false));
                }
            }
            bool refreshing = json.RootElement.GetProperty("refreshing").GetBoolean();
            // While refreshing, earlier rows from servers missing from this response are kept,
            // except owned rows with no source.
            if (refreshing)
                received.AddRange(registry.Where(item => item is not
                    { Peer: null, SourceId: null } && !sources.Contains(item.SourceId)));
            if (registry.Any(item => item is { Peer: null, SourceId: null }))
                ResetCaches();
            received.AddRange(VaultViews());
            // titleIndex reconciles against the new rows while the registry still holds the old
            // ones.
            titleIndex.Reconcile(received);
            registry.Clear();
            registry.AddRange(received);
            FilterLibraries();
            // librariesSettled stays false if all five responses report refreshing.
            if (!refreshing)
            {
                librariesSettled = true;
                return;
            }
        }
    }
}
