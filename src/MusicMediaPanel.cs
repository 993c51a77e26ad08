/*
 * Connects the app window to the system media transport controls. Media key presses are counted,
 * traced and forwarded to the play, pause, next and previous callbacks, and the current track's
 * details and cover go to the system display. Show runs on every state update but changes a
 * control property only when its value differs from the last one written, and it rewrites the text
 * record only when the item's Part changes. Cover comes later with the artwork bytes and redraws
 * the record with a thumbnail if that track is still the one shown.
 */
using global::Windows.Foundation;
using global::Windows.Media;
using global::Windows.Storage.Streams;

namespace Norrevel.Windows.Dev {
    // The system media surface: taskbar cover and title, and the play, pause, next and previous keys.
    sealed class MusicMediaPanel {
        readonly SystemMediaTransportControls controls;
        string? shownItem;
        string? coverKey;
        /// <summary>
        /// These caches start as null, so the first Show writes every property.
        /// </summary>
        MediaPlaybackStatus? shownStatus;
        bool? shownEnabled, shownNext;
        /// <summary>
        /// The stream behind the current thumbnail. It stays open while shown and is disposed only
        /// when a newer cover replaces it.
        /// </summary>
        InMemoryRandomAccessStream? cover;
        // How many media key presses have arrived.
        internal int Presses;
        internal MusicMediaPanel(nint window, Func<Task> play, Func<Task> pause, Func<Task> next, Func<Task> previous) {
            controls = SystemMediaTransportControlsInterop.GetForWindow(window);
            // The controls stay off until Show is given a track.
            controls.IsEnabled = false;
            controls.IsPlayEnabled = true;
            controls.IsPauseEnabled = true;
            controls.IsPreviousEnabled = true;
            controls.ButtonPressed += (sender, e) => {
                // Presses is incremented atomically, so concurrent raises of the event are all
                // counted.
                System.Threading.Interlocked.Increment(ref Presses);
                MusicTrace.Write("media key " + e.Button);
                switch (e.Button) {
                // The returned tasks are not awaited, so the handler returns at once.
                case SystemMediaTransportControlsButton.Play: _ = play(); break;
                case SystemMediaTransportControlsButton.Pause: _ = pause(); break;
                case SystemMediaTransportControlsButton.Next: _ = next(); break;
                case SystemMediaTransportControlsButton.Previous: _ = previous(); break;
                }
            };
        }
        // Whether the display record changed, which happens once per track rather than on every progress update.
        internal bool Show(MusicSnapshot? state, bool enabled) {
            MusicQueueItem? item = state?.Item;
            // Without a current item, the controls are always disabled, whatever the caller asked
            // for.
            enabled = enabled && item != null;
            if (enabled != shownEnabled) { controls.IsEnabled = enabled; shownEnabled = enabled; }
            if (!enabled || item == null || state == null) return false;
            MediaPlaybackStatus status = state.Playing ? MediaPlaybackStatus.Playing : MediaPlaybackStatus.Paused;
            if (status != shownStatus) { controls.PlaybackStatus = status; shownStatus = status; }
            if (state.HasNext != shownNext) { controls.IsNextEnabled = state.HasNext; shownNext = state.HasNext; }
            // The item's Part, as text, decides whether the track has changed.
            string itemKey = item.Part.ToString();
            if (itemKey == shownItem) return false;
            shownItem = itemKey;
            coverKey = null;
            // The text is written first without a thumbnail. Display clears the record, so the
            // previous track's cover is removed at once.
            Display(item, null);
            return true;
        }
        // The artwork settles after the text record, and a superseded track drops its own cover.
        internal async Task Cover(MusicQueueItem item, string key, byte[]? bytes) {
            // The call is skipped for a track no longer shown, a cover key already applied, or
            // missing or empty bytes.
            if (item.Part.ToString() != shownItem || key == coverKey || bytes == null || bytes.Length <= 0) return;
            // The key is recorded before the write is awaited, so a repeat call with the same key
            // during the write returns early.
            coverKey = key;
            var stream = new InMemoryRandomAccessStream();
            using (var writer = new global::Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0))) {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                writer.DetachStream();
            }
            // Show may have moved to another track while the bytes were written, so the stream is
            // dropped in that case.
            if (item.Part.ToString() != shownItem) { stream.Dispose(); return; }
            cover?.Dispose();
            cover = stream;
            Display(item, RandomAccessStreamReference.CreateFromStream(stream));
        }
        void Display(MusicQueueItem item, RandomAccessStreamReference? thumbnail) {
            var display = controls.DisplayUpdater;
            display.ClearAll();
            display.Type = MediaPlaybackType.Music;
            display.MusicProperties.Title = item.Track.Title;
            display.MusicProperties.Artist = item.Artist;
            display.MusicProperties.AlbumTitle = item.Album.Title;
            display.MusicProperties.AlbumArtist = item.Album.ArtistTitle ?? item.Artist;
            // Without a thumbnail, the cover stays empty after ClearAll.
            if (thumbnail != null) display.Thumbnail = thumbnail;
            display.Update();
        }
    }
}
