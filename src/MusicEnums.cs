/*
 * The small value kinds the music code shares: search kinds (in request order), saved-item kinds,
 * the outcome of a favourites call, playback failure kinds, the load state of lyrics and the
 * repeat modes of a snapshot.
 */
namespace Norrevel.Windows.Dev;

/// <summary>Build and Best walk the kinds in this order, and ties keep the earlier kind.</summary>
internal enum MusicSearchKind { Track, Artist, Album }

internal enum MusicSavedKind { Album = 0, Artist = 1 }

internal enum MusicSavedResult { Done, Missing, Full, Failed }

internal enum MusicFailure { StreamLimit, Connection, Skip, Failed }

internal enum MusicLyricsLoad { Loading, Missing, Failed, Ready }

/// <summary>MusicSnapshot.Repeat is an int: 0 off, 1 the whole queue, 2 one track.</summary>
internal static class MusicRepeat
{
    internal const int Off = 0, All = 1, One = 2;
}
