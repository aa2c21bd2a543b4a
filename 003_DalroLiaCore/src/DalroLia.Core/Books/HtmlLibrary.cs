namespace DalroLia.Core.Books;

/// <summary>Wo die HTML-Bibliothek lokal liegt.</summary>
public static class BookPaths
{
    public static string GetHtmlRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalroLia", "books");
}

/// <summary>Gespeicherte Server-Hinweise einer Datei der Bibliothek (aus dem lokalen Index).</summary>
public sealed record HtmlLibraryFileState(string? ETag, string? LastModified, long? ContentLength);

/// <summary>Fortschritt eines Abgleichs der Bibliothek.</summary>
public sealed class BookDownloadProgress
{
    public string Message { get; init; } = string.Empty;
    public string? CurrentBookTitle { get; init; }
    public long BytesTotal { get; init; }
    public double OverallFraction { get; init; }
    public bool IsIndeterminate { get; init; }
    public bool IsComplete { get; init; }
}

/// <summary>Ergebnis eines Abgleichs der Bibliothek.</summary>
public sealed class BookSyncResult
{
    public bool Ok { get; init; }
    public string Detail { get; init; } = string.Empty;
    public int DownloadedCount { get; init; }
    public bool CatalogUpdated { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

/// <summary>Die lokale HTML-Bücherbibliothek und ihr Abgleich mit dem Buchserver.</summary>
public interface IHtmlLibraryService
{
    /// <summary>Ordner der lokalen Bibliothek.</summary>
    string RootPath { get; }

    /// <summary>True, sobald eine lesbare Bibliothek lokal liegt.</summary>
    bool IsReady { get; }

    Task<BookSyncResult> SyncAsync(IProgress<BookDownloadProgress>? progress = null, CancellationToken cancellationToken = default);
}
