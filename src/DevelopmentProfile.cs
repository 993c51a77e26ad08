/*
 * Chooses the local profile folder, copies older device files into it, keeps a lasting device
 * identifier, and stores a saved login encrypted on disk. DevProfile.Root returns either a
 * per-user folder or a fixture folder next to the active check input, depending on the Program
 * check settings. Initialize should run before Device so that an existing device-id.txt is copied
 * over rather than a new identifier being created. SecureLoginStore passes the device id to
 * CredentialProtector.Transform, and Read accepts a record only when its DeviceId matches the id
 * supplied.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal sealed record SavedLogin(int Schema, string Server, string Username, string DeviceId,
                                  string? Token);

internal static class DevProfile
{
    /// <summary>
    /// SubtitleCheck and LiveDisplayCheck count only when their Actual flag is off, so runs with
    /// those flags set use the normal profile.
    /// </summary>
    internal static bool Testing =>
        Program.ReviewCheck != null || Program.Redesign != null ||
        (Program.SubtitleCheck != null && !Program.SubtitleActual) ||
        Program.WindowExitCheck != null ||
        (Program.LiveDisplayCheck != null && !Program.LiveDisplayActual) ||
        Program.LivePlaybackCheck != null || Program.EpisodePlayCheck != null ||
        Program.VodCheck != null || Program.DetailCheck != null ||
        Program.StyleCheck != null || Program.HomeCheck != null ||
        Program.SearchCheck != null ||
        Program.PosterCheck != null || Program.SurfaceCheck != null ||
        Program.NavigationCheck != null || Program.Diagnostic != null ||
        Program.Capture != null;

    internal static string Root
    {
        get
        {
            var configuredRedesignWork =
                Environment.GetEnvironmentVariable("NORREVEL_REDESIGN_WORK");
            // NORREVEL_REDESIGN_WORK applies only to redesign runs; without it, a redesign run uses
            // the fixture folder beside its last entry.
            if (Program.Redesign != null && configuredRedesignWork != null)
                return Path.Combine(configuredRedesignWork, "development-profile-fixture");
            if (!Testing)
                return Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "NORREVEL",
                    "Windows.Dev");
            // Takes the first setting that is set, in this order. The null-forgiving operator on
            // Capture relies on Testing being true, which means at least one setting in this chain
            // is set.
            var examining = Program.ReviewCheck ?? Program.Redesign?.Last()
                ?? Program.SubtitleCheck ?? Program.WindowExitCheck ?? Program.LiveDisplayCheck ??
                Program.LivePlaybackCheck ?? Program.EpisodePlayCheck ?? Program.VodCheck ??
                Program.DetailCheck ?? Program.StyleCheck ??
                Program.HomeCheck ?? Program.SearchCheck ?? Program.PosterCheck ??
                Program.SurfaceCheck ?? Program.NavigationCheck ?? Program.Diagnostic ??
                Program.Capture!;
            // For example, an examined path of C:\work\a.json gives
            // C:\work\development-profile-fixture.
            return Path.Combine(Path.GetDirectoryName(examining)!,
                                "development-profile-fixture");
        }
    }

    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        var old = Path.Combine(AppContext.BaseDirectory, ".dev-state");
        foreach (var name in new[] { "device-id.txt", "view.json" })
        {
            var previous = Path.Combine(old, name);
            var next = Path.Combine(Root, name);
            // A file is copied only when the new folder lacks it, so existing profile files are
            // never overwritten and later calls do nothing.
            if (!File.Exists(next) && File.Exists(previous)) File.Copy(previous, next);
        }
    }

    internal static string Device()
    {
        Directory.CreateDirectory(Root);
        var path = Path.Combine(Root, "device-id.txt");
        if (File.Exists(path))
        {
            var value = File.ReadAllText(path).Trim();
            // Only the 32-hex-digit "N" form is accepted. A damaged file throws instead of being
            // replaced, so the identity is never changed without notice.
            if (!Guid.TryParseExact(value, "N", out _))
                throw new InvalidDataException();
            return value;
        }
        var created = Guid.NewGuid().ToString("N");
        // CreateNew throws if the file appeared after the check above, so two first runs cannot
        // both write different identifiers.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
                                          FileShare.None);
        stream.Write(System.Text.Encoding.UTF8.GetBytes(created));
        stream.Flush(true);
        return created;
    }
}

internal static class SecureLoginStore
{
    internal static SavedLogin? Read(string directory, string device)
    {
        // Any exception, including a failed decrypt or invalid JSON, returns null, which callers
        // treat as no saved login.
        try
        {
            var path = Path.Combine(directory, "session.dpapi");
            // A missing file, an empty file, a file over 64 KiB, or a reparse point such as a link
            // is treated as no login.
            if (!File.Exists(path) || new FileInfo(path).Length is <= 0 or > 65536 ||
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                return null;
            // Passing false gives the plain bytes. They are deserialized below and then zeroed.
            var plain = CredentialProtector.Transform(File.ReadAllBytes(path), device,
                                                      false);
            try
            {
                var value = JsonSerializer.Deserialize<SavedLogin>(plain);
                // A null result, another schema, another device, or a field over its limit is
                // rejected. A null Token is allowed.
                return value is { Schema: 1, DeviceId: var id } && id == device &&
                       value.Server.Length < 2048 && value.Username.Length < 512 &&
                       value.Token?.Length is null or <= 16000
                    ? value : null;
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch { return null; }
    }

    internal static bool Write(string directory, string device, SavedLogin value)
    {
        try
        {
            // These checks mirror the schema and device checks in Read.
            if (value.DeviceId != device || value.Schema != 1) return false;
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "session.dpapi");
            if (File.Exists(path) &&
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
            var plain = JsonSerializer.SerializeToUtf8Bytes(value);
            byte[] encrypted;
            try { encrypted = CredentialProtector.Transform(plain, device, true); }
            finally { CryptographicOperations.ZeroMemory(plain); }
            // The data goes to a uniquely named pending file, which then replaces the session
            // file, so an interrupted write leaves the previous file in place.
            var next = path + "." + Guid.NewGuid().ToString("N") + ".pending";
            using (var stream = new FileStream(next, FileMode.CreateNew, FileAccess.Write,
                                               FileShare.None))
            {
                stream.Write(encrypted);
                stream.Flush(true);
            }
            File.Move(next, path, true);
            return true;
        }
        catch { return false; }
    }

    internal static void Forget(string directory, string device)
    {
        var value = Read(directory, device);
        // Server, username and device are kept. If no valid login can be read, nothing is written.
        if (value != null) Write(directory, device, value with { Token = null });
    }
}
