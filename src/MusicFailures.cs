/*
 * Maps HTTP statuses and exceptions from music playback to a failure kind, and each kind to a
 * user-facing message.
 */
namespace Norrevel.Windows.Dev;

internal sealed partial class MusicHttpException: HttpRequestException {
    internal MusicHttpException(int status, bool ticketRequest) : base("HTTP " + status) {
        Status = status;
        TicketRequest = ticketRequest;
    }

    internal int Status { get; }
    internal bool TicketRequest { get; }
}

internal static class MusicFailures {
    internal const string StreamLimit = "다른 재생을 끝낸 뒤 다시 눌러 주세요.";
    internal const string Connection = "연결을 확인해 주세요.";
    internal const string Failed = "음악을 재생하지 못했습니다.";

    /// <summary>
    /// 403 means a stream limit and 404 or 410 skips the track. 502 to 504, or a transport error
    /// with no status, means a connection problem. Anything else is a plain failure.
    /// </summary>
    internal static MusicFailure Classify(int? status, bool transport) => status switch {
        403 => MusicFailure.StreamLimit,
        404 or 410 => MusicFailure.Skip,
        >= 502 and <= 504 => MusicFailure.Connection,
        null when transport => MusicFailure.Connection,
        _ => MusicFailure.Failed,
    };

    internal static MusicFailure Of(Exception error) => error switch {
        MusicHttpException http => Classify(http.Status, false),
        HttpRequestException or IOException or TaskCanceledException => MusicFailure.Connection,
        _ => MusicFailure.Failed,
    };

    /// <summary>
    /// Skip has no message of its own and gets the generic failure text.
    /// </summary>
    internal static string Message(MusicFailure failure) => failure switch {
        MusicFailure.Connection => Connection,
        MusicFailure.StreamLimit => StreamLimit,
        _ => Failed,
    };
}
