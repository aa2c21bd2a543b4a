/*
 * Gives each test a temporary folder with a database path and a context factory; Dispose clears
 * SQLite pools before deleting the folder. Only CreateAsync creates the database, so tests that
 * need just the folder use the constructor directly.
 */
using DalroLia.Core.Data;
using Microsoft.Data.Sqlite;

namespace DalroLia.Tests.Areas;

/// <summary>Ein frischer SQLite-Speicher in einem Temp-Ordner, wie App.xaml.cs ihn über DatabaseBootstrap öffnet.</summary>
public sealed class AreaStore : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("dalrolia-areas-").FullName;

    public string DbPath => Path.Combine(Folder, DatabaseBootstrap.DatabaseFileName);

    /// <summary>
    /// Each call opens a new context on the same file.
    /// </summary>
    public Func<VelrorixDbContext> Factory => () => DatabaseBootstrap.Create(DbPath);

    /// <summary>
    /// The database is created before the store is returned, so the factory works right away.
    /// </summary>
    public static async Task<AreaStore> CreateAsync()
    {
        var store = new AreaStore();
        await DatabaseBootstrap.EnsureCreatedAsync(store.DbPath);
        return store;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}
