/*
 * The app's own version and its self-update. Check reads the release feed (one JSON object:
 * version, build, url, bytes, sha256), Download stores the installer in the profile's updates folder
 * with its detached Ed25519 signature (the installer's URL + ".sig") and keeps it only when size,
 * SHA-256 and signature match, and Launch verifies the stored file again with UpdateSignature before
 * it starts it, so a file changed on disk after the download is never run. Launch leaves a marker;
 * a later check that still finds the same artifact newer than the running app knows that install
 * failed, and FailedRecently keeps automatic checks from retrying it for a day.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal static class AppUpdate
{
    /// <summary>
    /// The release feed. Its address is not in the sources this build came from; the .invalid host
    /// makes every check fail cleanly ("업데이트를 확인하지 못했습니다") until the real one is set.
    /// </summary>
    internal static readonly Uri Feed = new("https://updates.norrevel.invalid/windows/latest.json");
    static readonly TimeSpan RetryAfterFailure = TimeSpan.FromDays(1);
    static readonly Version Running = Assembly.GetExecutingAssembly().GetName().Version ?? new(1, 0, 0, 0);

    /// <summary>
    /// major.minor.patch of the running app; its build number is the fourth part.
    /// </summary>
    internal static string CurrentVersion => $"{Running.Major}.{Running.Minor}.{Math.Max(0, Running.Build)}";
    static int CurrentBuild => Math.Max(0, Running.Revision);
    internal static string Display => $"{CurrentVersion} (빌드 {CurrentBuild})";
    internal static string UserAgent => $"Norrevel-Windows/{CurrentVersion}";

    /// <summary>
    /// Only an installed app updates itself: one running from a per-user or machine-wide program
    /// folder. A development build run from its output folder does not.
    /// </summary>
    internal static bool Supported =>
        OperatingSystem.IsWindows() && Environment.ProcessPath is { } path
        && new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
                   Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) }
            .Any(root => root.Length > 0 && path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    static string Folder => Path.Combine(DevProfile.Root, "updates");
    static string Marker => Path.Combine(Folder, "launched.json");

    /// <summary>
    /// The app used to be a Flutter build installed into the same folder; the WinUI installer does
    /// not know its files, so the Flutter engine, its assets and plugin libraries are removed here.
    /// Files in use or already gone are skipped.
    /// </summary>
    internal static void RemoveFlutterLeftovers()
    {
        var app = AppContext.BaseDirectory;
        try
        {
            foreach (var file in Directory.EnumerateFiles(app, "*_plugin.dll").Append(Path.Combine(app, "flutter_windows.dll")))
                try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            foreach (var name in new[] { "flutter_assets", "icudtl.dat", "app.so" })
            {
                var path = Path.Combine(app, "data", name);
                try
                {
                    if (Directory.Exists(path)) Directory.Delete(path, true);
                    else File.Delete(path);
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Null when the feed names no usable https installer.
    /// </summary>
    internal static async Task<UpdateArtifact?> Check(CancellationToken cancellation)
    {
        using var client = Client();
        using var document = JsonDocument.Parse(await client.GetStringAsync(Feed, cancellation));
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.String
            || !root.TryGetProperty("url", out var url) || !Uri.TryCreate(url.GetString(), UriKind.Absolute, out var target)
            || target.Scheme != Uri.UriSchemeHttps
            || !root.TryGetProperty("sha256", out var sha) || sha.GetString() is not { Length: 64 } hash)
            return null;
        var build = root.TryGetProperty("build", out var number) && number.TryGetInt32(out var b) ? b : 0;
        var bytes = root.TryGetProperty("bytes", out var size) && size.TryGetInt64(out var n) ? n : 0;
        return new UpdateArtifact(version.GetString()!, build, target, bytes, hash);
    }

    /// <summary>
    /// Compares major.minor.patch numerically, then the build; "2.10.0" is newer than "2.9.9".
    /// A version that does not parse is never newer.
    /// </summary>
    internal static bool IsNewer(UpdateArtifact artifact)
    {
        if (!Version.TryParse(artifact.Version, out var offered)) return false;
        var current = Version.Parse(CurrentVersion);
        var order = Normal(offered).CompareTo(Normal(current));
        return order > 0 || order == 0 && artifact.Build > CurrentBuild;

        static Version Normal(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));
    }

    /// <summary>
    /// True when this same artifact was launched less than a day ago. A caller asks only about an
    /// artifact still newer than the running app, so the earlier install did not take.
    /// </summary>
    internal static bool FailedRecently(UpdateArtifact artifact)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Marker));
            var root = document.RootElement;
            return root.GetProperty("version").GetString() == artifact.Version
                && root.GetProperty("build").GetInt32() == artifact.Build
                && DateTimeOffset.UtcNow - root.GetProperty("at").GetDateTimeOffset() < RetryAfterFailure;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
                                          or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reports progress as a fraction of the announced size. Throws when the file or its
    /// signature does not match; nothing is kept then.
    /// </summary>
    internal static async Task Download(UpdateArtifact artifact, IProgress<double> progress, CancellationToken cancellation)
    {
        Directory.CreateDirectory(Folder);
        var path = Installer(artifact);
        var pending = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        using var client = Client();
        try
        {
            var signature = await client.GetByteArrayAsync(new Uri(artifact.Url + ".sig"), cancellation);
            using (var response = await client.GetAsync(artifact.Url, HttpCompletionOption.ResponseHeadersRead, cancellation))
            {
                response.EnsureSuccessStatusCode();
                await using var body = await response.Content.ReadAsStreamAsync(cancellation);
                await using var file = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                long done = 0;
                for (int read; (read = await body.ReadAsync(buffer, cancellation)) > 0;)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellation);
                    done += read;
                    if (artifact.Bytes > 0) progress.Report(Math.Min(1, (double)done / artifact.Bytes));
                }
                file.Flush(true);
            }
            if (!Verified(artifact, File.ReadAllBytes(pending), signature))
                throw new InvalidDataException("update file or signature does not match");
            File.WriteAllBytes(path + ".sig", signature);
            File.Move(pending, path, true);
        }
        finally { File.Delete(pending); }
    }

    /// <summary>
    /// Starts the downloaded installer after checking it again; false when it is missing, changed
    /// or cannot start. With restartNow the installer is asked to start the app again when done.
    /// </summary>
    internal static bool Launch(UpdateArtifact artifact, bool restartNow)
    {
        try
        {
            var path = Installer(artifact);
            if (!File.Exists(path) || !File.Exists(path + ".sig")
                || !Verified(artifact, File.ReadAllBytes(path), File.ReadAllBytes(path + ".sig")))
                return false;
            File.WriteAllText(Marker, JsonSerializer.Serialize(new
            {
                version = artifact.Version, build = artifact.Build, at = DateTimeOffset.UtcNow
            }));
            using var process = Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true, Arguments = restartNow ? "/relaunch" : ""
            });
            return process is not null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                          or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The announced size (when given) and SHA-256 must match, and the signature must be the
    /// publisher's over the whole file. A signature file may hold the 64 bytes or their base64.
    /// </summary>
    static bool Verified(UpdateArtifact artifact, byte[] file, byte[] signature)
    {
        if (signature.Length != 64)
        {
            try { signature = Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(signature).Trim()); }
            catch (FormatException) { return false; }
        }
        return (artifact.Bytes <= 0 || file.LongLength == artifact.Bytes)
            && string.Equals(Convert.ToHexString(SHA256.HashData(file)), artifact.Sha256, StringComparison.OrdinalIgnoreCase)
            && UpdateSignature.Verify(file, signature);
    }

    /// <summary>
    /// One file per version and build, named after the URL's last segment.
    /// </summary>
    static string Installer(UpdateArtifact artifact)
    {
        var name = Path.GetFileName(artifact.Url.AbsolutePath);
        if (string.IsNullOrWhiteSpace(name)) name = "setup.exe";
        return Path.Combine(Folder, $"{artifact.Version}-{artifact.Build}-{name}");
    }

    static HttpClient Client()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UserAgent);
        return client;
    }
}
