using DalroLia.App.Services;
using DalroLia.Core.Data;
using DalroLia.Infrastructure.Secrets;
using DalroLia.Stubs;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DalroLia.App.Tests.Outside;

/// <summary>
/// From the settings page: Selleno's address and token tested against the Selleno stand-in (served over
/// HTTPS on this machine, the address being the setting) and saved only when the test succeeds.
/// </summary>
public sealed class SellenoSyncTests : IDisposable
{
    private const string Token = "shp_live_7YhQ2vLs9K";
    /// <summary>
    /// Each test gets its own temporary folder for the database and the secret vault, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("dalrolia-selleno-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // before the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task TheTokenIsTestedAndSaved_ARefusedTokenIsNot_AndTheBoardRefreshes()
    {
        var selleno = new SellenoStandIn { Token = Token };
        selleno.SetDay(selleno.Today, """
            { "date": "2026-03-10", "user": { "type": "student", "display_name": "Mia Berg" },
              "tasks_due_today": { "count": 1, "items": [ { "id": "t-17", "title": "Bruchrechnen Blatt 3" } ] } }
            """);
        using var server = StandInServer.Start(selleno, "/etc/dovecot/private/dalrolia-mail.crt", "/etc/dovecot/private/dalrolia-mail.key");
        var path = Path.Combine(_folder, DatabaseBootstrap.DatabaseFileName);
        await DatabaseBootstrap.EnsureCreatedAsync(path);
        var vault = new DpapiSecretVault(Path.Combine(_folder, "secrets"));
        // Settings and the sync service share one vault, so a token saved by the service is
        // visible to HasKeyAsync.
        var settings = new SettingsService(() => DatabaseBootstrap.Create(path), vault);
        var sync = new SellenoSyncService(settings, vault);

        var refused = await sync.TestAndSaveAsync(server.BaseUrl, "shp_live_revoked01");
        Assert.False(refused.Saved);
        Assert.StartsWith("Der Token ist ungültig, abgelaufen oder widerrufen.", refused.Message);
        Assert.False(await settings.HasKeyAsync(SellenoSyncService.TokenKey));

        // Only the scheme differs from the good address, so the http check alone decides the
        // outcome.
        var plain = await sync.TestAndSaveAsync(server.BaseUrl.Replace("https:", "http:"), Token);
        Assert.Equal((false, "Nur eine https-Adresse, zum Beispiel https://www.selleno.com."), (plain.Saved, plain.Message));

        var saved = await sync.TestAndSaveAsync(server.BaseUrl, Token);
        Assert.True(saved.Saved, saved.Message);
        Assert.Equal("Bruchrechnen Blatt 3", Assert.Single(saved.Snapshot!.TasksDueToday.Items).Title);
        Assert.Equal(server.BaseUrl, await settings.GetPlainAsync(SellenoSyncService.BaseUrlKey));
        Assert.True(await settings.HasKeyAsync(SellenoSyncService.TokenKey));

        var board = await sync.RefreshAsync();
        // Connected true and Stale false together show the refreshed board came from the server,
        // not from a held copy.
        Assert.Equal((true, false, "Mia Berg"), (board.Connected, board.Stale, board.Snapshot!.User!.DisplayName));
        // The refused test, the saving test and the refresh; the http address never left the app.
        Assert.Equal(3, selleno.Requests.Count);
    }
}
