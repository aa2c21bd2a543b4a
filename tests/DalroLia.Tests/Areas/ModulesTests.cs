using DalroLia.Core.Entities;
using DalroLia.Core.Modules;
using Xunit;

namespace DalroLia.Tests.Areas;

public sealed class ModulesTests
{
    /// <summary>Wie die App-Prüfung: Microsoft eingerichtet, Google nicht, WhatsApp nur mit gespeicherter Nummer standardmäßig an.</summary>
    private sealed class Probe : IModuleConfigurationProbe
    {
        public Task<bool> IsEnabledByDefaultAsync(OptionalModule module, CancellationToken cancellationToken = default) =>
            Task.FromResult(module != OptionalModule.WhatsAppCloud);
        public Task<bool> IsConfiguredAsync(OptionalModule module, CancellationToken cancellationToken = default) =>
            Task.FromResult(module != OptionalModule.GoogleCalendar);
    }

    [Fact]
    public async Task Activation_FollowsTheSettings_AndReportsChanges()
    {
        using var store = await AreaStore.CreateAsync();
        IModuleActivationService modules = new ModuleActivationService(new Probe(), new DbModuleEnabledStore(store.Factory));
        var changes = new List<IReadOnlyList<ModuleStatus>>();
        modules.ActiveModulesChanged += changes.Add;

        await modules.RefreshAsync();
        Assert.Equal([OptionalModule.MicrosoftTenant], changes.Single().Where(s => s.IsActive).Select(s => s.Module));

        await modules.SetEnabledAsync(OptionalModule.WhatsAppCloud, true);
        await modules.SetEnabledAsync(OptionalModule.MicrosoftTenant, false);
        Assert.True(await modules.IsActiveAsync(OptionalModule.WhatsAppCloud));
        Assert.False(await modules.IsActiveAsync(OptionalModule.MicrosoftTenant));
        Assert.Equal(3, changes.Count);

        // Das Flag steht als Setting im Speicher; ohne Änderung meldet Refresh nichts.
        await using (var db = store.Factory())
        {
            Assert.Equal("0", db.Settings.Single(s => s.Key == OptionalModules.SettingKey(OptionalModule.MicrosoftTenant)).ValueEncryptedOrPlain);
        }
        await modules.RefreshAsync();
        Assert.Equal(3, changes.Count);

        // Eingeschaltet, aber nicht eingerichtet, ist nicht aktiv.
        await modules.SetEnabledAsync(OptionalModule.GoogleCalendar, true);
        Assert.False(await modules.IsActiveAsync(OptionalModule.GoogleCalendar));
    }

    [Fact]
    public void WebModules_ReadTheStoredList_AndTheAddress()
    {
        var chip = WebModule.Of("orf.at") with { Id = "a1", Title = "ORF", ShowChip = true, Description = "Nachrichten" };
        Assert.Equal("https://orf.at/", chip.Url);
        var json = WebModules.Serialize([chip, chip, new WebModule("b2", "Kaputt", "ftp://x"), new WebModule("", "Ohne Id", "https://x.org")]);

        var read = Assert.Single(WebModules.Parse(json));
        Assert.Equal(chip with { Glyph = WebModuleIcons.DefaultGlyph }, read);
        Assert.Empty(WebModules.Parse("{kein json"));
        Assert.False(WebModules.TryNormalizeUrl("https://user@x.org", out _));
    }
}
