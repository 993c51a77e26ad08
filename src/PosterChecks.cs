/*
 * Exercises the poster byte cache in two ways: fast in-process checks with fake loaders and a fake
 * HTTP handler, and a timed sample against a real saved account. Core drives PosterCache through
 * shared downloads, cancellation, clearing, a size budget and per-view keys, and appends each
 * check's name once it passes. Images stands in for the network so the keyed HTTP overload of Get
 * can be counted without leaving the process. Sample reads the saved login, finds one local and
 * one remote library, and downloads posters twice through a fresh cache. It writes a JSON report
 * to the given path whether it succeeds or fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Norrevel.Windows.Dev;

static class PosterChecks
{
    /// <summary>
    /// Base64 text decoded once when the class is initialised; the same array is the body of every
    /// fake image response built by Images.
    /// </summary>
    internal static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAA4QAAAVGCAIAAABJ3OLpAAAZLElEQVR4nO3WMQ0AMAzAsGIamdEo/2swcsySAeTMnLsAAJCYvAAAgG+ZUQAAMmYU" +
        "AICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYU" +
        "AICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYU" +
        "AICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYU" +
        "AICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYU" +
        "AICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYU" +
        "AICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYU" +
        "AICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYU" +
        "AICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYU" +
        "AICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYU" +
        "AICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYU" +
        "AICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYU" +
        "AICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYU" +
        "AICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYU" +
        "AICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYUAICMGQUAIGNGAQDImFEAADJmFACAjBkFACBjRgEAyJhRAAAyZhQAgIwZBQAgY0YBAMiYUQAAMmYU" +
        "AICMGQUAIGNGAQDIPNZNX+AOdXnqAAAAAElFTkSuQmCC"); 
    /// <summary>
    /// Runs the cache checks in order and appends each passed check's name to checks. The first
    /// failure throws InvalidDataException carrying that check's name, so checks then lists only
    /// the checks before it.
    /// </summary>
    internal static async Task Core(List<string> checks)
    {
        // Throws before adding, so a name in checks always means its condition held.
        void ok(bool value, string name) { if (!value) throw new InvalidDataException(name); checks.Add(name); }
        var cache = new PosterCache();
        // RunContinuationsAsynchronously keeps SetResult below from running the waiting consumers
        // inline on this method's own stack.
        var source = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var calls = 0;
        // Counts every time the cache invokes the loader, then waits on the shared source while
        // still honouring the token the cache passes in.
        async Task<byte[]> Load(CancellationToken ct)
        { Interlocked.Increment(ref calls); return await source.Task.WaitAsync(ct); }
        using var firstCancel = new CancellationTokenSource();
        // Two consumers ask for the same key before any bytes exist, and only the first can be
        // cancelled.
        var first = cache.Get("same", Load, firstCancel.Token);
        var second = cache.Get("same", Load, CancellationToken.None);
        firstCancel.Cancel();
        // If first completes instead of throwing OperationCanceledException, the bare
        // InvalidDataException is not caught and Core fails.
        try { await first; throw new InvalidDataException(); } catch (OperationCanceledException) { }
        source.SetResult(new byte[20]);
        // second still completes after first was cancelled, which requires the shared download to
        // survive one consumer leaving.
        await second;
        ok(calls == 1, "duplicate-consumers-share-download-and-one-cancel-keeps-other");
        // This loader throws if it is ever called, so the await only succeeds when the bytes
        // already stored for "same" are returned.
        await cache.Get("same", _ => throw new InvalidDataException(), CancellationToken.None);
        ok(calls == 1, "completed-byte-cache-makes-no-new-download");

        var stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Never finishes by itself; it ends only when its token is cancelled, and finally signals
        // stopped either way, proving the cache really cancelled the loader's token.
        async Task<byte[]> Stop(CancellationToken ct)
        { try { await Task.Delay(Timeout.Infinite, ct); return null; } finally { stopped.TrySetResult(true); } }
        using var lastCancel = new CancellationTokenSource();
        var cancelled = cache.Get("cancel", Stop, lastCancel.Token);
        // With no other waiter on "cancel", cancelling the only consumer is expected to cancel the
        // underlying load as well.
        lastCancel.Cancel();
        try { await cancelled; } catch (OperationCanceledException) { }
        // Throws TimeoutException and fails Core if the loader's token was not cancelled within
        // two seconds.
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(2));
        // A new request for the same key must start a fresh load instead of reusing the cancelled
        // one; the one-byte result proves the new loader ran.
        var retry = await cache.Get("cancel", _ => Task.FromResult(new byte[] { 1 }), CancellationToken.None);
        ok(retry != null && retry.Length == 1, "last-waiter-cancels-work-and-fresh-request-can-retry");

        var delayed = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        Task<byte[]> Delayed(CancellationToken _) => delayed.Task;
        // The load is still pending while Clear runs, modelling a poster request that is in flight
        // at logout.
        var oldWork = cache.Get("old", Delayed, CancellationToken.None);
        cache.Clear();
        delayed.SetResult(new byte[] { 2 });
        // The caller still receives the late bytes, but the check below requires that they were
        // not stored after Clear.
        await oldWork;
        ok(cache.Size.Bytes == 0 && cache.Size.Entries == 0, "logout-clear-rejects-late-cache-repopulation");
        // The loader returns an already cancelled task while the caller's token is never
        // cancelled, the same shape as a transport timeout surfacing as a cancellation.
        try { await cache.Get("timeout", _ => Task.FromCanceled<byte[]>(new CancellationToken(true)), CancellationToken.None); }
        catch (OperationCanceledException) { }
        // The same key must load again afterwards, so a cancelled result must not stay cached.
        var retryAfterTimeout = await cache.Get("timeout", _ => Task.FromResult(new byte[] { 3 }), CancellationToken.None);
        ok(retryAfterTimeout != null && retryAfterTimeout.Length == 1, "transport-cancellation-does-not-poison-cache");

        // Budget of 256 bytes and 2 entries, so at most two 128-byte posters fit.
        var bounded = new PosterCache(budget: 256, maxEntries: 2);
        // Adding a, b and c in order: after c the cache would hold 384 bytes in 3 entries, so one
        // entry must go, and a is the least recently used.
        foreach (var name in new[] { "a", "b", "c" })
            await bounded.Get(name, _ => Task.FromResult(new byte[128]), CancellationToken.None);
        var evicted = false;
        Task<byte[]> EvictionCheck(CancellationToken _) { evicted = true; return Task.FromResult(new byte[128]); }
        // EvictionCheck runs only if a was dropped; storing a again then pushes out b, leaving c
        // and a.
        await bounded.Get("a", EvictionCheck, CancellationToken.None);
        // Passes with 2 entries of 128 bytes, 256 bytes in total, and a reloaded.
        ok(evicted && bounded.Size.Bytes == 256 && bounded.Size.Entries == 2, "memory-budget-and-LRU-eviction");

        using var images = new Images();
        // Every request made through http is answered by images, so the fixture host is never
        // contacted.
        using var http = new HttpClient(images);
        var scoped = new PosterCache();
        var origin = new Uri("https://fixture.invalid/");
        const string image = "/media-assets/image?src=poster";
        // Same image path for views 1, 2 and 1 again: view 2 must download separately, and the
        // repeat for view 1 must come from the cache, giving two requests.
        await scoped.Get(http, origin, 1, image, CancellationToken.None);
        await scoped.Get(http, origin, 2, image, CancellationToken.None);
        await scoped.Get(http, origin, 1, image, CancellationToken.None);
        ok(images.Requests == 2, "same-image-stays-isolated-between-View-scopes");
    }

    /// <summary>
    /// Fake message handler that answers every request with the Png bytes after a 45 ms delay. It
    /// counts total requests, requests per path and query, requests currently in flight and the
    /// peak of in-flight requests.
    /// </summary>
    internal sealed class Images : HttpMessageHandler
    {
        /// <summary>
        /// Keyed by path plus query without the host, for example "/media-assets/image?src=poster",
        /// so the same image requested under different origins shares one counter.
        /// </summary>
        internal readonly ConcurrentDictionary<string, int> Counts = new();
        internal int Requests;
        internal int Active;
        internal int Maximum;
        /// <summary>
        /// Records the request in the counters, waits 45 ms so concurrent requests overlap, then
        /// returns a new 200 response with PNG content; Active is decremented in finally even when
        /// the delay is cancelled.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellation)
        {
            Interlocked.Increment(ref Requests);
            Counts.AddOrUpdate(
                request.RequestUri.AbsolutePath + request.RequestUri.Query, 1, (_, n) => n + 1);
            // Increment returns the new count, which becomes the candidate for the peak.
            var active = Interlocked.Increment(ref Active);
            for (var peak = Volatile.Read(ref Maximum); active > peak && Interlocked.CompareExchange(ref Maximum, active, peak) != peak; peak = Volatile.Read(ref Maximum)) { }
            try
            {
                // Cancellation ends the wait with OperationCanceledException instead of a
                // response, and finally still lowers Active.
                await Task.Delay(45, cancellation);
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new ByteArrayContent(Png)
                    {
                        Headers = { ContentType = new MediaTypeHeaderValue("image/png") }
                    }
                };
            }
            finally { Interlocked.Decrement(ref Active); }
        }
    }

    /// <summary>
    /// Times real poster downloads for the saved account, once for the first local and once for the
    /// first remote TV or movie library, and writes a JSON report to path. Any exception produces a
    /// failure report naming the last stage reached and sets the process exit code to 1.
    /// </summary>
    internal static async Task Sample(string path)
    {
        // Updated before each phase, so the failure report names the phase that threw;
        // "saved-session" covers reading the profile and login.
        var stage = "saved-session";
        // Filled per source, so a failure in the remote pass still reports the finished local
        // sample.
        var results = new List<object>();
        try
        {
            // One 50-second budget for the whole sample, passed to every request, on top of each
            // client's own 15-second timeout.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(50));
            var ct = timeout.Token;
            // Trimmed to drop surrounding whitespace such as a trailing newline before it is used
            // for the login store and the X-Device-Id header.
            var device = File.ReadAllText(
                Path.Combine(DevProfile.Root, "device-id.txt")).Trim();
            var saved = SecureLoginStore.Read(DevProfile.Root, device);
            if (saved?.Token == null) throw new InvalidOperationException();
            var endpoint = new Uri(saved.Server);
            // Only an https server address without user info in the URI is accepted; anything else
            // stops the sample with InvalidDataException.
            if (endpoint.Scheme != "https" || endpoint.UserInfo.Length > 0)
                throw new InvalidDataException();

            // Builds every client used here, including peer clients created through
            // SourceAccess.Open, with the same fixed headers and a bearer token.
            HttpClient NewClient(Uri baseAddress, string token)
            {
                // With redirects off, a 3xx response reaches EnsureSuccessStatusCode and throws
                // instead of being followed; with cookies off, requests carry only the headers set
                // below.
                var handler = new HttpClientHandler
                { AllowAutoRedirect = false, UseCookies = false };
                var client = new HttpClient(handler) { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(15) };
                client.DefaultRequestHeaders.TryAddWithoutValidation(
                    "User-Agent", AppUpdate.UserAgent);
                client.DefaultRequestHeaders.TryAddWithoutValidation("X-Norrevel-Client", "windows");
                client.DefaultRequestHeaders.TryAddWithoutValidation("X-Device-Id", device);
                client.DefaultRequestHeaders.TryAddWithoutValidation(
                    "X-Client-Platform", "general");
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    "Bearer", token);
                return client;
            }
            using var main = NewClient(endpoint, saved.Token);
            stage = "catalogue";
            using var catalogueResponse = await main.GetAsync("libraries/federated", ct);
            catalogueResponse.EnsureSuccessStatusCode();
            var body = await catalogueResponse.Content.ReadAsStringAsync(ct);
            using var catalogue = JsonDocument.Parse(body);
            // First pass looks for a local library, second for a remote one.
            foreach (var remote in new[] { false, true })
            {
                // A server counts as remote only when it has a "remote" property that is JSON
                // true; a server with remote false is used in the local pass, and one without the
                // property is used in neither pass.
                var first = catalogue.RootElement.GetProperty("servers").EnumerateArray()
                    .Where(x => x.TryGetProperty("remote", out var y) &&
                        y.ValueKind == JsonValueKind.True == remote)
                    .SelectMany(s => s.GetProperty("libraries").EnumerateArray()
                        .Where(v => CatalogRules.String(v, "type") is "tv" or "movie")
                        .Select(v => (s, v))).Take(1).ToArray();
                // No matching library for this pass skips it, so the report may hold zero, one or
                // two samples.
                if (first.Length == 0) continue;
                var (server, library) = first[0];
                var view = CatalogRules.Number(library, "id").Value;
                var kind = CatalogRules.String(library, "type");
                // Only remote passes get a child client; it is disposed in finally, while main
                // stays open for the next pass.
                HttpClient child = null;
                try
                {
                    var request = main;
                    if (remote)
                    {
                        stage = "scoped-peer";
                        // server_uuid falls back to "peer" when the server entry has none.
                        var row = new LibraryRow(
                            "sample", "sample", kind, view,
                            CatalogRules.Number(server, "server_id"),
                            CatalogRules.String(server, "server_uuid") ?? "peer",
                            CatalogRules.String(server, "base_url"), false);
                        // The peer client replaces main for the list and image requests, so their
                        // relative paths resolve against the peer's base address.
                        child = await SourceAccess.Open(main, row, false, (u, t) => NewClient(u, t), ct);
                        request = child;
                    }
                    stage = "list";
                    // For view 12 of kind "tv" this requests
                    // "libraries/12/shows?sort=added&sort_dir=desc"; any other kind, here "movie",
                    // uses "movies".
                    using var listResponse = await request.GetAsync(
                        "libraries/" + view + "/" + (kind == "tv" ? "shows" : "movies") +
                        "?sort=added&sort_dir=desc", ct);
                    listResponse.EnsureSuccessStatusCode();
                    body = await listResponse.Content.ReadAsStringAsync(ct);
                    using var list = JsonDocument.Parse(body);
                    // The list response must be a JSON array; only thumb_url values that ImageUri
                    // accepts against the request base are kept, and Distinct runs before Take so
                    // duplicates do not use up the eight slots.
                    var urls = list.RootElement.EnumerateArray()
                        .Select(x => CatalogRules.String(x, "thumb_url"))
                        .Where(x => CatalogRules.ImageUri(request.BaseAddress, x) != null)
                        .Distinct().Take(8).ToArray();
                    stage = "image-download";
                    // A fresh cache per source so the first round starts empty and measures real
                    // downloads.
                    var cache = new PosterCache();
                    var downloads = 0;
                    var watch = Stopwatch.StartNew();
                    // Every Get starts before any is awaited, so downloads run concurrently; the
                    // key joins base address, view and raw URL with newlines, and the second round
                    // builds identical keys so it can hit the cache.
                    var images = await Task.WhenAll(urls.Select(raw => cache.Get(
                        request.BaseAddress.AbsoluteUri + "\n" + view + "\n" + raw,
                        ct2 =>
                        {
                            // Interlocked because loaders for different posters may run at the
                            // same time.
                            Interlocked.Increment(ref downloads);
                            return PosterTransport.Read(
                                request, request.BaseAddress,
                                CatalogRules.ImageUri(request.BaseAddress, raw), ct2);
                        }, ct)));
                    watch.Stop();
                    var cold = watch.Elapsed.TotalMilliseconds;
                    // Snapshot of loader calls after the cold round; the revisit count is the
                    // difference, expected to be 0 when every poster came from memory.
                    var before = downloads;
                    watch.Restart();
                    // Same keys as the cold round; the returned bytes are discarded because only
                    // the elapsed time matters.
                    await Task.WhenAll(urls.Select(raw => cache.Get(
                        request.BaseAddress.AbsoluteUri + "\n" + view + "\n" + raw,
                        ct2 =>
                        {
                            Interlocked.Increment(ref downloads);
                            return PosterTransport.Read(
                                request, request.BaseAddress,
                                CatalogRules.ImageUri(request.BaseAddress, raw), ct2);
                        }, ct)));
                    watch.Stop();
                    // downloaded counts non-empty results and encoded_bytes treats a null result
                    // as 0; cold time is rounded to 0.1 ms and revisit time to 0.001 ms.
                    results.Add(new
                    {
                        source = remote ? "remote" : "local", images = urls.Length,
                        downloaded = images.Count(x => x != null && x.Length > 0),
                        encoded_bytes = images.Sum(x => x?.Length ?? 0),
                        cold_download_ms = Math.Round(cold, 1),
                        memory_revisit_ms = Math.Round(watch.Elapsed.TotalMilliseconds, 3),
                        first_image_downloads = before,
                        revisit_image_downloads = downloads - before
                    });
                }
                finally { child?.Dispose(); }
            }
            // success is true only if at least one source produced a sample; the file is
            // overwritten and ends with a newline.
            File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                performed_by = "Codex", success = results.Count > 0, samples = results,
                scope = "bounded real-account image download/cache timing only; no raw response, URLs, credentials, pixels or physical input saved",
                profile_changed = false, server_configuration_changed = false
            }) + "\n");
        }
        catch (Exception error)
        {
            // A non-zero exit code lets a calling script see the failure; the report carries only
            // the stage and the exception type name, not its message.
            Environment.ExitCode = 1;
            File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                performed_by = "Codex", success = false, stage, failure_type = error.GetType().Name,
                completed_sources = results, credentials_printed = false,
                profile_changed = false
            }) + "\n");
        }
    }
}
