/*
 * Tests the static AppLog. Entries logged before UseFile stay in memory only, and later ones also
 * go to the file. Recent keeps both for the panel. A random marker picks out this test's entries,
 * because the log is shared by every test in the process.
 */
using DalroLia.Core.Diagnostics;
using Xunit;

namespace DalroLia.Tests.Data;

public sealed class AppLogTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes with its contents.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("dalrolia-log-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Log_KeepsEntriesForThePanel_AndWritesTheFileOnlyOnceUseFileWasCalled()
    {
        var marker = Guid.NewGuid().ToString("N");
        var path = Path.Combine(_folder, "dalrolia.log");

        AppLog.Info("Test", "vorher " + marker);
        AppLog.UseFile(path);
        AppLog.Error("Test", "nachher " + marker, new InvalidOperationException("kaputt"));

        var file = File.ReadAllText(path);
        Assert.DoesNotContain("vorher " + marker, file);
        Assert.Contains("nachher " + marker, file);
        // The exception's message is written to the file along with the log text.
        Assert.Contains("kaputt", file);
        var mine = AppLog.Recent().Where(e => e.Message.Contains(marker)).ToList();
        Assert.Equal([AppLogLevel.Info, AppLogLevel.Error], mine.Select(e => e.Level));
        // Format still shows the entry logged before the file existed, so the panel text does not
        // depend on the file.
        Assert.Contains("vorher " + marker, AppLog.Format(mine));
    }
}
