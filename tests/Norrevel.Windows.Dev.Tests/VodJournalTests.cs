/*
 * Exercises VodProgress and the Journal it writes to. Each report is written to disk before it is
 * sent and stays pending until a send is acknowledged. Reports that arrive during a send collapse
 * to the newest. A failed send leaves the scope held, so later reports from the same session are
 * only written, even after a restart. A report from another session ends the hold and sets the old
 * entry aside as a .superseded file.
 */
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class VodJournalTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, which Dispose removes.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "vod-journal-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    /// <summary>
    /// Only the report number, state and session vary; the other fields are fixed or scale with n.
    /// </summary>
    static Snapshot Wire(long n, string state, string session = "s1") => new(n, session, 7, 3, 41, n * 1000, 24000, n * 100, state);

    [Fact]
    public async Task WritesAheadSendsLatestOnlyAndClearsOnAcknowledge()
    {
        var journal = new Journal(dir);
        var scope = new ProgressScope("a", "home", "source");
        var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var sent = new List<long>();
        var pump = new VodProgress(journal, scope, async (value, token) =>
        {
            sent.Add(value.Report);
            // Report 1 signals that its send has begun and then blocks until release, keeping it
            // in flight.
            if (value.Report == 1) { entered.TrySetResult(); return await release.Task.WaitAsync(token); }
            return true;
        });
        pump.Submit(Wire(1, "playing"));
        await entered.Task;
        // The report is on disk before the send returns.
        var during = journal.Read(scope);
        Assert.Equal(("pending", 1L, true), (during.Status, during.Entry!.Latest.Report, during.MustHold));
        // Report 2 arrives while 1 is in flight and is replaced by the final report 3 before it
        // can go out.
        pump.Submit(Wire(2, "paused"));
        var finish = pump.Finish(Wire(3, "stopped"));
        release.SetResult(true);
        await finish;
        Assert.Equal([1L, 3L], sent);
        Assert.False(pump.Held);
        // An acknowledged final report removes the entry, so the journal reads as missing.
        Assert.Equal("missing", journal.Read(scope).Status);
        Assert.Throws<InvalidDataException>(() => pump.Submit(Wire(0, "playing")));
        // A writer whose revision is stale cannot overwrite the journal.
        journal.WriteAhead(new Entry(1, 1, scope, Wire(4, "playing"), Wire(4, "playing")), 0, null);
        Assert.Throws<InvalidOperationException>(() => journal.WriteAhead(new Entry(1, 1, scope, Wire(5, "playing"), Wire(5, "playing")), 0, null));
    }

    [Fact]
    public async Task HeldReportSurvivesRestartAndANewSessionSetsItAside()
    {
        var journal = new Journal(dir);
        var scope = new ProgressScope("a", "home", "held");
        var calls = 0;
        // Every send throws, so each attempted report fails.
        var failing = new VodProgress(journal, scope, (_, _) => { calls++; throw new TimeoutException(); });
        failing.Submit(Wire(1, "playing"));
        await failing.Idle();
        await failing.Finish(Wire(2, "stopped"));
        var read = journal.Read(scope);
        // After the first report and the finish, calls is 2, and the entry keeps the failed
        // playing report as unresolved beside the newest stopped one.
        Assert.True(failing.Held && calls == 2 && read.MustHold);
        Assert.Equal(("playing", "stopped"), (read.Entry!.Unresolved.State, read.Entry.Latest.State));
        // After a restart the same session stays held and sends nothing.
        var reopened = new VodProgress(journal, scope, (_, _) => { calls++; return Task.FromResult(true); });
        reopened.Submit(Wire(3, "paused"));
        await reopened.Idle();
        Assert.True(reopened.Held && calls == 2);
        // The new report is still journaled as the latest even though nothing is sent.
        Assert.Equal(3, journal.Read(scope).Entry!.Latest.Report);
        // Another session supersedes the held entry and reports normally.
        var next = new VodProgress(journal, scope, (_, _) => { calls++; return Task.FromResult(true); });
        next.Submit(Wire(1, "playing", "s2"));
        await next.Idle();
        Assert.True(!next.Held && calls == 3 && journal.Read(scope).Status == "missing");
        Assert.Single(Directory.GetFiles(dir, "*.superseded"));
        // An unreadable entry must be held, and the first report sets it aside.
        var key = Path.GetFileName(Directory.GetFiles(dir, "*.superseded")[0]).Split('.')[0];
        File.WriteAllText(Path.Combine(dir, key + ".journal"), "{broken");
        Assert.Equal(("unreadable", true), (journal.Read(scope).Status, journal.Read(scope).MustHold));
        var recovered = new VodProgress(journal, scope, (_, _) => { calls++; return Task.FromResult(true); });
        recovered.Submit(Wire(1, "playing", "s3"));
        await recovered.Idle();
        Assert.True(!recovered.Held && calls == 4 && journal.Read(scope).Status == "missing");
    }

    [Fact]
    public async Task HeldReporterResendsOnlyTheNewestReport()
    {
        var journal = new Journal(dir);
        var scope = new ProgressScope("a", "home", "retry");
        var sent = new List<long>();
        var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var pump = new VodProgress(journal, scope, async (value, _) =>
        {
            sent.Add(value.Report);
            if (sent.Count == 1) throw new HttpRequestException(HttpRequestError.NameResolutionError);
            if (sent.Count == 2) { entered.SetResult(); await release.Task; }
            return true;
        }, _ => TimeSpan.FromMilliseconds(1));
        pump.Submit(Wire(1, "playing"));
        await entered.Task;
        // Reports 2 and 3 arrive while report 1 is being resent; only the newest follows it.
        pump.Submit(Wire(2, "playing"));
        pump.Submit(Wire(3, "paused"));
        release.SetResult();
        await pump.RetryFinished();
        // Report 1 is sent twice, failing first and then resent, followed by only the newest of 2
        // and 3.
        Assert.Equal([1L, 1L, 3L], sent);
        Assert.True(!pump.Held && journal.Read(scope).Status == "missing");
    }
}
