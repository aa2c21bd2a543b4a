using DalroLia.App.Services;
using DalroLia.Core.Modules;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DalroLia.App.Tests.Jobs;

/// <summary>A web module saved as the settings page saves it, shown by the navigation, opened by its tag, removed.</summary>
public sealed class WebModuleTests
{
    [Fact]
    public async Task WebModule_IsAddedToTheNavigation_OpenedByItsTag_AndRemovedWithItsPlace()
    {
        using var app = await AppRun.StartAsync();
        var settings = app.Services.GetRequiredService<SettingsService>();
        // The store works over plain settings, as the settings page builds it.
        var store = new ModuleLayoutStore(key => settings.GetPlainAsync(key), (key, value) => settings.SavePlainAsync(key, value));
        // Of turns the bare host into a full https address with a trailing slash, as the check on
        // Url below shows.
        var module = new WebModule() with { Id = Guid.NewGuid().ToString("N"), Title = "ORF", Url = WebModule.Of("orf.at").Url };
        // The tag is derived from the module, and IdFromTag recovers the module's Id from it.
        var tag = WebModules.NavTag(module);

        // SettingsPage: save the module, then put it at the end of the order.
        await store.UpsertWebModuleAsync(module);
        // Saving the module does not put it in the order; the page appends its tag and saves the
        // whole order.
        await store.SaveOrderAsync((await store.LoadAsync()).Order.Concat([tag]).ToList());

        // MainWindow lists it after the built-in modules; bulk mail stays hidden until switched on.
        var layout = await store.LoadAsync();
        Assert.Equal(tag, layout.Order[^1]);
        Assert.False(layout.IsHidden(tag));
        // Bulk mail is hidden in a fresh layout.
        Assert.True(layout.IsHidden("bulk"));
        // WebModulePage opens the module behind the tag.
        Assert.Equal("https://orf.at/", layout.WebModules.Single(m => m.Id == WebModules.IdFromTag(tag)).Url);

        // Removing by tag drops both the order entry and the saved module.
        await store.RemoveWebModuleAsync(tag);
        layout = await store.LoadAsync();
        Assert.DoesNotContain(tag, layout.Order);
        Assert.Empty(layout.WebModules);
    }
}
