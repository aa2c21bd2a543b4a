/*
 * Checks that web modules are read back from JSON only when valid and unique. A bare host becomes
 * an https address, and an address with user info is refused.
 */
using DalroLia.Core.Modules;
using Xunit;

namespace DalroLia.Tests.Areas;

public sealed class ModulesTests
{
    [Fact]
    public void WebModules_ReadTheStoredList_AndTheAddress()
    {
        var chip = WebModule.Of("orf.at") with { Id = "a1", Title = "ORF", ShowChip = true, Description = "Nachrichten" };
        Assert.Equal("https://orf.at/", chip.Url);
        // The list holds a duplicate, an ftp address and an empty id, and only one entry survives
        // parsing.
        var json = WebModules.Serialize([chip, chip, new WebModule("b2", "Kaputt", "ftp://x"), new WebModule("", "Ohne Id", "https://x.org")]);

        var read = Assert.Single(WebModules.Parse(json));
        // The read entry gets DefaultGlyph for its icon.
        Assert.Equal(chip with { Glyph = WebModuleIcons.DefaultGlyph }, read);
        // Broken JSON gives an empty list instead of an exception.
        Assert.Empty(WebModules.Parse("{kein json"));
        Assert.False(WebModules.TryNormalizeUrl("https://user@x.org", out _));
    }
}
