/*
 * Runs one listening session over a queue of tracks, driving a native playback engine through
 * string commands while each track streams through a local relay built from a ticketed source.
 * Every public command goes through Locked, so queue, index, engine and relay state are changed by
 * one caller at a time. A background Loop polls the engine with a non-blocking try on the same
 * gate, preloads the follower with PrepareNext, and swaps it in with Transition. Along the way
 * state is journalled to history, a resume point is saved, progress is reported over the socket,
 * and an exclusive-output failure falls back once to the system device.
 */
using Microsoft.UI.Dispatching;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Norrevel.Windows.Dev;

/// <summary>The engine's progress and the audio going out, writing the last-listened record when it has heard enough.</summary>
internal sealed partial class MusicSession
{
    private readonly MusicRepository repository;
    private readonly Func<bool> valid;
    private readonly string root;
    private readonly bool silent;
    private readonly MusicTickets tickets;
    private readonly MusicSlotLease lease;
    private readonly MusicSocket socket;
    /// <summary>
    /// Serializes every command and loop tick, so that only one path touches the engine and the
    /// relays at any moment.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private VodNative? engine;
    private Loaded? current;
    private Loaded? next;
    private List<MusicQueueItem> queue = [];
    private List<MusicQueueItem>? unshuffled;
    private bool shuffle;
    /// <summary>
    /// 0 plays the queue once, 1 wraps to the first track, and 2 loops the current file inside the
    /// engine (see Following).
    /// </summary>
    private int repeat;
    /// <summary>
    /// -1 means no queue is active; Active and most commands depend on that.
    /// </summary>
    private int index = -1;
    private bool playing, ended, busy, nextFailed, disposed;
    private string? error, quality;
    private double position, duration;
    private double? pendingSeek;
    private Task? loop;
    private MusicSnapshot? shown;
    private HttpClient? lastNode;
    internal Action<MusicSnapshot>? Changed;
    /// <summary>
    /// Timing measurements in milliseconds that are collected for tracing.
    /// </summary>
    internal readonly List<double> FirstSoundMs = [], GapMs = [], RelayFirstResponseMs = [];

    internal MusicSession(MusicRepository repository, string device, string deviceName, Func<bool> valid, string? root = null, bool silent = false)
    {
        this.repository = repository;
        this.valid = valid;
        // When no root is given, the engine is loaded from an "engine" folder under the app's base
        // directory.
        this.root = root ?? Path.Combine(AppContext.BaseDirectory, "engine");
        this.silent = silent;
        tickets = new MusicTickets(() => clock.ElapsedMilliseconds);
        lease = new MusicSlotLease(() => clock.ElapsedMilliseconds);
        // Socket callbacks go through Locked, so a forced stop or a denial queues behind any
        // running command instead of racing it.
        socket = new MusicSocket(device, deviceName) { ForceStop = reason => Locked(() => PauseCore(reason)), Denied = () => Locked(() => PauseCore("음악을 재생하지 못했습니다.")) };
    }
    internal MusicTickets Tickets => tickets;
    internal MusicSocket Socket => socket;
    internal bool Active => index >= 0;
    internal bool Playing => playing;

    internal Task Play(IReadOnlyList<MusicQueueItem> items, int start, bool shuffled = false, double startAt = 0)
        => Locked(async () =>
        {
            // An out-of-range start leaves the current session untouched.
            if (start < 0 || start >= items.Count) return;
            reconnect?.Clear();
            ResetOutputFallback();
            await DropNext();
            // The queue is copied, so later edits to the caller's list do not reach the session;
            // shuffle is cleared first, so ApplyShuffle starts from the given order.
            queue = [.. items];
            shuffle = false;
            unshuffled = null;
            index = start;
            if (shuffled) ApplyShuffle(true);
            await LoadCore(index, startAt);
        });

