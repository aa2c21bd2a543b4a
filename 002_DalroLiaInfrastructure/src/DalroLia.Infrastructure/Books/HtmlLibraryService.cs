/*
 * Keeps a local HTML book library in step with the remote catalog. SyncAsync fetches the manifest
 * and resolves each book's folder under RootPath. Books that already have a .complete marker are
 * skipped; the rest are downloaded as an archive or page by page. A marker is written after each
 * successful download, and a book that fails only adds a warning. At the end, library.json is
 * rewritten to list the completed books and their page files, and the embedded reader page is
 * copied in. Deleting a book's marker makes the next sync download it again.
 */
using System.IO.Compression;
using System.Text.Json;
using DalroLia.Infrastructure.Books;

namespace DalroLia.Core.Books;

/// <summary>
/// Die lokale HTML-Bücherbibliothek: holt das Manifest vom Buchkatalog (<see cref="HttpBookCatalogClient"/>), lädt
/// neue Bücher als Archiv oder Seite für Seite und schreibt die <c>library.json</c>, die der Leser öffnet.
/// </summary>
public sealed class HtmlLibraryService : IHtmlLibraryService
{
    /// <summary>
    /// Only the marker's presence matters. Its content is a UTC timestamp in round-trip format.
    /// </summary>
    private const string CompleteMarker = ".complete";
    private const string ReaderResource = "DalroLia.Infrastructure.Books.reader.index.html";
    /// <summary>
    /// Extensions are compared case-insensitively, so "01.PNG" counts as a page.
    /// </summary>
    private static readonly HashSet<string> PageExtensions =
        new([".html", ".htm", ".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg"], StringComparer.OrdinalIgnoreCase);
    private readonly IBookCatalogClient _catalog;

    public HtmlLibraryService(IBookCatalogClient? catalog = null, string? rootPath = null)
    {
        _catalog = catalog ?? new HttpBookCatalogClient();
        RootPath = rootPath ?? BookPaths.GetHtmlRoot();
    }

    public string RootPath { get; }

    /// <summary>
    /// True once any sync has reached WriteLibraryAsync.
    /// </summary>
    public bool IsReady => File.Exists(Path.Combine(RootPath, "library.json"));

