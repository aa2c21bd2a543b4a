using DalroLia.Core.Data;
using DalroLia.Core.Entities;
using DalroLia.Infrastructure.Secrets;
using Microsoft.Data.Sqlite;

namespace DalroLia.Tests.Outside;

/// <summary>
/// A temporary local store as App.xaml.cs sets it up (SQLite file, fresh context per call, the secret vault),
/// for the jobs that talk to the outside servers' stand-ins.
/// </summary>
public sealed class OutsideStore : IDisposable
{
    public OutsideStore()
    {
        Folder = Directory.CreateTempSubdirectory("dalrolia-outside-").FullName;
        var path = Path.Combine(Folder, DatabaseBootstrap.DatabaseFileName);
        DatabaseBootstrap.EnsureCreatedAsync(path).GetAwaiter().GetResult();
        Db = () => DatabaseBootstrap.Create(path);
        Secrets = new DpapiSecretVault(Path.Combine(Folder, "secrets"));
    }

    public string Folder { get; }

    public Func<VelrorixDbContext> Db { get; }

    public ISecretVault Secrets { get; }

    /// <summary>A plain setting, as SettingsService stores it.</summary>
    public async Task SetAsync(string key, string value)
    {
        await using var db = Db();
        var row = await db.Settings.FindAsync(key);
        if (row is null) db.Settings.Add(new Setting { Key = key, ValueEncryptedOrPlain = value });
        else row.ValueEncryptedOrPlain = value;
        await db.SaveChangesAsync();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}
