/*
 * Drives module activation through the service in the app's container and records each list that
 * ActiveModulesChanged reports. With nothing set up, no module is active. Saving a Google client
 * id and a WhatsApp phone number id activates exactly those two. Switching Google off, or
 * switching Microsoft on without setup, leaves both inactive.
 */
using DalroLia.App.Services;
using DalroLia.App.Tests.Jobs;
using DalroLia.Core.Modules;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DalroLia.App.Tests.Modules;

/// <summary>Modules on/off, through the App's own probe in App.xaml.cs's container.</summary>
public sealed class ModuleActivationTests
{
    [Fact]
    public async Task Activation_FollowsTheSettings_AndReportsChanges()
    {
        using var run = await AppRun.StartAsync();
        var settings = run.Services.GetRequiredService<SettingsService>();
        var modules = run.Services.GetRequiredService<IModuleActivationService>();
        var changes = new List<IReadOnlyList<ModuleStatus>>();
        // Each raised event appends its whole status list, so the list's length counts the
        // changes.
        modules.ActiveModulesChanged += changes.Add;

        // Ohne Microsoft-Konto, Google-Zugang und WhatsApp-Nummer ist nichts aktiv.
        await modules.RefreshAsync();
        // Single also proves that the first refresh raised exactly one change.
        Assert.Empty(changes.Single().Where(s => s.IsActive));

        await settings.SavePlainAsync("calendar.google.client_id", "client-1");
        await settings.SavePlainAsync("whatsapp.cloud.phone_number_id", "4930123");
        await modules.RefreshAsync();
        // The expected order is Google Calendar, then WhatsApp Cloud, matching the order of the
        // reported statuses.
        Assert.Equal([OptionalModule.GoogleCalendar, OptionalModule.WhatsAppCloud], changes[^1].Where(s => s.IsActive).Select(s => s.Module));

        // Ausgeschaltet steht als Setting im Speicher; eingeschaltet, aber nicht eingerichtet, ist nicht aktiv.
        await modules.SetEnabledAsync(OptionalModule.GoogleCalendar, false);
        await modules.SetEnabledAsync(OptionalModule.MicrosoftTenant, true);
        Assert.False(await modules.IsActiveAsync(OptionalModule.GoogleCalendar));
        Assert.False(await modules.IsActiveAsync(OptionalModule.MicrosoftTenant));
        // Switching a module off is stored as the string 0 under that module's setting key.
        Assert.Equal("0", await settings.GetPlainAsync(OptionalModules.SettingKey(OptionalModule.GoogleCalendar)));
        // The two refreshes give two changes, so the two SetEnabledAsync calls together add
        // exactly one.
        Assert.Equal(3, changes.Count);
    }
}
