using System.Text.Json;
using Norrevel.Windows.Dev;
using Xunit;

namespace Norrevel.Windows.Dev.Tests;

public class CoreRuleTests
{
    [Fact]
    public void CatalogCheckPasses()
    {
        // --catalog-check writes this object only when every case holds (Check throws otherwise):
        // the JSON readers on missing/null/wrong kinds, image links, Query, regions, order, initials.
        var json = JsonSerializer.Serialize(CatalogRules.Check());
        Assert.Contains("\"success\":true", json);
        Assert.Contains("\"failed\":[]", json);
    }
}
