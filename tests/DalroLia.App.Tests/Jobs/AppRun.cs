using System.Reflection;
using DalroLia.App.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DalroLia.App.Tests.Jobs;

/// <summary>Tests that build App's container share the data folder (XDG_DATA_HOME), so they run one after another.</summary>
[CollectionDefinition(AppRun.Collection)]
public sealed class AppRunCollection;

/// <summary>App.xaml.cs's container on a temporary data folder, with the local store prepared as the start does.</summary>
public sealed class AppRun : IDisposable
{
    public const string Collection = "App container";

    private readonly string _folder = Directory.CreateTempSubdirectory("dalrolia-app-").FullName;
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    private AppRun()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        var configure = typeof(App).GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!;
        Services = (IServiceProvider)configure.Invoke(null, null)!;
    }

    public IServiceProvider Services { get; }

    public static async Task<AppRun> StartAsync()
    {
        var run = new AppRun();
        await LocalStoreStartup.PrepareAsync(run.Services);
        return run;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }
}
