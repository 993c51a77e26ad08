/*
 * Writes each progress snapshot to a journal before sending it, and clears the journal entry once
 * the send succeeds. When a journal write or a send fails, the instance becomes held. While held,
 * new snapshots overwrite the journaled entry instead of being sent, and a background loop resends
 * the latest one with backoff after transport errors. Submit, Drain and RetryLoop share state
 * under gate, only one Drain runs at a time, and Finish waits for both loops to settle.
 */
namespace Norrevel.Windows.Dev;

internal sealed class VodProgress
{
    private readonly Journal journal;
    private readonly ProgressScope scope;
    private readonly Func<Snapshot, CancellationToken, Task<bool>> send;
    private readonly Func<int, TimeSpan> retryDelay;
    /// <summary>
    /// Only Finish cancels this, after its timeout. Cancelling it aborts in-flight sends and ends
    /// the retry loop.
    /// </summary>
    private readonly CancellationTokenSource transport = new();
    private readonly object gate = new();
    private Entry? entry;
    private Snapshot? pending;
    /// <summary>
    /// Links to the retry loop's current delay, so Submit can cancel it and retry early.
    /// </summary>
    private CancellationTokenSource? wake;
    private bool retryNow;
    private Task drain = Task.CompletedTask;
    private Task retry = Task.CompletedTask;
    private bool running;
    private bool terminal;
    private bool held;
    private bool retrying;
    private long revision;
    internal Action? Changed;
    internal bool Held { get { lock (gate) return held; } }

    internal VodProgress(Journal journal, ProgressScope scope, Func<Snapshot, CancellationToken, Task<bool>> send, Func<int, TimeSpan>? retryDelay = null)
    {
        // The default delay starts at 10 seconds and doubles per attempt up to a cap of 60.
        // Attempts 0, 1 and 2 wait 10, 20 and 40 seconds, and attempt 3 or later waits 60.
        this.retryDelay = retryDelay ?? (attempt => TimeSpan.FromSeconds(Math.Min(60, 10 << Math.Min(attempt, 3))));
        this.journal = journal;
        this.scope = scope;
        this.send = send;
        // An entry left in the journal resumes here, held if the journal says so, and its revision
        // becomes the base for the next write.
        var loaded = journal.Read(scope);
        held = loaded.MustHold;
        entry = loaded.Entry;
        revision = entry?.Revision ?? 0;
    }

    internal void Submit(Snapshot value, bool sendNow = false)
    {
        value.Validate();
        lock (gate)
        {
            // After a stopped or completed_candidate snapshot, only further terminal snapshots are
            // accepted.
            if (terminal && value.State is not ("stopped" or "completed_candidate")) return;
            if (value.State is "stopped" or "completed_candidate") terminal = true;
            // A held entry from another session is superseded so this session starts fresh. If
            // superseding fails, the instance stays held on the old entry.
            if (held && (entry is null || entry.Latest.Session != value.Session))
            {
                try
                {
                    journal.Supersede(scope, entry);
                    entry = null;
                    revision = 0;
                    held = false;
                }
                catch { }
            }
            pending = value;
            retryNow |= sendNow;
            // While held, nothing is sent from here: the snapshot is merged into the journal. A
            // terminal or sendNow snapshot cuts the retry loop's delay short.
            if (held) { SaveHeld(); if (terminal || (sendNow && wake is not null)) { retryNow = false; wake?.Cancel(); } return; }
            if (running) return;
            running = true;
            drain = Drain();
        }
    }

    /// <summary>
    /// Moves the held entry to the next revision with the pending snapshot as its latest. If the
    /// write throws, pending stays queued.
    /// </summary>
    private void SaveHeld()
    {
        if (entry is null || pending is null) return;
        try
        {
            var next = entry with { Revision = revision + 1, Latest = pending };
            journal.WriteAhead(next, revision, null);
            entry = next;
            revision = next.Revision;
            pending = null;
        }
        catch { held = true; }
    }

