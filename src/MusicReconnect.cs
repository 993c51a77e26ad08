/*
 * Holds the stopped track and its position, and returns that position once if the same track
 * reconnects within the window with nothing else playing.
 */
namespace Norrevel.Windows.Dev;

// 반쏠림 멎음에서 되살리던 자리 — 음악 표면의 것이다: 신호가
// 사라지면 그때 듣던 곡과 몇 ms 자리를 들고 있다가 10분 안에 들어온 연결이
// 그 곡이고 아무 재생도 없으면 그 자리에서 풀어 준다.
internal sealed class MusicReconnect(Func<long> nowMs) {
    internal const long WindowMs = 600_000; // 10분 — 잠든 노트북을 여는 시간까지

    // 멎은 시각은 ms 눈금으로 따로 찍는다 — 10분 창을 재생 자리에 거는 일이 없도록
    private sealed record Pending(MusicPart Track, long PositionMs, long StoppedAt);
    private Pending? pending;

    internal bool Waiting => pending is not null;

    internal void Stopped(MusicPart track, long positionMs) =>
        pending = new(track, Math.Max(0, positionMs), nowMs());

    internal void Clear() => pending = null;

    // 다시 연결: 다른 곡이거나 다른 재생이 있거나 10분을 넘겼으면 폐기
    internal long? Connected(MusicPart track, bool otherPlayback) {
        // Clears pending on every call, so a position is returned at most once. For a stop at
        // 1000, a reconnect still matches at 601000 but not at 601001.
        Pending? p = pending;
        pending = null;
        return p is null || track != p.Track || otherPlayback ||
               nowMs() > p.StoppedAt + WindowMs
            ? null : p.PositionMs;
    }
}
