/*
 * Forwards startup messages and errors to AppLog under the fixed category "Start", and exposes
 * AppLog's log path and file switch unchanged.
 */
using DalroLia.Core.Diagnostics;

namespace DalroLia.Core.Data;

/// <summary>Wrapper für Start-/Fehler-Meldungen; schreibt über <see cref="AppLog"/>.</summary>
public static class StartupLog
{
    private const string Category = "Start";
    public const long MaxBytes = 1_048_576;

    public static string LogPath => AppLog.LogPath;

    public static void UseFile(string path) => AppLog.UseFile(path);

    public static void Info(string message) => AppLog.Info(Category, message);

    public static void Error(string stage, Exception ex) => AppLog.Error(Category, stage, ex);
}