    internal Task Toggle() => Locked(async () => { reconnect?.Clear(); if (playing) await PauseCore(); else await ResumeCore(); });
    internal Task Pause() => Locked(() => { reconnect?.Clear(); return !playing ? Task.CompletedTask : PauseCore(); });
    internal Task Resume() => Locked(() => { reconnect?.Clear(); return playing ? Task.CompletedTask : ResumeCore(); });

    internal Task Next() => Locked(async () =>
    {
        reconnect?.Clear();
        if (Following is not { } target) return;
        // A prepared follower is already appended to the engine's playlist, so the engine is only
        // told to advance; otherwise the target is loaded from scratch.
        if (playing && next != null && engine != null) engine.Command("playlist-next");
        else await LoadCore(target, 0);
    });

    internal Task Previous() => Locked(async () =>
    {
        reconnect?.Clear();
        // More than 3 seconds into a track, or on the first track, Previous restarts the current
        // track instead of stepping back.
        if (position > 3 || index <= 0) SeekCore(0);
        else await LoadCore(index - 1, 0);
    });

    internal Task Seek(double seconds) => Locked(() => { SeekCore(seconds); return Task.CompletedTask; });

    private void SeekCore(double seconds)
    {
        if (engine == null || current == null || ended) return;
        // The target is kept half a second short of the end, e.g. duration 200 and a request of
        // 250 gives 199.5, while an unknown duration of 0 always gives 0.
        seconds = Math.Clamp(seconds, 0, Math.Max(0, duration - .5));
        engine.Command("seek", seconds.ToString(CultureInfo.InvariantCulture), "absolute");
        position = seconds;
        level = .83;
        // The seek is journalled as forced and as a seek, which also saves the resume point.
        Record(true, true);
        Notify();
    }

    internal Task Shutdown() => Locked(async () =>
    {
        // Setting disposed first makes Locked skip every command queued after this one, and it
        // also ends Loop.
        disposed = true;
        playing = false;
        lease.Release();
        await socket.Stop();
        await DropRelays();
        var value = engine;
        engine = null;
        value?.Dispose();
        queue = [];
        index = -1;
        Notify();
    });

    private async Task LoadCore(int target, double startAt)
    {
        var item = queue[target];
        var started = clock.Elapsed.TotalMilliseconds;
        MusicTrace.Write("load " + item.Part.PartId + " " + item.Track.Title.Length + "ch");
        index = target;
        error = null;
        quality = null;
        // Notify runs before any await, so listeners see the busy state and the new index while
        // the ticket and relay are still being set up.
        busy = true;
        ended = false;
        position = startAt;
        duration = item.Track.DurationSec ?? 0;
        Notify();
        VodRelay? relay = null;
        try
        {
            var node = await repository.Open(item.View);
            var ticket = await tickets.Issue(node, item.Part);
            lease.TicketChecked(item.Part);
            relay = new VodRelay(MusicTickets.Source(node, item.Part, ticket));
            if (engine == null)
            {
                // The engine is created lazily on the thread pool; appliedOutput is reset so that
                // ApplyOutput sends all three output settings to the new engine.
                engine = await Task.Run(() => new VodNative(root, silent, audio: true));
                appliedOutput = null;
                // The labelled "m" astats filter produces the RMS metadata that Meter reads back
                // under af-metadata/m.
                engine.Command("set", "af", "@m:lavfi=[astats=metadata=1:reset=1]");
                engine.Command("set", "loop-file", repeat == MusicRepeat.One ? "inf" : "no");
            }
            ApplyOutput(true);
            loadedMark = engine.Loaded;
            engine.Command("loadfile", relay.Url, "replace");
            engine.Command("set", "pause", "no");

            // The old relays are disposed only after the engine has been pointed at the new relay
            // URL; this also drops any prepared follower.
            await DropRelays();
            current = new Loaded(item, node, relay, ticket);
            nextFailed = false;
            pendingSeek = startAt > 0 ? startAt : null;
            playing = true;
            // soundFrom holds the moment the load began, for the first-sound timing.
            soundFrom = started;
            TrackStarted();
            await socket.Ensure(node);
        }
        catch (Exception failure)
        {
            MusicTrace.Write("load failed " + MusicFailures.Of(failure));
            // Only connection failures arm a reconnect, and ConnectionStopped ignores them during
            // an automatic retry, so a failed retry does not arm itself again.
            if (MusicFailures.Of(failure) == MusicFailure.Connection) ConnectionStopped(item.Part, startAt);
            if (engine != null) engine.Command("set", "pause", "yes");
            if (relay != null && current?.Relay != relay) await relay.DisposeAsync();
            await DropRelays();
            playing = false;
            lease.Release();
            await socket.Stop();
            error = MusicFailures.Message(MusicFailures.Of(failure));
        }
        finally
        {
            busy = false;
            Notify();
        }
        // The poll loop is started once, on the first load, whether that load succeeded or failed.
        loop ??= Task.Run(Loop);
    }

