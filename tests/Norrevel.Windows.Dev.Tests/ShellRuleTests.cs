/*
 * Pins rules inside Shell: sign-in address parsing, the PIN format, how spoiler vault cards build
 * their year caption and date, and how one library's full-text search turns failures into empty
 * results. Private members are reached by reflection. The search test builds a Shell without
 * running its constructor and fills in only the per-server slot map.
 */
using System.Reflection;
using System.Text.Json;
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class ShellRuleTests
{
    static Uri Endpoint(string raw)
    {
        // Invoke wraps exceptions in TargetInvocationException; rethrowing the inner one lets
        // Assert.Throws see the InvalidDataException itself.
        try { return (Uri)typeof(Shell).GetMethod("Endpoint", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [raw])!; }
        catch (TargetInvocationException error) { throw error.InnerException!; }
    }

    [Fact]
    public void SignInTakesOnlyAServerRootOverHttpsOrLoopbackHttp()
    {
        // Surrounding spaces and extra trailing slashes are dropped, leaving the server root.
        Assert.Equal("https://media.example/", Endpoint(" https://media.example// ").AbsoluteUri);
        Assert.Equal("http://localhost:8080/", Endpoint("http://localhost:8080").AbsoluteUri);
        // Plain http off loopback, a path, user info and a query are each refused.
        foreach (var bad in new[] { "http://media.example", "https://media.example/app", "https://user@media.example", "https://media.example/?a=1" })
            Assert.Throws<InvalidDataException>(() => Endpoint(bad));
    }

    [Fact]
    public void PinIsExactlyFourAsciiDigits()
    {
        Assert.True(Shell.IsPin("0420"));
        // A letter, three or five digits, and non-ASCII digits all fail.
        Assert.All(new[] { "12a4", "123", "12345", "١٢٣٤" }, pin => Assert.False(Shell.IsPin(pin)));
    }

    [Fact]
    public void VaultCardsCaptionTheYearWithTheViewAndDateTheRelease()
    {
        var images = new ImageSession(null!, new Uri("https://fixture.invalid/"));
        var vault = new LibraryRow("spoiler/local/7", "방영 · 유모", "tv", 7, -1, "spoiler-local", null, true);
        using var document = JsonDocument.Parse("""[{"title":"A","year":987},{"title":"B","year":2024,"released_at":"2024-03-05"},{"title":"C"}]""");
        var items = document.RootElement.EnumerateArray().ToArray();
        // With the spoiler flag set, year 987 is captioned after the part of the view name that
        // follows the dot, as 유모 · 987, and the date is zero-padded to 0987.
        var (card, date, _) = Shell.VaultCard(items[0], images, vault, 3);
        Assert.Equal(("유모 · 987", "0987", 7L), (card.Year, date, card.ViewId));
        // A released_at value, when present, becomes the date.
        Assert.Equal("2024-03-05", Shell.VaultCard(items[1], images, vault, 3).Date);
        var bare = Shell.VaultCard(items[2], images, vault, 3);
        // Without a year the caption is the name alone and the date is empty.
        Assert.Equal(("유모", ""), (bare.Card.Year, bare.Date));
        // Outside the vault the caption is only the year.
        Assert.Equal("987", Shell.VaultCard(items[0], images, vault with { Spoiler = false }, 3).Card.Year);
    }

    sealed class Stalled : HttpMessageHandler
    {
        /// <summary>
        /// Never answers; it waits until its token is cancelled.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            await Task.Delay(Timeout.Infinite, cancellation);
            throw new InvalidOperationException();
        }
    }

    [Fact]
    public async Task FullTextSearchTreatsEveryFailureButItsOwnCancellationAsAnEmptyLibrary()
    {
        var shell = (Shell)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(Shell));
        typeof(Shell).GetField("searchServerSlots", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(shell, new Dictionary<Uri, SemaphoreSlim>());
        // The 50 ms HttpClient timeout makes the stalled request fail on its own, apart from the
        // search's cancellation token.
        using var main = new HttpClient(new Stalled()) { BaseAddress = new Uri("https://media.example/"), Timeout = TimeSpan.FromMilliseconds(50) };
        using var lifetime = new CancellationTokenSource();
        var type = typeof(Shell).GetNestedType("ViewSearch", BindingFlags.NonPublic)!;
        var search = Activator.CreateInstance(type)!;
        foreach (var (name, value) in new (string, object)[] { ("owner", shell), ("main", main), ("query", "달"), ("cancellation", lifetime.Token) })
            type.GetField(name)!.SetValue(search, value);
        async Task<(int, SearchTitle[], ImageSession, bool)> Search(LibraryRow view) =>
            await (Task<(int, SearchTitle[], ImageSession, bool)>)type.GetMethod("SearchView", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(search, [view, 1])!;
        var library = new LibraryRow("main/1", "영화", "movie", 1, null, "main");
        // A library that times out, and a peer whose address the source rejects, come back empty.
        var timedOut = await Search(library);
        Assert.True(timedOut.Item4 && timedOut.Item2.Length == 0 && timedOut.Item1 == 1);
        // A peer whose address is plain http off loopback also comes back flagged in the fourth
        // item.
        Assert.True((await Search(library with { Peer = 3, BaseUrl = "http://peer.example" })).Item4);
        // The search's own cancellation still ends it.
        lifetime.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Search(library));
    }
}
