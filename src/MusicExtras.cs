namespace Norrevel.Windows.Dev;

// 가사 검색·즐겨찾기·라디오·미터는 오른쪽 패널과 똑같이 쓰는 능력이다 —
// 미터는 모두가 가진 자리에서 돈다.
internal sealed record MusicExtras(
    Func<MusicQueueItem, HttpClient, Task<MusicLyricsResult>> Lyrics,
    Func<MusicQueueItem, bool> Favorite,
    Func<MusicQueueItem, Task<string>> ToggleFavorite,
    Func<MusicQueueItem, Task<string>> Radio,
    Action<bool> Metering);