    private async Task Drain()
    {
        // Yields so the loop goes on asynchronously instead of running inside the caller's lock.
        await Task.Yield();
        while (true)
        {
            Snapshot value;
            Entry writing;
            lock (gate)
            {
                if (held || pending is null) { running = false; return; }
                value = pending;
                pending = null;
                retryNow = false;
                // Unresolved keeps the earlier entry's value while one is still journaled, and
                // otherwise takes this snapshot.
                writing = new Entry(1, revision + 1, scope, entry?.Unresolved ?? value, value);
                try
                {
                    // The write comes before the send so the snapshot survives a crash during the
                    // send. A failed write holds the instance and stops the loop.
                    journal.WriteAhead(writing, revision, null);
                    entry = writing;
                    revision = writing.Revision;
                }
                catch
                {
                    held = true; running = false; pending = value;
                    Changed?.Invoke(); return;
                }
            }

            bool success = false, threw = false;
            try { success = await send(value, transport.Token); }
            catch { threw = true; }

            lock (gate)
            {
                if (success)
                {
                    try { journal.Acknowledge(scope, writing); entry = null; revision = 0; }
                    catch { held = true; }
                }
                else
                {
                    held = true;
                    // Only a thrown, non-final send starts the retry loop. A false result or a
                    // final snapshot just stays held in the journal.
                    if (threw && !IsFinal(value) && !transport.IsCancellationRequested && !retrying)
                    {
                        retrying = true;
                        retry = RetryLoop();
                    }
                }
                // Snapshots submitted during the send are journaled before the loop stops.
                if (held) { SaveHeld(); running = false; Changed?.Invoke(); return; }
            }
        }
    }

    private static bool IsFinal(Snapshot value) => value.State is "stopped" or "completed_candidate";

    private async Task RetryLoop()
    {
        await Task.Yield();
        int attempt = 0;
        var skipDelay = false;
        while (true)
        {
            CancellationTokenSource? waiter = null;
            lock (gate)
            {
                if (!held || entry is null || transport.IsCancellationRequested) { retrying = false; return; }
                // No delay is used for an immediate resend, after terminal input, or when Submit
                // asked to send now.
                if (!skipDelay && !terminal && !retryNow)
                    waiter = wake = CancellationTokenSource.CreateLinkedTokenSource(transport.Token);
                retryNow = false;
            }

            skipDelay = false;
            if (waiter is not null)
            {
                try { await Task.Delay(retryDelay(attempt), waiter.Token); }
                catch (OperationCanceledException) { }
                lock (gate) wake = null;
                waiter.Dispose();
            }
            Snapshot value;
            lock (gate)
            {
                if (!held || entry is null || transport.IsCancellationRequested) { retrying = false; return; }
                value = entry.Latest;
            }
            bool success = false, threw = false;
            try { success = await send(value, transport.Token); }
            catch { threw = true; }
            lock (gate)
            {
                if (!held || entry is null || transport.IsCancellationRequested) { retrying = false; return; }
                // The entry changed during the send, so the newer latest snapshot is sent at once
                // with the attempt count reset.
                if (success && entry.Latest != value)
                {
                    attempt = 0;
                    skipDelay = true;
                    continue;
                }
                if (success)
                    try
                    {
                        journal.Acknowledge(scope, entry);
                        entry = null;
                        revision = 0;
                        held = false;
                    }
                    catch { }
                // The loop ends after a success, a refusal or a final snapshot. Only thrown,
                // non-final sends back off and try again.
                if (success || !threw || IsFinal(value)) { retrying = false; Changed?.Invoke(); return; }
                attempt++;
            }
        }
    }

    internal Task RetryFinished() { lock (gate) return retry; }

    /// <summary>
    /// Reads drain before awaiting it, so any retry that drain starts is then picked up through
    /// RetryFinished.
    /// </summary>
    private async Task Settled()
    {
        Task first;
        lock (gate) first = drain;
        await first;
        await RetryFinished();
    }
    /// <summary>
    /// Waits up to 8 seconds for sending to settle. After that it cancels transport and allows one
    /// more second, swallowing any error.
    /// </summary>
    internal async Task Finish(Snapshot final)
    {
        Submit(final);
        var wait = Settled();
        try { await wait.WaitAsync(TimeSpan.FromSeconds(8)); }
        catch (TimeoutException) { transport.Cancel(); try { await wait.WaitAsync(TimeSpan.FromSeconds(1)); } catch { } }
    }

    internal async Task Idle() { Task wait; lock (gate) wait = drain; await wait; }
}
