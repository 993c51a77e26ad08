/*
 * Exposes one fixed anonymous object that lists directly playable audio codecs, software-decoded
 * codecs with their engine, and the supported HDR formats.
 */
namespace Norrevel.Windows.Dev;

/// Playback capabilities of this client: audio codecs, audio decoded in software and HDR formats.
internal static class ClientProfile
{
  internal static object Vod { get; } = new
  {
    audio_codecs = new[] { "aac", "mp3", "ac3", "eac3", "flac", "vorbis", "opus", "pcm_s16le" },
    software_audio = new { engine = "ffmpeg", codecs = new[] { "dts", "truehd", "ac3", "eac3", "flac", "opus", "vorbis", "mp3", "aac", "alac", "pcm_s24le", "mp2" } },
    hdr = new { hdr10 = true, hdr10_plus = true, dolby_vision = true, hlg = true }
  };
}
