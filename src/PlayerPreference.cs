/*
 * Holds the user's playback settings as an immutable record with defaults. Bounded returns a copy
 * with every numeric setting clamped, and the derived properties turn raw values into a music
 * output and a subtitle scale.
 */
namespace Norrevel.Windows.Dev;

/// <summary>
/// User player preferences: subtitles, seeking, playback, audio and music output.
/// Bounded clamps every numeric setting to its allowed range.
/// </summary>
internal sealed record PlayerPreference(
  int Size = 1, double Delay = 0, double Speed = 1,
  int SeekBack = 10, int SeekForward = 10, int NextCountdown = 10,
  bool AutoSkipIntro = false, bool AutoSkipCredits = false, bool StartFullscreen = false,
  bool HardwareDecoding = true, string SubtitleColor = "white",
  bool SubtitleBold = false, int SubtitleBackground = 0, int SubtitlePosition = 100,
  bool KeepAssStyle = true,
  bool Passthrough = false, bool Stereo = false, bool Normalize = false,
  int Volume = 100, int AudioDelay = 0,
  string MusicDevice = "", string MusicDeviceName = "", bool MusicBitPerfect = false)
{
  /// <summary>
  /// A null MusicDevice becomes an empty string.
  /// </summary>
  internal MusicOutput MusicOutput => new(MusicDevice ?? "", MusicBitPerfect);

  /// <summary>
  /// Size indexes this table, so Size 2 gives 1.25. Bounded keeps Size within the table's 0 to 3
  /// range.
  /// </summary>
  internal double SubtitleScale => new[] { 0.8, 1.0, 1.25, 1.5 }[Size];

  /// <summary>
  /// Clamping works on a with-copy and leaves this instance unchanged. For example, Speed 8 becomes
  /// 4 and SubtitlePosition 20 becomes 50.
  /// </summary>
  internal PlayerPreference Bounded() => this with
  {
    Size = Math.Clamp(Size, 0, 3),
    Delay = Math.Clamp(Delay, -600, 600),
    Speed = Math.Clamp(Speed, 0.25, 4),
    SeekBack = Math.Clamp(SeekBack, 1, 120),
    SeekForward = Math.Clamp(SeekForward, 1, 120),
    NextCountdown = Math.Clamp(NextCountdown, 0, 60),
    SubtitleBackground = Math.Clamp(SubtitleBackground, 0, 100),
    SubtitlePosition = Math.Clamp(SubtitlePosition, 50, 100),
    Volume = Math.Clamp(Volume, 0, 100),
    AudioDelay = Math.Clamp(AudioDelay, -2000, 2000)
  };
}
