/*
 * Captures the window's root element as a PNG file, and starts playback of the version selected in
 * the detail view. StartVod lets only one start run at a time: later calls only set a queued flag.
 * It records the epoch, content and version counters before awaiting and checks them again
 * afterwards, so a start that outlives a navigation throws its client away. On success the HTTP
 * client passes to the new session. A stream-limit failure and any other failure each close the
 * player. The finally block clears the start state and runs one queued restart.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Graphics.DirectX;
using Windows.Foundation;

namespace Norrevel.Windows.Dev;

sealed partial class Shell
{
    async Task SaveRootPng(string path)
    {
        // The render uses root's current layout, and the pixels come back as BGRA8, which
        // SetPixelData below declares as Bgra8 premultiplied.
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(root);
        var pixels = await bitmap.GetPixelsAsync();
        // The buffer holds four bytes per pixel, so a 1280x720 render gives 3,686,400 bytes.
        var bytes = new byte[(int)pixels.Length];
        using (var reader = global::Windows.Storage.Streams.DataReader.FromBuffer(pixels)) reader.ReadBytes(bytes);
        var folder = await global::Windows.Storage.StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(path));
        // ReplaceExisting overwrites a file left from an earlier run.
        var file = await folder.CreateFileAsync(Path.GetFileName(path), global::Windows.Storage.CreationCollisionOption.ReplaceExisting);
        using var stream = await file.OpenAsync(global::Windows.Storage.FileAccessMode.ReadWrite);
        var encoder = await global::Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(global::Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, global::Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, bytes);
        await encoder.FlushAsync();
    }

    async Task StartVod()
    {
        // Any missing precondition returns silently. The pattern match also binds the selected
        // VersionRow to version for the rest of the method.
        if (vodSession != null || vodClosing || api == null || !detailOpen || !versionsReceived || detailLibrary == null || detailDocument == null || detail.Versions.SelectedItem is not VersionRow version || detailScope == null) return;
        // A call made while a start is running only sets the queued flag. The finally block then
        // calls StartVod once more, so several such calls lead to at most one extra attempt.
        if (vodStartPending) { vodStartQueued = true; return; }
        vodStartPending = true;
        var library = detailLibrary;
        // These values are recorded before the first await and compared after each await, so that
        // work for a detail view that has since changed is dropped.
        long stamp = epoch;
        long content = contentGeneration;
        long versionRevision = this.versionRevision;
        VodPrepared? preparation = null;
        var timing = System.Diagnostics.Stopwatch.StartNew();
        PerfTrace.Begin("재생");
        await PauseMusicForVideo();
        detail.Play.IsEnabled = false;
        HttpClient? ownedClient = null;
        object? caught = null;
        var cleanupKind = 0;
        try
        {
            try
            {
                // A prepared client is used if there is one. Otherwise a library with no Peer gets
                // a new client on the api base address and its authorization parameter, and a peer
                // library goes through SourceAccess.Open.
                preparation = TakePrepared(version.PartId);
                var prepared = preparation?.Client;
                prepared ??= library.Peer == null
                    ? Client(api.BaseAddress, api.DefaultRequestHeaders.Authorization?.Parameter)
                    : await SourceAccess.Open(api, library, false, Client, detailScope.Token);
                // ownedClient holds the client for as long as this method owns it, and the finally
                // block disposes whatever it still holds.
                ownedClient = prepared;
                PlayerSourceAuthMs = timing.Elapsed.TotalMilliseconds; PerfTrace.Step("source-auth");
                if (!Current(stamp) || content != contentGeneration || versionRevision != this.versionRevision || !detailOpen)
                {
                    ownedClient.Dispose();
                    return;
                }
                var baseUrl = api.BaseAddress.AbsoluteUri;
                var username = remembered?.Username ?? this.username.Text.Trim();
                // An empty username throws InvalidDataException, which ends up in the general
                // failure branch.
                if (username.Length == 0) throw new InvalidDataException();
                var constructionTimer = System.Diagnostics.Stopwatch.StartNew();
                // The username is trimmed and lowercased before hashing, so "Alice " and "alice"
                // on the same server share one progress scope.
                var scope = new ProgressScope(VodSession.Hash(username.Trim().ToLowerInvariant() + "|" + baseUrl),
                    VodSession.Hash(baseUrl), VodSession.Hash(library.SourceId));
                // A version whose MetadataId is not positive falls back to versionTarget, then to
                // 0. The lambda reports the session as no longer allowed once it is replaced,
                // cancelled or closing, or once reopen finds the page or the library gone.
                var reopen = new VodReopen { owner = this, stamp = stamp, content = content, library = library };
                var created = new VodSession(
                    ownedClient, vod, device, version.PartId, library.Id, detailDocument!.ViewItemId,
                    version.MetadataId > 0 ? version.MetadataId : versionTarget ?? 0L,
                    scope, () => reopen.IsStillCurrent() && !(vodSession == null || vodSession.Token.IsCancellationRequested || vodClosing),
                    VodTestSilent, true, null, null, null, preparation);
                // The session now owns the client, and clearing this reference keeps the finally
                // block from disposing it.
                ownedClient = null;
                vodSession = created;
                created.Variety = library.Name.Contains("예능");
                // The Speed box index selects from this table. An index of -1, meaning nothing is
                // selected, is clamped to 0 and gives 0.75, and index 3 gives 1.5.
                created.Speed(new[] { .75, 1, 1.25, 1.5, 1.75, 2 }[Math.Max(0, vod.Speed.SelectedIndex)]);
                created.Volume(vod.Volume.Value);
                ReadPlayerPreference();
                created.Preferences(playerPreference);
                vod.AutoSkipIntro = playerPreference.AutoSkipIntro;
                vod.AutoSkipCredits = playerPreference.AutoSkipCredits;
                // The handler works through the dispatcher queue before it touches the UI, and
                // closes the player with the session's reason while it is still the active one.
                var close = new VodClose { active = created, reopen = reopen };
                created.StopRequested = reason => _ = window.DispatcherQueue.TryEnqueue(() => close.OnClosed(reason));
                PlayerConstructionMs = constructionTimer.Elapsed.TotalMilliseconds;
                var uiPreparationTimer = System.Diagnostics.Stopwatch.StartNew();
                var episode = detailEpisodes.FirstOrDefault(reopen.IsVersionTarget);
                vod.SetTitle((detailCard?.Title ?? "영상") + (episode == null ? "" : " · " + episode.Title));
                // In silent test mode, or without an api, no quality tracker is created.
                vodQuality = api == null || VodTestSilent ? null : new VodQuality(api, created, (detailCard?.Title ?? "영상") + (episode == null ? "" : " · " + episode.Title), library.SourceId, version.MetadataId, version.PartId);
                vod.Status.Text = "재생을 준비하고 있습니다…";
                SetVodImmersive(true); vodLayer.Visibility = Visibility.Visible; detailLayer.Visibility = Visibility.Collapsed;
                if (playerPreference.StartFullscreen && window.AppWindow.Presenter.Kind != AppWindowPresenterKind.FullScreen)
                    ToggleVodFull();
                vod.Back.Focus(FocusState.Programmatic);
                ConfigureVodFlow(created);
                PlayerUiPreparationMs = uiPreparationTimer.Elapsed.TotalMilliseconds;
                // The start task is kept in vodStarting while it runs, and the finally block
                // clears it.
                vodStarting = created.Start();
                await vodStarting;
                PlayerStartReadyMs = timing.Elapsed.TotalMilliseconds;
                preparation = null;
            }
            catch (OperationCanceledException) { }
            catch (VodSession.StreamLimitException e)
            {
                caught = e;
                cleanupKind = 1;
            }
            catch (Exception e)
            {
                caught = e;
                cleanupKind = 2;
            }
            // A cancellation leaves cleanupKind at 0, so nothing is cleaned up and no message is
            // shown.
            switch (cleanupKind)
            {
                case 1:
                {
                    var limit = (VodSession.StreamLimitException)caught!;
                    await CloseVod(true, "start");
                    // The queued flag is cleared after closing, so hitting a stream limit never
                    // starts an automatic retry.
                    vodStartQueued = false;
                    if (!Current(stamp) || content != contentGeneration || versionRevision != this.versionRevision || !detailOpen || windowExiting) break;
                    detail.Status.Text = limit.Message;
                    if (!VodTestSilent) await new ContentDialog { XamlRoot = root.XamlRoot, Content = limit.Message, CloseButtonText = "확인" }.ShowAsync();
                    break;
                }
                case 2:
                {
                    var failure = (Exception)caught!;
                    // The trace records the failure type, its message, the session's failure code
                    // and the first six lines of the stack.
                    ReviewTrace.Write("vod-start-failure", new
                    {
                        type = failure.GetType().FullName,
                        message = failure.Message,
                        failure = vodSession?.Failure,
                        stack = failure.StackTrace?.Split('\n', StringSplitOptions.None).Take(6).Select(x => x.Trim()).ToArray()
                    });
                    if (vodSession == null && detailOpen) detail.Status.Text = "영상을 준비할 수 없습니다. 잠시 후 다시 눌러 주세요.";
                    // The "transcode-not-connected" failure is passed on as its own close reason,
                    // and every other failure closes with "start".
                    await CloseVod(true, vodSession?.Failure == "transcode-not-connected" ? "transcode-not-connected" : "start");
                    break;
                }
            }
        }
        finally
        {
            ownedClient?.Dispose();
            // These are reset on every path, including the early return after the staleness check.
            vodStarting = null; vodStartPending = false;
            if (detailOpen && !vodClosing) detail.Play.IsEnabled = true;
            var restart = vodStartQueued;
            vodStartQueued = false;
            // A restart runs only if no session came up and the detail view and window are still
            // open.
            if (restart && vodSession == null && detailOpen && !closed && !windowExiting) await StartVod();
        }
    }
}
