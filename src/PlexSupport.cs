/*
 * Immutable records carry season, episode, playable-version and grouped metadata data for detail
 * screens; episodes derive a new-episode flag, and episode and version rows return their title or
 * label as their text.
 */
using System;
using System.Text.RegularExpressions;

namespace Norrevel.Windows.Dev
{
    internal sealed record SeasonRow(long Id, string Title, long? Count, long? Number = null);

    internal sealed record PlaybackMarker(string Type, double Start, double End);

    internal sealed record EpisodeRow(long Id, string Title, string Summary, string Caption, CardRow Art, long Number = 0, double Duration = 0, double Progress = 0, bool Completed = false, PlaybackMarker[] Markers = null, string Released = null, bool? NewFlag = null, bool HistoryKnown = false)
    {
        /// <summary>
        /// An explicit NewFlag always wins; otherwise the episode is new only when history is
        /// known, Progress is zero or less, it isn't completed and EpisodeFreshness.Recent accepts
        /// Released.
        /// </summary>
        internal bool NewEpisode => NewFlag ?? (HistoryKnown && Progress <= 0 && !Completed && EpisodeFreshness.Recent(Released));
        public override string ToString() => Title;
    }

    internal sealed record VersionRow(long PartId, string Label, long MetadataId = 0)
    {
        public override string ToString() => Label;
    }

    internal sealed record MetadataItem(string Title, string Subtitle, string Image, string Action = null, string Value = null, string Group = "");

    internal sealed record MetadataSection(string Label, string Presentation, MetadataItem[] Items);
}
