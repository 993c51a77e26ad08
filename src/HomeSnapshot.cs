/*
 * Stores the home rows for one account key as a single JSON file and loads them back only if they
 * pass size, shape, key and age checks. One static semaphore serializes every read, write and
 * delete of the file. A revision counter lets Clear cancel saves that were already waiting. Writes
 * go to a side file that is then moved over the target, so an interrupted write leaves the
 * previous file in place. I/O and parse errors are swallowed, and a failed read yields null.
 */
using System.IO;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

// Home rows are cached per account; malformed or stale files are ignored.
internal sealed record SnapshotCard(
    string Source, string Title, string Year, string SortTitle, string? Poster,
    long View, long Item, string Landscape, long Rank, double Progress, string Remaining,
    string Metadata, string Description, long Id, long ContinueId, long Season, long Number);

internal sealed record SnapshotRow(
    string Title, bool Featured, string Kind, SnapshotCard[] Cards);

internal sealed record HomeSnapshot(
    int Schema, string? Account, DateTime Saved, SnapshotRow[] Rows)
{
    private static readonly SemaphoreSlim files = new(1);
    /// <summary>
    /// Only Clear increments this. Save compares it before and after waiting on the semaphore.
    /// </summary>
    private static long revision;

    private static string FilePath =>
        Path.Combine(DevProfile.Root, "home-snapshot.json");

    /// <summary>
    /// Trimming and lowercasing mean differently cased or padded account names share one key, while
    /// the origin keeps servers apart.
    /// </summary>
    internal static string Key(Uri origin, string account) =>
        VodSession.Hash(origin.AbsoluteUri + "|" + account.Trim().ToLowerInvariant());

    /// <summary>
    /// Accepts only absolute http or https URLs without user info, or site-relative paths. Anything
    /// with a query, fragment, '@', or the words ticket or token is rejected. "/img/a.jpg" passes,
    /// while "//cdn/a.jpg" fails as protocol-relative.
    /// </summary>
    internal static string? Image(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Contains('?') || value.Contains('#') || value.Contains('@') ||
            value.Contains("ticket", StringComparison.OrdinalIgnoreCase) || value.Contains("token", StringComparison.OrdinalIgnoreCase)) return null;
        if (Uri.TryCreate(value, UriKind.Absolute, out var result))
        {
            var scheme = result.Scheme;
            return (scheme != "https" && scheme != "http") || result.UserInfo.Length != 0 ? null : value;
        }
        return value.StartsWith('/') && !value.StartsWith("//") ? value : null;
    }

    internal static async Task<HomeSnapshot?> Read(string key)
    {
        await files.WaitAsync();
        try
        {
            return await Task.Run(() =>
            {
                try
                {
                    var info = new FileInfo(FilePath);
                    // Missing, empty, over-8 MB or reparse-point files are skipped before any
                    // bytes are read.
                    if (!info.Exists || info.Length is <= 0 or > 8_000_000 ||
                        (info.Attributes & FileAttributes.ReparsePoint) != 0) return null;
                    var value = JsonSerializer.Deserialize<HomeSnapshot>(File.ReadAllBytes(FilePath));
                    // Non-nullable strings can still deserialize as null, so each is checked. Rows
                    // are capped at 100, cards at 1000 per row, and the stored key must match.
                    if (value is not { Schema: 1, Rows: { Length: <= 100 } rows } ||
                        !rows.All(r => r.Cards is { Length: <= 1000 } && r.Title is not null && r.Kind is not null &&
                            r.Cards.All(c => c.Source is not null && c.Title is not null && c.Year is not null &&
                                c.SortTitle is not null && c.Remaining is not null && c.Metadata is not null && c.Description is not null)) ||
                        value.Account != key) return null;
                    var age = DateTime.UtcNow - value.Saved;
                    // A save time in the future, or more than seven days old, discards the
                    // snapshot.
                    return age < TimeSpan.Zero || age > TimeSpan.FromDays(7) ? null : WithCurrentTitles(value);
                }
                catch { return null; }
            });
        }
        finally { files.Release(); }
    }

    /// <summary>
    /// Replaces three exact titles of continue and ranking rows with fixed replacements. Every
    /// other row passes through unchanged.
    /// </summary>
    private static HomeSnapshot WithCurrentTitles(HomeSnapshot snapshot)
    {
        var rows = snapshot.Rows.Select(row => row.Kind switch
        {
            "continue" when row.Title == "이어 볼 이야기" => row with { Title = "이어보기" },
            "ranking" when row.Title == "지금 인기 있는 작품" => row with { Title = "인기 TOP 10" },
            "ranking" when row.Title == "애니메이션 TOP 10" => row with { Title = "애니 TOP 10" },
            _ => row
        }).ToArray();
        return snapshot with { Rows = rows };
    }

    internal static async Task Save(string key, SnapshotRow[] rows)
    {
        // Sampled before waiting, so a Clear that begins while this save is queued makes the save
        // write nothing.
        var before = Interlocked.Read(in revision);
        await files.WaitAsync();
        try
        {
            await Task.Run(() =>
            {
                try
                {
                    if (before != Interlocked.Read(in revision)) return;
                    var pending = FilePath + ".pending";
                    Directory.CreateDirectory(DevProfile.Root);
                    File.WriteAllBytes(pending, JsonSerializer.SerializeToUtf8Bytes(new HomeSnapshot(1, key, DateTime.UtcNow, rows)));
                    // The overwriting move replaces the old file in one step.
                    File.Move(pending, FilePath, true);
                }
                catch { }
            });
        }
        finally { files.Release(); }
    }

    internal static async Task Clear()
    {
        // Incremented before waiting, so saves already queued behind the semaphore see the change
        // and skip.
        Interlocked.Increment(ref revision);
        await files.WaitAsync();
        try { await Task.Run(() => { try { File.Delete(FilePath); } catch { } }); }
        finally { files.Release(); }
    }
}