    public async Task<BookSyncResult> SyncAsync(IProgress<BookDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report(new BookDownloadProgress { Message = "Katalog wird geladen…", IsIndeterminate = true });
        BooksManifest manifest;
        try
        {
            // These four exception kinds become a failed result only while the token is not
            // cancelled. After cancellation they propagate to the caller.
            manifest = await _catalog.FetchManifestAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or JsonException
                                       or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new BookSyncResult { Ok = false, Detail = "Buchkatalog nicht erreichbar: " + ex.Message };
        }

        // The root folder is created only after the manifest has arrived.
        Directory.CreateDirectory(RootPath);
        var warnings = new List<string>();
        var downloaded = 0;
        for (var i = 0; i < manifest.Books.Count; i++)
        {
            var book = manifest.Books[i];
            var title = string.IsNullOrWhiteSpace(book.Title) ? book.Id : book.Title!;
            var folder = BookFolder(book);
            // A manifest path such as "../x" resolves outside RootPath and is skipped with a
            // warning, as is a path of "/", which trims to the root itself.
            if (!IsInsideRoot(folder))
            {
                warnings.Add($"„{title}“: ungültiger Buchpfad.");
                continue;
            }

            if (File.Exists(Path.Combine(folder, CompleteMarker)))
            {
                continue;
            }

            // The fraction counts books before the current one. For the third of four books (i =
            // 2) it reports 0.5. Skipped books report nothing.
            progress?.Report(new BookDownloadProgress
            {
                Message = $"„{title}“ wird geladen…", CurrentBookTitle = title,
                OverallFraction = i / (double)manifest.Books.Count,
            });
            // Only HTTP, IO and invalid-archive errors become warnings. Any other exception,
            // including cancellation, ends the whole sync before library.json is rewritten.
            try
            {
                if (await LoadBookAsync(book, folder, cancellationToken).ConfigureAwait(false))
                {
                    // A book that failed gets no marker, so the next sync tries it again.
                    await File.WriteAllTextAsync(Path.Combine(folder, CompleteMarker), DateTimeOffset.UtcNow.ToString("O"),
                        cancellationToken).ConfigureAwait(false);
                    downloaded++;
                }
                else
                {
                    warnings.Add($"„{title}“: keine Seiten auf dem Server.");
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException)
            {
                warnings.Add($"„{title}“: {ex.Message}");
            }
        }

        // Runs even when some books failed, so that library.json lists what is complete.
        var catalogUpdated = await WriteLibraryAsync(manifest, cancellationToken).ConfigureAwait(false);
        await WriteReaderAsync(cancellationToken).ConfigureAwait(false);
        progress?.Report(new BookDownloadProgress { Message = "Bibliothek aktuell.", OverallFraction = 1, IsComplete = true });
        return new BookSyncResult
        {
            Ok = true,
            Detail = downloaded == 0 ? "Alle Bücher sind aktuell." : $"{downloaded} Bücher geladen.",
            DownloadedCount = downloaded,
            CatalogUpdated = catalogUpdated,
            Warnings = warnings,
        };
    }

    private string BookFolder(BookManifestEntry book)
        => Path.Combine(RootPath, string.IsNullOrWhiteSpace(book.Path) ? book.Id : book.Path.Trim('/'));

    /// <summary>True, wenn der Ordner unterhalb des Bibliotheksordners liegt.</summary>
    private bool IsInsideRoot(string folder)
    {
        // The appended separator keeps a root "C:\Lib" from matching "C:\Library\x". The root
        // folder itself is also rejected, because its full path lacks the trailing separator.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(RootPath)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(folder).StartsWith(root,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>Erst das Archiv (falls vorhanden), sonst die Seiten einzeln; true, wenn etwas ankam.</summary>
    private async Task<bool> LoadBookAsync(BookManifestEntry book, string folder, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(folder);
        // The archive is saved inside the book folder. The finally block deletes it whether the
        // download succeeded, returned false or threw.
        var archive = Path.Combine(folder, ".download.zip");
        try
        {
            if (await _catalog.TryDownloadArchiveAsync(book, archive, null, cancellationToken).ConfigureAwait(false))
            {
                // Extracted files overwrite existing ones with the same names.
                ZipFile.ExtractToDirectory(archive, folder, overwriteFiles: true);
                return true;
            }
        }
        finally
        {
            File.Delete(archive);
        }

        // Pages are fetched one by one only when no archive was available. If extraction throws,
        // the exception propagates and this fallback never runs.
        return await _catalog.DownloadPagesAsync(book, folder, null, cancellationToken).ConfigureAwait(false) > 0;
    }

    /// <summary>Die Seiten eines Buchs, wie sein Ordner sie hält: HTML- und Bilddateien, nach Namen geordnet.</summary>
    private static string[] Pages(string folder) => Directory.EnumerateFiles(folder)
        .Select(file => Path.GetFileName(file))
        .Where(name => PageExtensions.Contains(Path.GetExtension(name)))
        .Order(StringComparer.Ordinal)
        .ToArray();

    /// <summary>Legt den Leser (reader/index.html), der die library.json öffnet, in den Bibliotheksordner.</summary>
    private async Task WriteReaderAsync(CancellationToken cancellationToken)
    {
        var folder = Path.Combine(RootPath, "reader");
        Directory.CreateDirectory(folder);
        // The reader page is written over on every successful sync, because File.Create truncates
        // an existing file.
        await using var reader = typeof(HtmlLibraryService).Assembly.GetManifestResourceStream(ReaderResource)!;
        await using var target = File.Create(Path.Combine(folder, "index.html"));
        await reader.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Schreibt library.json neu; true, wenn sich ihr Inhalt dabei geändert hat.</summary>
    private async Task<bool> WriteLibraryAsync(BooksManifest manifest, CancellationToken cancellationToken)
    {
        // A book that is no longer in the manifest drops out of library.json, though its folder
        // stays on disk. Pages lists only top-level files and sorts them ordinally, so "10.png"
        // comes before "2.png" unless names are zero-padded.
        var books = manifest.Books
            .Where(b => IsInsideRoot(BookFolder(b)) && File.Exists(Path.Combine(BookFolder(b), CompleteMarker)))
            .Select(b => new
            {
                id = b.Id,
                title = string.IsNullOrWhiteSpace(b.Title) ? b.Id : b.Title,
                path = Path.GetRelativePath(RootPath, BookFolder(b)).Replace('\\', '/'),
                pageCount = b.PageCount,
                pages = Pages(BookFolder(b)),
            });
        var json = JsonSerializer.Serialize(new { books }, new JsonSerializerOptions { WriteIndented = true });
        var path = Path.Combine(RootPath, "library.json");
        // Identical text means nothing is written, and false becomes CatalogUpdated in the sync
        // result.
        if (File.Exists(path) && await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false) == json)
        {
            return false;
        }

        await File.WriteAllTextAsync(path, json, cancellationToken).ConfigureAwait(false);
        return true;
    }
}