    private async Task PauseCore(string? reason = null)
    {
        engine?.Command("set", "pause", "yes");
        // Passing false releases exclusive device access while paused, but keeps the device and
        // gapless settings.
        ApplyOutput(false);
        playing = false;
        // The reason becomes the shown error text; a plain pause passes null and so clears any
        // earlier error.
        error = reason;
        Record(true);
        lease.Release();
        await socket.Stop();
        Notify();
    }

    private async Task ResumeCore()
    {
        if (index < 0 || index >= queue.Count) return;
        if (current == null || ended)
        {
            // With no loaded track (for example after Restore) the stored position is kept; after
            // the queue ended, play restarts from 0.
            await LoadCore(index, ended ? 0 : position);
            return;
        }
        try
        {
            // A stale ticket forces a full reload at the same position; a fresh one is still
            // issued again before unpausing, and a failure leaves playback paused with the
            // message.
            if (!tickets.Fresh(current.Ticket)) { await LoadCore(index, position); return; }
            await tickets.Issue(current.Node, current.Item.Part);
            lease.TicketChecked(current.Item.Part);
        }
        catch (Exception failure)
        {
            error = MusicFailures.Message(MusicFailures.Of(failure));
            Notify();
            return;
        }
        error = null;
        ApplyOutput(true);
        engine?.Command("set", "pause", "no");
        playing = true;
        await socket.Ensure(current.Node);
        Notify();
    }

    private async Task DropRelays()
    {
        var old = new[] { current, next };
        // The fields are cleared before the awaits, so nothing else sees a relay that is being
        // disposed.
        current = null;
        next = null;
        foreach (var loaded in old) if (loaded != null) await loaded.Relay.DisposeAsync();
    }

