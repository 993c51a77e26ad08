/*
 * The progress journal behind VodProgress. Each scope (account, server, source) has at most one
 * write-ahead entry, a JSON file named by the scope's hash, written before a report is sent and
 * replaced only by the revision the writer last saw. Acknowledge removes the entry and keeps an
 * encrypted copy of it (CredentialProtector, as for the saved login) as a *.acknowledged file;
 * Supersede moves a held entry aside as a *.superseded file so a new session starts clean.
 * Writes go to a uniquely named pending file that then replaces the entry, so a reader never sees
 * a partly written one. Failures throw, and VodProgress then holds its report.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

/// <summary>
/// One progress report. Positions and durations are milliseconds; Report is the session's rising
/// sequence number.
/// </summary>
internal sealed record Snapshot(long Report, string Session, long Part, long Library, long Item,
    long Position, long? Duration, long Watched, string State)
{
    /// <summary>
    /// Throws InvalidDataException for a report the server could not take: no sequence number or
    /// session, a negative position or watched time, a non-positive duration, or an unknown state.
    /// </summary>
    internal void Validate()
    {
        if (Report <= 0 || string.IsNullOrEmpty(Session) || Position < 0 || Duration is <= 0 || Watched < 0 ||
            State is not ("playing" or "paused" or "stopped" or "completed_candidate"))
            throw new InvalidDataException();
    }
}

/// <summary>
/// The journal key: hashed account and server, and the source the reports belong to.
/// </summary>
internal sealed record ProgressScope(string Account, string Server, string Source);

/// <summary>
/// Unresolved is the oldest report whose delivery is not known; Latest is the newest one to send.
/// </summary>
internal sealed record Entry(int Version, long Revision, ProgressScope Scope, Snapshot Unresolved, Snapshot Latest);

/// <summary>
/// Status is "missing" (no entry), "pending" (an entry waits) or "unreadable". MustHold means
/// something unresolved is on disk, so nothing new may be sent before it is settled or superseded.
/// </summary>
internal sealed record ReadResult(string Status, Entry? Entry, bool MustHold);

internal sealed class Journal(string directory)
{
    private const int Retained = 16;
    private readonly object gate = new();

    private static string Key(ProgressScope scope) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(scope.Account + "\n" + scope.Server + "\n" + scope.Source))).ToLowerInvariant();
    private string EntryPath(ProgressScope scope) => Path.Combine(directory, Key(scope) + ".journal");

    internal ReadResult Read(ProgressScope scope)
    {
        lock (gate)
        {
            var path = EntryPath(scope);
            if (!File.Exists(path)) return new("missing", null, false);
            try
            {
                var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllBytes(path));
                if (entry is { Version: 1 } && entry.Scope == scope)
                {
                    entry.Unresolved.Validate();
                    entry.Latest.Validate();
                    return new("pending", entry, true);
                }
            }
            catch (JsonException) { }
            catch (InvalidDataException) { }
            return new("unreadable", null, true);
        }
    }

    /// <summary>
    /// Writes next only when the stored revision (0 for none) still equals expectedRevision, so a
    /// writer that lost track of the journal cannot overwrite a newer entry. A given superseded
    /// entry is set aside first.
    /// </summary>
    internal void WriteAhead(Entry next, long expectedRevision, Entry? superseded)
    {
        lock (gate)
        {
            if (superseded is not null) Supersede(next.Scope, superseded);
            if (next.Revision <= expectedRevision || StoredRevision(next.Scope) != expectedRevision)
                throw new InvalidOperationException();
            Directory.CreateDirectory(directory);
            Write(EntryPath(next.Scope), JsonSerializer.SerializeToUtf8Bytes(next));
        }
    }

    /// <summary>
    /// The entry is removed once the server has it. The protected copy is kept as a record of the
    /// acknowledged report; when it cannot be protected it is not kept, and the report stays
    /// acknowledged.
    /// </summary>
    internal void Acknowledge(ProgressScope scope, Entry entry)
    {
        lock (gate)
        {
            if (StoredRevision(scope) != entry.Revision) throw new InvalidOperationException();
            var key = Key(scope);
            File.Delete(EntryPath(scope));
            try
            {
                var plain = JsonSerializer.SerializeToUtf8Bytes(entry);
                byte[] encrypted;
                try { encrypted = CredentialProtector.Transform(plain, "progress|" + key, true); }
                finally { CryptographicOperations.ZeroMemory(plain); }
                Write(Path.Combine(directory, key + "." + DateTime.UtcNow.Ticks.ToString("D20") + "-" + Guid.NewGuid().ToString("N") + ".acknowledged"), encrypted);
                // Names sort by time, so only the newest copies of this scope are kept.
                foreach (var old in Directory.GetFiles(directory, key + ".*.acknowledged").Order(StringComparer.Ordinal).SkipLast(Retained))
                    File.Delete(old);
            }
            // As with PopularityFeed's protected cache, a copy that cannot be protected or written is
            // simply not kept.
            catch { }
        }
    }

    /// <summary>
    /// Moves the scope's entry aside. With an entry given, it must still be the stored one; with
    /// none, whatever is stored (an unreadable file too) is moved.
    /// </summary>
    internal void Supersede(ProgressScope scope, Entry? entry)
    {
        lock (gate)
        {
            var path = EntryPath(scope);
            if (!File.Exists(path)) return;
            if (entry is not null && StoredRevision(scope) != entry.Revision) throw new InvalidOperationException();
            File.Move(path, Path.Combine(directory, Key(scope) + "." + Guid.NewGuid().ToString("N") + ".superseded"));
        }
    }

    private long StoredRevision(ProgressScope scope)
    {
        var read = Read(scope);
        return read.Status == "missing" ? 0 : read.Entry?.Revision ?? throw new InvalidDataException();
    }

    private static void Write(string path, byte[] bytes)
    {
        var pending = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        using (var stream = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(true);
        }
        File.Move(pending, path, true);
    }
}
