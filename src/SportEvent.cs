/*
 * A scheduled sports event. OnAir holds from Start up to, but not including, End, checked against
 * the current UTC time.
 */
namespace Norrevel.Windows.Dev;
using System.Text.Json;

internal sealed record SportEvent(string Id, string Title, string League, string? Poster,
    DateTimeOffset Start, DateTimeOffset End, string Status, long? ChannelId, string? ChannelName) {
    internal bool OnAir => Start <= DateTimeOffset.UtcNow && End > DateTimeOffset.UtcNow;

    public override string ToString() => Title;
}
