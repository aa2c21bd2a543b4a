using DalroLia.App.Services;
using DalroLia.Core.Data;
using DalroLia.Core.Email;
using DalroLia.Core.Modules;
using DalroLia.Core.Teams;
using DalroLia.Infrastructure.Email;
using DalroLia.Infrastructure.Secrets;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DalroLia.App.Tests.Modules;

/// <summary>Job 20: modules on/off, through the App's own probe, joined as App.xaml.cs joins it.</summary>
public sealed class ModuleActivationTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dalrolia-modules-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Activation_FollowsTheSettings_AndReportsChanges()
    {
        var path = Path.Combine(_folder, DatabaseBootstrap.DatabaseFileName);
        await DatabaseBootstrap.EnsureCreatedAsync(path);
        Func<VelrorixDbContext> db = () => DatabaseBootstrap.Create(path);
        var vault = new DpapiSecretVault(Path.Combine(_folder, "secrets"));
        var settings = new SettingsService(db, vault);
        var credentials = new EmailCredentialStore(vault, db);
        IModuleActivationService modules = new ModuleActivationService(
            new ModuleConfigurationProbe(settings, db, new Microsoft365AccountSource(new EmailAccountService(db, credentials), credentials)),
            new DbModuleEnabledStore(db));
        var changes = new List<IReadOnlyList<ModuleStatus>>();
        modules.ActiveModulesChanged += changes.Add;

        // Ohne Microsoft-Konto, Google-Zugang und WhatsApp-Nummer ist nichts aktiv.
        await modules.RefreshAsync();
        Assert.Empty(changes.Single().Where(s => s.IsActive));

        await settings.SavePlainAsync("calendar.google.client_id", "client-1");
        await settings.SavePlainAsync("whatsapp.cloud.phone_number_id", "4930123");
        await modules.RefreshAsync();
        Assert.Equal([OptionalModule.GoogleCalendar, OptionalModule.WhatsAppCloud], changes[^1].Where(s => s.IsActive).Select(s => s.Module));

        // Ausgeschaltet steht als Setting im Speicher; eingeschaltet, aber nicht eingerichtet, ist nicht aktiv.
        await modules.SetEnabledAsync(OptionalModule.GoogleCalendar, false);
        await modules.SetEnabledAsync(OptionalModule.MicrosoftTenant, true);
        Assert.False(await modules.IsActiveAsync(OptionalModule.GoogleCalendar));
        Assert.False(await modules.IsActiveAsync(OptionalModule.MicrosoftTenant));
        Assert.Equal("0", await settings.GetPlainAsync(OptionalModules.SettingKey(OptionalModule.GoogleCalendar)));
        Assert.Equal(3, changes.Count);
    }
}
