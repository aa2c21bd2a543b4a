using System.Reflection;
using DalroLia.App.Services;
using Microsoft.Data.Sqlite;
using Xunit;

// The App's data folder is read from XDG_DATA_HOME, which these tests set: the App tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalroLia.App.Tests.Jobs;

/// <summary>App.xaml.cs's container on a temporary data folder, with the local store prepared as the start does.</summary>
public sealed class AppRun : IDisposable
{
    /// <summary>
    /// Each run gets its own temporary data folder, so no test sees another's database or settings.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("dalrolia-app-").FullName;
    /// <summary>
    /// Kept so Dispose can restore the variable this run overrides for the whole process.
    /// </summary>
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    private AppRun()
    {
        // This must be set before the container is built and must stay set while the run lives,
        // because the App resolves its data folder from it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        // ConfigureServices is private and static, so it is reached by reflection; renaming it or
        // adding parameters makes this fail at run time.
        var configure = typeof(App).GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!;
        Services = (IServiceProvider)configure.Invoke(null, null)!;
    }

    public IServiceProvider Services { get; }

    public static async Task<AppRun> StartAsync()
    {
        // The constructor is private so a run always starts through here, with the local store
        // already prepared.
        var run = new AppRun();
        await LocalStoreStartup.PrepareAsync(run.Services);
        return run;
    }

    public void Dispose()
    {
        // The variable is restored first so later tests never point at a folder that is about to
        // be deleted.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        // Pooled SQLite connections can keep the database file open, and deleting the folder would
        // then fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }
}
