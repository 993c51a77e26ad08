/*
 * Immutable records holding what the artist, album and track detail pages show.
 */
namespace Norrevel.Windows.Dev;

/// <summary>
/// Who an artist is and which artists are similar — the artist detail
/// view's own fields.
/// </summary>
internal sealed record MusicArtistInfo(
    string Thumb,
    string Summary,
    IReadOnlyList<string> Countries,
    IReadOnlyList<string> Genres,
    int? AlbumCount,
    int? TrackCount,
    IReadOnlyList<MusicArtist> Similar)
{
    /// <summary>
    /// Joins only the parts that exist with " · ". Genres are capped at two, and null or zero
    /// counts drop out because a null compared with 0 is false. Countries [KR], genres [Pop, Rock,
    /// Jazz], AlbumCount 3 and no track count give "KR · Pop, Rock · 앨범 3".
    /// </summary>
    internal string Line
    {
        get
        {
            var parts = new[]
            {
                Countries.Count > 0 ? string.Join(", ", Countries) : null,
                Genres.Count > 0 ? string.Join(", ", Genres.Take(2)) : null,
                AlbumCount > 0 ? $"앨범 {AlbumCount}" : null,
                TrackCount > 0 ? $"곡 {TrackCount}" : null,
            };

            return string.Join(" · ", parts.Where(x => x != null));
        }
    }
}

/// <summary>
/// An album's details — summary, release, genres, the album artist and
/// whether it is a various-artists album.
/// </summary>
internal sealed record MusicAlbumInfo(
    string Summary,
    string Released,
    IReadOnlyList<string> Genres,
    long? ArtistId,
    string ArtistTitle,
    bool Various);

/// <summary>
/// The album and artist a track belongs to.
/// </summary>
internal sealed record MusicTrackContext(
    long AlbumId,
    string AlbumTitle,
    string Thumb,
    long? ArtistId,
    string Artist)
{
    /// <summary>
    /// Builds a new MusicAlbum on every read and passes null for the three positions this record
    /// has no value for.
    /// </summary>
    internal MusicAlbum Album => new(AlbumId, AlbumTitle, null, null, Thumb, ArtistId, Artist, null);
}