    private async Task Locked(Func<Task> work)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        // Exceptions are logged by type name and swallowed, so a failed command never faults the
        // caller's task and always releases the gate.
        try { if (!disposed) await Task.Run(work).ConfigureAwait(false); }
        catch (Exception failure) { MusicTrace.Write("command failed " + failure.GetType().Name); }
        finally { gate.Release(); }
    }

    private MusicSnapshot Snapshot() =>
        new(index >= 0 && index < queue.Count ? queue[index] : null, current?.Node ?? lastNode, playing, busy, position, duration,
            index > 0, Following is not null, error, OutputQuality(quality), queue, index, shuffle, repeat);

    private void Notify()
    {
        var value = Snapshot();
        // Changed fires only when the snapshot differs from the last one raised.
        if (value == shown) return;
        shown = value;
        Changed?.Invoke(value);
    }

    /// <summary>
    /// With 3 tracks at index 2, repeat 0 gives null and repeat 1 gives 0; repeat 2 always gives
    /// null because the engine loops the file itself.
    /// </summary>
    private int? Following => repeat == MusicRepeat.One ? null : index + 1 < queue.Count ? index + 1 : repeat == MusicRepeat.All && queue.Count > 0 ? 0 : null;

    internal Task CycleRepeat() => Locked(async () =>
    {
        repeat = (repeat + 1) % 3;
        engine?.Command("set", "loop-file", repeat == MusicRepeat.One ? "inf" : "no");
        // Changing the mode can change Following, so any preloaded follower is discarded.
        await DropNext();
        SaveResume();
        Notify();
    });

    internal Task SetShuffle(bool on) => Locked(async () =>
    {
        ApplyShuffle(on);
        await DropNext();
        SaveResume();
        Notify();
    });

    internal Task Select(int target) => Locked(() =>
    {
        reconnect?.Clear();
        if (target < 0 || target >= queue.Count) return Task.CompletedTask;
        return LoadCore(target, 0);
    });

    private void ApplyShuffle(bool on)
    {
        if (on == shuffle || queue.Count == 0) { shuffle = on; return; }
        var prior = index >= 0 && index < queue.Count ? queue[index] : null;
        if (on)
        {
            unshuffled = [.. queue];
            // Every track except the current one is put in random order, and the current one goes
            // first; for [A,B,C,D] at index 2, C moves to index 0.
            var rest = queue.Where((_, i) => i != index).OrderBy(_ => Random.Shared.Next()).ToList();
            if (prior != null) rest.Insert(0, prior);
            queue = rest;
            index = prior == null ? -1 : 0;
        }
        else
        {
            // Turning shuffle off returns to the saved order and finds the current item there
            // again, so C above goes back to index 2.
            var original = unshuffled ?? queue;
            index = prior == null ? index : original.IndexOf(prior);
            queue = original;
            unshuffled = null;
        }
        shuffle = on;
    }

    private async Task DropNext()
    {
        if (next == null) { nextFailed = false; return; }
        // A prepared follower is entry 1 in the engine playlist, right after the current entry 0.
        try { engine?.Command("playlist-remove", "1"); } catch (InvalidOperationException) { }
        var value = next; next = null; nextFailed = false;
        await value.Relay.DisposeAsync();
    }

    private MusicOutput output = new("", false);
    private (string device, bool exclusive, bool gapless)? appliedOutput;
    private bool outputFellBack;
    private string? outputNote;
    internal MusicOutput Output
    {
        get => output;
        init => output = value;
    }
    /// <summary>
    /// After a fallback, the system default device is used without bit-perfect, while the user's
    /// choice stays in output.
    /// </summary>
    private MusicOutput EffectiveOutput => outputFellBack ? new MusicOutput("", false) : output;

    internal Task SetOutput(MusicOutput value) => Locked(() =>
    {
        output = value;
        outputFellBack = false;
        outputNote = null;
        ApplyOutput(playing);
        quality = null;
        Notify();
        return Task.CompletedTask;
    });

    /// <summary>The device and sharing switches, asked of the engine only when they change.</summary>
    private void ApplyOutput(bool hold)
    {
        if (engine == null)
            return;
        var effective = EffectiveOutput;
        var device = effective.Device.Length == 0 ? "auto" : effective.Device;
        // Exclusive access is asked for only while playback is held, so a pause releases the
        // device; gapless follows the bit-perfect choice alone.
        var wanted = (device, exclusive: effective.BitPerfect && hold, gapless: effective.BitPerfect);
        // Only the settings that changed are sent; when appliedOutput is null, all three are sent.
        if (appliedOutput is { } had && had == wanted)
            return;
        if (appliedOutput?.device != wanted.device)
            engine.Command("set", "audio-device", wanted.device);
        if (appliedOutput?.gapless != wanted.gapless)
            engine.Command("set", "gapless-audio", wanted.gapless ? "weak" : "yes");
        if (appliedOutput?.exclusive != wanted.exclusive)
            engine.Command("set", "audio-exclusive", wanted.exclusive ? "yes" : "no");
        appliedOutput = wanted;
    }

    /// <summary>Re-points the next load at the system output after a DAC refuses, keeping the choice for the record.</summary>
    private bool FallBackOutput()
    {
        // The fallback happens at most once, until Play or SetOutput resets it, and never when the
        // system output is already chosen.
        if (outputFellBack || output == new MusicOutput("", false))
            return false;
        outputFellBack = true;
        outputNote = "DAC를 열지 못해 기본 출력";
        MusicTrace.Write("output fell back");
        ApplyOutput(true);
        return true;
    }

    private void ResetOutputFallback()
    {
        outputFellBack = false;
        outputNote = null;
    }

    /// <summary>Bit-perfect is the rate comparison.</summary>
    private string? OutputQuality(string? text)
    {
        if (text == null || engine == null)
            return text;
        if (outputNote != null)
            return text + " · " + outputNote;
        // For example, a 44100 Hz source that comes out at 48000 Hz gets no bit-perfect label,
        // even in exclusive WASAPI output.
        return EffectiveOutput.BitPerfect && engine.Read("current-ao") == "wasapi"
            && engine.Read("audio-params/samplerate") is { } rate && rate == engine.Read("audio-out-params/samplerate")
            ? text + " · 비트퍼펙트" : text;
    }

    private MusicJournal? journal;
    private MusicReconnect? reconnect;
    private bool passive, automatic, metering, levelTraced;
    internal MusicHistory? History;
    internal MusicResumeStore? ResumeStore;
    internal Func<string?>? Account;
    internal Action<double>? Level;
    private double savedAt = double.NegativeInfinity;
    private double level = 0.83;
    private double soundFrom = -1;
    private long loadedMark;
    private double lastPosition, lastAt;
    private (double From, double RemainingMs)? gapFrom;

    /// <summary>
    /// Journal and reconnect helpers are created on first use and share the session clock.
    /// </summary>
    private MusicJournal Journal => journal ??= new MusicJournal(() => clock.ElapsedMilliseconds, (state, recent) => History?.Report(state, recent));
    private MusicReconnect Reconnect => reconnect ??= new MusicReconnect(() => clock.ElapsedMilliseconds);
    internal bool ReconnectWaiting => reconnect?.Waiting == true;
    internal bool Metering { set => metering = value; }

    internal Task Restore(IReadOnlyList<MusicQueueItem> items, int start, double positionSec, bool shuffled, int repeatMode, HttpClient node)
        => Locked(() =>
        {
            // Restore only fills an idle session, so it never overwrites a queue that is already
            // playing.
            if (index >= 0 || start < 0 || start >= items.Count)
                return Task.CompletedTask;
            queue = [.. items];
            index = start;
            position = positionSec;
            duration = items[start].Track.DurationSec ?? 0;
            shuffle = shuffled;
            unshuffled = null;
            repeat = repeatMode;
            // While passive, Sample returns null, so nothing is journalled until TrackStarted
            // clears the flag on a real load.
            passive = true;
            playing = false;
            lastNode = node;
            MusicTrace.Write("restored " + items.Count + " tracks at " + (long)positionSec + "s tickets " + tickets.Issued);
            Notify();
            return Task.CompletedTask;
        });

    private MusicPlaybackState? Sample()
    {
        if (passive || index < 0 || index >= queue.Count)
            return null;
        var item = queue[index];
        // Duration comes from the engine when known and from the track metadata otherwise; both it
        // and the position are in milliseconds.
        return new MusicPlaybackState(item.Part, item.View.Peer, item.Track.Code, duration > 0 ? (long)(duration * 1000) : (long?)(item.Track.DurationSec * 1000), (long)(Math.Max(0, position) * 1000), shuffle, MusicPlaybackState.RepeatName(repeat));
    }

    private void Record(bool force, bool seek = false)
    {
        var state = Sample();
        if (state != null)
            Journal.Report(state, force, seek);
        if (force)
            SaveResume();
    }

    private void RecordTick()
    {
        var state = Sample();
        if (state != null)
            Journal.Report(state, false, false);
        // Unforced ticks save the resume point at most once every 5000 ms; savedAt starts at
        // negative infinity, so the first tick always saves.
        if (clock.Elapsed.TotalMilliseconds - savedAt >= 5000)
            SaveResume();
    }

    private void TrackStarted()
    {
        passive = false;
        Journal.Reset();
        level = 0.83;
        levelTraced = false;
        Record(true);
    }

    private void SaveResume()
    {
        // savedAt advances even when nothing is written, which throttles the attempts as well.
        savedAt = clock.Elapsed.TotalMilliseconds;
        if (ResumeStore == null || Account?.Invoke() is not { } owner || index < 0 || index >= queue.Count)
            return;
        // Only the current track carries the measured duration; the others keep their stored one.
        var tracks = queue.Select((item, i) => MusicResumeTrack.From(item, i == index && duration > 0 ? (long)(duration * 1000) : null)).ToList();
        ResumeStore.Save(new MusicResume(owner, tracks, index, (long)(Math.Max(0, position) * 1000), repeat, shuffle));
    }

    /// <summary>A hiccup on the way becomes a quiet pause; whether to retry is decided where the room is visible.</summary>
    private void ConnectionStopped(MusicPart part, double at)
    {
        if (!automatic)
            Reconnect.Stopped(part, (long)(at * 1000));
    }

    /// <summary>Retries once when the connection comes back and the spot is still wanted, and the room is empty.</summary>
    internal Task Reconnected(bool otherPlayback)
    {
        return Locked(async () =>
        {
            // A retry happens only while paused and after a stop was recorded; the reconnect
            // helper then returns the resume point in milliseconds, or nothing.
            if (playing || reconnect == null)
                return;
            var part = index >= 0 && index < queue.Count ? queue[index].Part : null;
            if (reconnect.Connected(part, otherPlayback) is not { } resume)
                return;
            MusicTrace.Write("reconnect retry at " + resume / 1000 + "s");
            // The flag stops a failing retry from arming another reconnect through
            // ConnectionStopped.
            automatic = true;
            try
            {
                await LoadCore(index, resume / 1000.0);
            }
            finally
            {
                automatic = false;
            }
        });
    }

    /// <summary>Continuous play: add after the track that asked, once to whatever ran out.</summary>
    internal async Task<bool> ReplaceAfter(MusicPart seed, IReadOnlyList<MusicQueueItem> items)
    {
        var replaced = false;
        await Locked(async () =>
        {
            // Nothing changes unless the seed is still the current item; the queue after it is cut
            // off, the new items are appended, and shuffle is turned off.
            if (index < 0 || index >= queue.Count || queue[index].Part != seed)
                return;
            await DropNext();
            var kept = queue.Take(index + 1).ToList();
            kept.AddRange(items);
            queue = kept;
            shuffle = false;
            unshuffled = null;
            replaced = true;
            SaveResume();
            Notify();
        });
        return replaced;
    }

    private void Meter()
    {
        if (!metering || !playing || engine == null || Level == null) return;
        var text = engine.Read("af-metadata/m/lavfi.astats.Overall.RMS_level");
        // The RMS level in dB becomes a linear amplitude, e.g. -20 dB gives 0.1; text that does
        // not parse, or any value at or below -200, gives 0.
        var linearRms = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed > -200 ? Math.Pow(10, parsed / 20) : 0;
        // The raw reading is traced once per track, since TrackStarted clears levelTraced.
        if (!levelTraced && text != null)
        {
            levelTraced = true;
            MusicTrace.Write("level " + text + " dB");
        }
        level = MusicAccent.Brightness(level, linearRms);
        Level(level);
    }

    private async Task Loop()
    {
        while (!disposed)
        {
            if (!valid())
            {
                await Shutdown().ConfigureAwait(false);
                return;
            }
            var near = false;
            // The loop only tries the gate without waiting, so a running command is never blocked
            // and the tick is just skipped.
            if (await gate.WaitAsync(0).ConfigureAwait(false))
            {
                try { near = await Tick().ConfigureAwait(false); }
                catch (Exception failure) { MusicTrace.Write("tick failed " + failure.GetType().Name); }
                finally { gate.Release(); }
            }
            // It polls every 10 ms when Tick reports true, 20 ms while soundFrom is set, 67 ms
            // while metering during playback, and 200 ms otherwise.
            await Task.Delay(near ? 10 : soundFrom >= 0 ? 20 : metering && playing ? 67 : 200).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// One poll of the engine while a track plays. An engine error, or a stop after the relay
    /// failed, goes to Failed; a plain stop loads the follower or ends the queue. Once the file has
    /// loaded it applies a pending seek, swaps in the follower when the engine has moved on to it,
    /// reads position, duration and quality, times the first sound and the gap, preloads the next
    /// track 30 s before the end, and meters, journals and reports progress. True within a second
    /// of the end, so Loop catches the change of track closely.
    /// </summary>
    private async Task<bool> Tick()
    {
        if (engine == null || current == null || !playing || busy) return false;
        var now = clock.Elapsed.TotalMilliseconds;
        var bad = engine.PollEndError();
        var loaded = engine.Loaded > loadedMark;
        var stopped = loaded && engine.Read("idle-active") == "yes";
        if (bad is < 0 || stopped && (current.Relay.Failure.Length > 0 || current.Relay.BodyInterrupted))
        {
            await Failed();
            return false;
        }
        if (stopped)
        {
            if (Following is { } follow) await LoadCore(follow, 0);
            else await Ended();
            return false;
        }
        if (!loaded) return false;
        if (pendingSeek is { } seek)
        {
            pendingSeek = null;
            engine.Command("seek", seek.ToString(CultureInfo.InvariantCulture), "absolute");
        }
        if (next != null && Number(engine.Read("playlist-pos")) == 1)
            await Transition(Number(engine.Read("time-pos")) ?? 0, now);
        position = Number(engine.Read("time-pos")) ?? position;
        if (Number(engine.Read("duration")) is > 0 and var length) duration = length;
        if (engine.Read("core-idle") == "no")
        {
            // The first sound counts from the start of the load, and the gap from the moment the
            // old track would have run out to the moment the new one began.
            if (soundFrom >= 0) { FirstSoundMs.Add(now - soundFrom); soundFrom = -1; }
            if (gapFrom is { } gap) { GapMs.Add(now - position * 1000 - gap.From - gap.RemainingMs); gapFrom = null; }
        }
        lastPosition = position;
        lastAt = now;
        quality ??= MusicParser.Quality(engine.Read("audio-codec-name"),
            (int)(Number(engine.Read("audio-params/samplerate")) ?? 0), (int)(Number(engine.Read("audio-bitrate")) ?? 0));
        if (MusicFrames.PrepareNext(position, duration, Following != null, next != null || nextFailed)) await PrepareNext();
        Meter();
        RecordTick();
        await Publish();
        Notify();
        return duration > 0 && duration - position <= 1;
    }

    private static double? Number(string? text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>Carries one queued follower and keeps the local proxy open until that track is audible.</summary>
    private async Task PrepareNext()
    {
        // Callers must have checked that Following has a value.
        var item = queue[Following!.Value];
        VodRelay? relay = null;
        try
        {
            var node = await repository.Open(item.View);
            var ticket = await tickets.Issue(node, item.Part);
            relay = new VodRelay(MusicTickets.Source(node, item.Part, ticket));
            engine!.Command("loadfile", relay.Url, "append");
            next = new Loaded(item, node, relay, ticket);
            MusicTrace.Write("next appended " + item.Part.PartId);
        }
        catch (Exception failure)
        {
            // nextFailed stops further attempts until a load, a transition or DropNext clears it.
            nextFailed = true;
            MusicTrace.Write("next failed " + MusicFailures.Of(failure));
            if (relay != null && next?.Relay != relay) await relay.DisposeAsync();
        }
    }

    private async Task Transition(double newPosition, double now)
    {
        // Records when the old track was last seen and how much of it remained, e.g. a 180 s track
        // last seen at 179.6 s leaves 400 ms.
        gapFrom = (lastAt, (duration - lastPosition) * 1000);
        var old = current!;
        // The old track is marked finished with its own duration before the duration is replaced.
        Journal.Finished((long)(duration * 1000));
        current = next;
        next = null;
        index = Following ?? index + 1;
        nextFailed = false;
        quality = null;
        position = newPosition;
        duration = current!.Item.Track.DurationSec ?? 0;
        // Removing the finished entry makes the new track entry 0 again, so a later follower is
        // entry 1, as DropNext expects.
        engine!.Command("playlist-remove", "0");
        RelayFirstResponseMs.Add(current.Relay.FirstResponseMs);
        MusicTrace.Write($"track change relay {current.Relay.FirstResponseMs:0}ms tls {MusicNetTrace.Handshakes} tickets {tickets.Issued}");
        await old.Relay.DisposeAsync();
        TrackStarted();
        await Publish();
        Notify();
    }

    private async Task Ended()
    {
        playing = false;
        ended = true;
        position = duration;
        Record(true);
        lease.Release();
        await socket.Stop();
        await DropRelays();
        MusicTrace.Write("queue ended");
        Notify();
    }

    private async Task Failed()
    {
        var relay = current!.Relay;
        // An HTTP status is kept only for source-access failures or statuses of 400 and above.
        var status = relay.Failure == "source-access" || relay.LastStatus >= 400 ? (int?)relay.LastStatus : null;
        var kind = MusicFailures.Classify(status, relay.Failure == "transport" || relay.BodyInterrupted);
        // A plain failure with no status and no relay failure tries the output fallback once and
        // reloads at the same position.
        if (kind == MusicFailure.Failed && status == null && relay.Failure.Length == 0 && FallBackOutput())
        {
            await LoadCore(index, position);
            return;
        }
        MusicTrace.Write("playback failed " + kind);
        // Skip-type failures move on to the follower when there is one; everything else pauses
        // with the matching message.
        if (kind == MusicFailure.Skip && Following is { } follow)
            await LoadCore(follow, 0);
        else
        {
            if (kind == MusicFailure.Connection && playing)
                ConnectionStopped(current.Item.Part, position);
            await PauseCore(MusicFailures.Message(kind));
        }
    }

    private async Task Publish()
    {
        if (current == null || !socket.Open)
            return;
        var part = current.Item.Part;
        var restart = lease.NeedsTicket(part);
        var replaced = restart || tickets.ClaimReplaced(current.Node, part);
        // Nothing is sent while the ticket is unchanged, the socket already tracks this part and
        // no progress report is due.
        if (!replaced && socket.Tracking(part) && !lease.ProgressDue())
            return;
        if (replaced)
        {
            try
            {
                await tickets.Issue(current.Node, part);
                lease.TicketChecked(part);
            }
            catch (MusicHttpException failure) when (failure.Status == 403)
            {
                await PauseCore("다른 재생을 끝낸 뒤 다시 눌러 주세요.");
                return;
            }
            catch
            {
                socket.Drop();
                return;
            }
        }
        var sample = new MusicSlotSample(part, (long)(position * 1000), (long)(duration * 1000));
        // A report that succeeds is marked on the lease; a failed one drops the socket.
        if (await socket.Report(sample, restart))
            lease.Reported(part);
        else
            socket.Drop();
    }

    private sealed class Loaded(MusicQueueItem item, HttpClient node, VodRelay relay, MusicTickets.Ticket ticket)
    {
        internal readonly MusicQueueItem Item = item;
        internal readonly HttpClient Node = node;
        internal readonly VodRelay Relay = relay;
        /// <summary>
        /// Ticket is the only field that is not readonly.
        /// </summary>
        internal MusicTickets.Ticket Ticket = ticket;
    }
}
