using System.IO;
using System.Text;
using DalroLia.Core.Data;

namespace DalroLia.Core.Diagnostics;

public enum AppLogLevel
{
    Debug,
    Info,
    Success,
    Warning,
    Error,
}

/// <summary>One line of the app log.</summary>
public sealed record AppLogEntry(DateTimeOffset Timestamp, AppLogLevel Level, string Source, string Message);

/// <summary>
/// The app log: the recent entries stay in memory for the log panel; once
/// <see cref="UseFile"/> was called, every entry is also appended to that file.
/// </summary>
public static class AppLog
{
    private const int MaxRecent = 1000;

    private static readonly object s_gate = new();
    private static readonly LinkedList<AppLogEntry> s_recent = new();
    private static string? s_filePath;

    public static event Action<AppLogEntry>? EntryAdded;

    public static event Action? Cleared;

    public static string LogFolder => Path.Combine(AppDataPaths.GetRoot(), "logs");

    public static string LogPath => s_filePath ?? Path.Combine(LogFolder, "dalrolia.log");

    /// <summary>Names of log sources.</summary>
    public static class Sources
    {
        public static string EmailAccount(string? address)
            => string.IsNullOrWhiteSpace(address) ? "E-Mail" : "E-Mail · " + address.Trim();
    }

    /// <summary>Writes every following entry to <paramref name="path"/> as well; a file
    /// grown beyond <see cref="StartupLog.MaxBytes"/> is moved to <c>*.old</c> first.</summary>
    public static void UseFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        lock (s_gate)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            var file = new FileInfo(path);
            if (file.Exists && file.Length > StartupLog.MaxBytes)
                File.Move(path, path + ".old", overwrite: true);
            s_filePath = path;
        }
    }

    public static void Info(string source, string message) => Add(AppLogLevel.Info, source, message, null);

    public static void Success(string source, string message) => Add(AppLogLevel.Success, source, message, null);

    public static void Warning(string source, string message) => Add(AppLogLevel.Warning, source, message, null);

    public static void Error(string source, string message, Exception? exception = null)
        => Add(AppLogLevel.Error, source, message, exception);

    public static IReadOnlyList<AppLogEntry> Recent()
    {
        lock (s_gate)
            return s_recent.ToList();
    }

    public static void Clear()
    {
        lock (s_gate)
            s_recent.Clear();
        Cleared?.Invoke();
    }

    /// <summary>Plain text of the entries, one line each (for copying and support mails).</summary>
    public static string Format(IEnumerable<AppLogEntry> entries)
    {
        var builder = new StringBuilder();
        foreach (var entry in entries)
            builder.AppendLine(FormatLine(entry));
        return builder.ToString();
    }

    private static string FormatLine(AppLogEntry entry)
        => $"{entry.Timestamp.ToLocalTime():yyyy-MM-dd HH:mm:ss} [{entry.Level}] {entry.Source}: {entry.Message}";

    private static void Add(AppLogLevel level, string source, string message, Exception? exception)
    {
        var text = exception is null ? message : $"{message}: {exception.GetType().Name}: {exception.Message}";
        var entry = new AppLogEntry(DateTimeOffset.Now, level, source ?? string.Empty, text ?? string.Empty);
        lock (s_gate)
        {
            s_recent.AddLast(entry);
            while (s_recent.Count > MaxRecent)
                s_recent.RemoveFirst();

            if (s_filePath is not null)
            {
                try
                {
                    var line = FormatLine(entry) + Environment.NewLine;
                    if (exception is not null)
                        line += exception + Environment.NewLine;
                    File.AppendAllText(s_filePath, line, Encoding.UTF8);
                }
                catch (IOException)
                {
                    // The log file must never break the caller; the entry stays in memory.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        EntryAdded?.Invoke(entry);
    }
}
