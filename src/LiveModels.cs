/*
 * The live TV data: a channel with its logo, group and its own current programmes, and one guide
 * programme. LiveWire reads both from the server's schedule JSON and picks the programmes a
 * channel shows: the guide's rows for that channel, or the channel's own list when the guide has
 * none for it.
 */
using System.Globalization;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal sealed record LiveProgram(long ChannelId, string Title, DateTimeOffset Start, DateTimeOffset End);

internal sealed record LiveChannel(long Id, string Name, string? Logo, string Group, LiveProgram[] Programs);

internal static class LiveWire
{
    /// <summary>
    /// The guide wins: any guide row for the channel replaces the channel's own programmes, which
    /// are used only when the guide names none for it. Rows come back in start order.
    /// </summary>
    internal static IEnumerable<LiveProgram> Guide(LiveChannel channel, LiveProgram[] guide)
    {
        LiveProgram[] own = [.. guide.Where(x => x.ChannelId == channel.Id).OrderBy(x => x.Start)];
        return own.Length > 0 ? own : channel.Programs.OrderBy(x => x.Start);
    }

    /// <summary>
    /// {"channels":[{"id","name","logo","group","programs":[{"title","start","end"}]}]}. Channels
    /// without a positive id or a name are skipped; a missing group reads as "기타".
    /// </summary>
    internal static LiveChannel[] Channels(JsonElement root)
    {
        if (!root.TryGetProperty("channels", out JsonElement list) || list.ValueKind != JsonValueKind.Array) return [];
        List<LiveChannel> channels = [];
        foreach (JsonElement item in list.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("id", out JsonElement id) || !id.TryGetInt64(out long value) || value <= 0) continue;
            string? name = Text(item, "name");
            if (string.IsNullOrWhiteSpace(name)) continue;
            channels.Add(new(value, name, Text(item, "logo"), Text(item, "group") is { Length: > 0 } group ? group : "기타",
                item.TryGetProperty("programs", out JsonElement programs) ? Programs(programs, value) : []));
        }
        return [.. channels];
    }

    /// <summary>
    /// {"programs":[{"channel_id","title","start","end"}]}. Rows without a parsable start and a
    /// later end are skipped.
    /// </summary>
    internal static LiveProgram[] Programs(JsonElement root) =>
        root.TryGetProperty("programs", out JsonElement list) ? Programs(list, null) : [];

    private static LiveProgram[] Programs(JsonElement list, long? channel)
    {
        if (list.ValueKind != JsonValueKind.Array) return [];
        List<LiveProgram> programs = [];
        foreach (JsonElement item in list.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            long id = channel ?? (item.TryGetProperty("channel_id", out JsonElement value) && value.TryGetInt64(out long parsed) ? parsed : 0);
            if (id <= 0 || !Time(item, "start", out DateTimeOffset start) || !Time(item, "end", out DateTimeOffset end) || end <= start) continue;
            programs.Add(new(id, Text(item, "title") ?? "", start, end));
        }
        return [.. programs];
    }

    /// <summary>
    /// The zone the guide's clock is shown in; "Asia/Seoul" when the server names none.
    /// </summary>
    internal static string Zone(JsonElement root) => Text(root, "time_zone") is { Length: > 0 } zone ? zone : "Asia/Seoul";

    private static string? Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static bool Time(JsonElement item, string name, out DateTimeOffset value)
    {
        value = default;
        return Text(item, name) is { } text && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out value);
    }
}
