namespace Norrevel.Windows.Dev;

// 한 트랙의 액션 묶음 — 오른쪽 사이드와 페이지가 공유한다.
internal sealed record MusicControls(
    Func<Task> Toggle, Func<Task> Previous, Func<Task> Next,
    Func<double, Task> Seek, Func<bool, Task> Shuffle,
    Func<Task> Repeat, Func<int, Task> Select);
