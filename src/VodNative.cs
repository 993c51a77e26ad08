/*
 * Checks a bundled libmpv build against a hash lock, then loads it and creates one player handle
 * set up for video, audio-only or live HLS playback. The handle offers property reads, blocking or
 * queued commands, and event polling. Verification runs once per root per process through a shared
 * static set, and Prewarm can run it before any player is built. The constructor works in a fixed
 * order: verify, load the library, resolve exports, create the handle, set options, then
 * initialize. Any failure after the handle exists disposes both the handle and the library.
 */
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using Windows.Graphics;
using Windows.System;

namespace Norrevel.Windows.Dev;

internal sealed class VodNative : IDisposable
{
    /// <summary>
    /// Holds the roots already checked in this process and is guarded by locking the set itself. A
    /// root is removed again when verification throws, so the next attempt checks it again.
    /// </summary>
    private static readonly HashSet<string> verified = [];
    private nint library;
    private nint handle;
    private readonly Property get;
    private readonly Execute command;
    private readonly Free free;
    private readonly Destroy destroy;
    /// <summary>
    /// Counts the events with id 8 that PollEndError has drained. Nothing in this class resets it.
    /// </summary>
    internal long Loaded;

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadLibraryEx(string path, nint file, uint flags);

    /// <summary>
    /// Looks up the export on every call instead of caching it, so PollEndError pays one lookup per
    /// event.
    /// </summary>
    private T Function<T>(string name) where T : Delegate
    {
        return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint Create();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Destroy(nint handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Execute(nint handle, nint args);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ExecuteQueued(nint handle, ulong request, nint args);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Free(nint data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Initialize(nint handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Option(nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint Property(nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint WaitEvent(nint handle, double timeout);

    /// <summary>
    /// The root is added before verifying, so concurrent callers skip it. A failure is swallowed
    /// and the root removed, so the constructor verifies again and throws the error itself.
    /// </summary>
    internal static void Prewarm(string root)
    {
        lock (verified)
        {
            if (!verified.Add(root)) return;
            try { Verify(root); }
            catch { verified.Remove(root); return; }
        }
    }

    /// <summary>
    /// silent sends audio to the null output. audio picks the audio-only option set, which ignores
    /// live. live turns off keep-open, allows referenced resources and adds the HLS demuxer
    /// options.
    /// </summary>
    public VodNative(string root, bool silent = false, bool live = false, bool audio = false)
    {
        lock (verified)
        {
            if (verified.Add(root))
            {
                try { Verify(root); }
                catch { verified.Remove(root); throw; }
            }
        }

        library = LoadLibraryEx(Path.Combine(root, "libmpv-2.dll"), 0, 0x00001100);
        // A zero module handle means the load failed, and the thread's last Win32 error becomes
        // the exception.
        if (library == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        get = Function<Property>("mpv_get_property_string");
        command = Function<Execute>("mpv_command");
        free = Function<Free>("mpv_free");
        destroy = Function<Destroy>("mpv_terminate_destroy");
        handle = Function<Create>("mpv_create")();
        // The library is unloaded here because the try block below, whose catch calls Dispose, has
        // not started yet.
        if (handle == 0)
        {
            NativeLibrary.Free(library); library = 0;
            throw new InvalidOperationException();
        }

        try
        {
            var set = Function<Option>("mpv_set_option_string");
            // The video set renders through d3d11 composition at an initial 640x360 with hardware
            // decoding. It turns subtitles off by default, prefers Korean tracks and loads
            // subtitle fonts from the app's Assets folder.
            var options = audio ? AudioOptions(silent) : new Dictionary<string, string>
            {
                ["config"] = "no",
                ["load-scripts"] = "no",
                ["ytdl"] = "no",
                ["terminal"] = "no",
                ["input-terminal"] = "no",
                ["input-default-bindings"] = "no",
                ["ao"] = silent ? "null" : "wasapi",
                ["idle"] = "yes",
                ["keep-open"] = live ? "no" : "yes",
                ["pause"] = "yes",
                ["cache"] = "yes",
                ["sub-auto"] = "no",
                ["sid"] = "no",
                ["secondary-sid"] = "no",
                ["slang"] = "ko,kor",
                ["audio-file-auto"] = "no",
                ["access-references"] = live ? "yes" : "no",
                ["vo"] = "gpu-next", ["gpu-api"] = "d3d11", ["gpu-context"] = "d3d11", ["d3d11-output-mode"] = "composition", ["d3d11-composition-size"] = "640x360", ["hwdec"] = "d3d11va",
                ["sub-fonts-dir"] = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts"), ["sub-font"] = "Pretendard Variable", ["sub-margin-y"] = "48",
                ["sub-color"] = "#FFFFFFFF", ["sub-border-color"] = "#FF000000", ["sub-border-size"] = "3", ["sub-shadow-offset"] = "1"
            };
            // Every option must be accepted before mpv_initialize runs. A negative return aborts
            // construction through the catch below.
            foreach (var (name, value) in options)
                if (set(handle, name, value) < 0) throw new InvalidOperationException();
            if (live)
                foreach (var (name, value) in new Dictionary<string, string> { ["demuxer-lavf-format"] = "hls", ["demuxer-lavf-o"] = "allowed_extensions=ALL", ["network-timeout"] = "45" })
                    if (set(handle, name, value) < 0) throw new InvalidOperationException();
            if (Function<Initialize>("mpv_initialize")(handle) < 0) throw new InvalidOperationException();
        }
        catch { Dispose(); throw; }
    }

    private static Dictionary<string, string> AudioOptions(bool silent) => new()
    {
        ["config"] = "no",
        ["load-scripts"] = "no",
        ["ytdl"] = "no",
        ["terminal"] = "no",
        ["input-terminal"] = "no",
        ["input-default-bindings"] = "no",
        ["ao"] = silent ? "null" : "wasapi",
        ["vo"] = "null",
        ["vid"] = "no",
        ["idle"] = "yes",
        ["keep-open"] = "no",
        ["pause"] = "yes",
        ["cache"] = "yes",
        ["audio-file-auto"] = "no",
        ["access-references"] = "no",
        ["gapless-audio"] = "yes",
        ["prefetch-playlist"] = "yes"
    };

    /// <summary>
    /// Each DLL listed in engine-lock.json must resolve directly inside root and match its
    /// lowercase hex SHA-256. The directory check is an exact string comparison, so root must
    /// already be in GetFullPath form with no trailing separator. The list must hold exactly 53
    /// entries, and a mismatch, a missing file or a missing property throws.
    /// </summary>
    private static void Verify(string root)
    {
        using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "engine-lock.json")));
        int files = 0;
        foreach (var item in document.RootElement.GetProperty("dlls").EnumerateArray())
        {
            var file = item.GetProperty("file").GetString();
            var full = Path.GetFullPath(Path.Combine(root, file!));
            if (Path.GetDirectoryName(full) != root || Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(full))).ToLowerInvariant() != item.GetProperty("sha256").GetString()) throw new InvalidDataException();
            files++;
        }
        if (files != 53) throw new InvalidDataException();
    }

    /// <summary>
    /// Drains up to 64 queued events without blocking, since the timeout is 0, and stops at event
    /// id 0. For id 7 it follows the pointer at offset 16 and returns the int at offset 4 of that
    /// payload, skipping a null payload. It returns null when no such event was found.
    /// </summary>
    public int? PollEndError()
    {
        for (int i = 0; i < 64; i++)
        {
            var value = Function<WaitEvent>("mpv_wait_event")(handle, 0);
            var id = Marshal.ReadInt32(value);
            if (id == 0) return null;
            if (id == 8) Loaded++;
            if (id == 7)
            {
                var data = Marshal.ReadIntPtr(value, 16);
                if (data != 0) return Marshal.ReadInt32(data, 4);
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null when the property can't be read. The native string is released with mpv_free
    /// even if the UTF-8 conversion throws.
    /// </summary>
    public string? Read(string name)
    {
        var value = get(handle, name);
        if (value == 0) return null;
        try { return Marshal.PtrToStringUTF8(value); }
        finally { free(value); }
    }

    public void Command(params string[] values)
    {
        ExecuteCommand(values, queued: false);
    }

    /// <summary>
    /// Goes through mpv_command_async with request id 0 instead of mpv_command, so the call doesn't
    /// wait for the command to finish.
    /// </summary>
    internal void Queue(params string[] values)
    {
        ExecuteCommand(values, queued: true);
    }

    /// <summary>
    /// Builds the null-terminated array of UTF-8 strings that libmpv expects. Everything is freed
    /// in finally once the native call returns, and a negative result throws.
    /// </summary>
    private void ExecuteCommand(string[] values, bool queued)
    {
        var pointers = values.Select(Marshal.StringToCoTaskMemUTF8).ToArray();
        var array = Marshal.AllocHGlobal((pointers.Length + 1) * nint.Size);
        try
        {
            Marshal.Copy(pointers, 0, array, pointers.Length);
            Marshal.WriteIntPtr(array, pointers.Length * nint.Size, 0);
            if ((queued ? Function<ExecuteQueued>("mpv_command_async")(handle, 0, array) : command(handle, array)) < 0) throw new InvalidOperationException();
        }
        finally
        {
            Marshal.FreeHGlobal(array);
            foreach (var pointer in pointers) Marshal.FreeCoTaskMem(pointer);
        }
    }

    /// <summary>
    /// Polls every 25 ms for up to 10 seconds, about 400 checks, then throws TimeoutException.
    /// </summary>
    public async Task Wait(Func<bool> predicate)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline)
        {
            if (predicate()) return;
            await Task.Delay(25);
        }
        throw new TimeoutException();
    }

    /// <summary>
    /// Destroys the handle before unloading the library and zeroes both, so repeated calls do
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        if (handle != 0) destroy(handle);
        handle = 0;
        if (library != 0) NativeLibrary.Free(library);
        library = 0;
    }
}
