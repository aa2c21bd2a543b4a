/*
 * Checks that the settings service keeps plain values in a freshly created SQLite store and
 * answers key questions through the vault it was given. The test writes the secret through the
 * vault directly, so the service and the test must share that vault instance.
 */
using DalroLia.App.Services;
using DalroLia.Core.Data;
using DalroLia.Infrastructure.Secrets;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DalroLia.App.Tests.Start;

public sealed class SettingsServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dalrolia-settings-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, and deleting the folder could
        // then fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Settings_PlainValuesLiveInTheStore_SecretsOnlyInTheVault()
    {
        var path = Path.Combine(_folder, DatabaseBootstrap.DatabaseFileName);
        await DatabaseBootstrap.EnsureCreatedAsync(path);
        var vault = new DpapiSecretVault(Path.Combine(_folder, "secrets"));
        var settings = new SettingsService(() => DatabaseBootstrap.Create(path), vault);

        Assert.Null(await settings.GetPlainAsync("ui.theme"));
        await settings.SavePlainAsync("ui.theme", "dark");
        // The second save under the same key overwrites the first, so the next read returns
        // "light".
        await settings.SavePlainAsync("ui.theme", "light");
        Assert.Equal("light", await settings.GetPlainAsync("ui.theme"));
        await settings.DeletePlainAsync("ui.theme");
        Assert.Null(await settings.GetPlainAsync("ui.theme"));

        Assert.False(await settings.HasKeyAsync("ai.groq.api_key"));
        // The secret goes in through the vault, not the service; HasKeyAsync still sees it, while
        // GetPlainAsync does not.
        await vault.SaveAsync("ai.groq.api_key", "gsk-test");
        Assert.True(await settings.HasKeyAsync("ai.groq.api_key"));
        Assert.Null(await settings.GetPlainAsync("ai.groq.api_key"));
        await settings.DeleteSecretAsync("ai.groq.api_key");
        Assert.False(await settings.HasKeyAsync("ai.groq.api_key"));
    }
}
