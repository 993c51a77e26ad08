/*
 * Immutable player state: current item, HTTP client, playback flags and position, error, quality,
 * queue with index, shuffle and repeat.
 */
namespace Norrevel.Windows.Dev;

internal sealed record MusicSnapshot(MusicQueueItem? Item, System.Net.Http.HttpClient? Node,
	bool Playing, bool Busy, double Position, double Duration,
	bool HasPrevious, bool HasNext, string? Error, string? Quality,
	System.Collections.Generic.IReadOnlyList<MusicQueueItem> Queue, int Index,
	bool Shuffle, int Repeat);
