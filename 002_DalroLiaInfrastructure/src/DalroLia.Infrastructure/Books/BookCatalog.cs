using System.Text.RegularExpressions;

namespace DalroLia.Infrastructure.Books;

/// <summary>Der Buchkatalog auf dem Server: manifest.json, Archive und einzelne Seiten.</summary>
public interface IBookCatalogClient
{
    Uri BaseUri { get; }

    Task<BooksManifest> FetchManifestAsync(CancellationToken cancellationToken = default);

    Task<bool> TryDownloadArchiveAsync(BookManifestEntry book, string destinationFile, IProgress<double>? progress,
        CancellationToken cancellationToken = default);

    Task<int> DownloadPagesAsync(BookManifestEntry book, string destinationFolder, IProgress<double>? progress,
        CancellationToken cancellationToken = default);
}

/// <summary>Inhalt von manifest.json.</summary>
public sealed class BooksManifest
{
    public List<BookManifestEntry> Books { get; set; } = new();
}

/// <summary>Ein Buch im Manifest: Ordner, optionales Archiv und das Muster seiner Seitendateien.</summary>
public sealed class BookManifestEntry
{
    public string Id { get; set; } = string.Empty;
    public string? Title { get; set; }
    public string Path { get; set; } = string.Empty;
    public string? Archive { get; set; }
    public string? PagePattern { get; set; }
    public string? DefaultExt { get; set; }
    public int? PageCount { get; set; }
}

/// <summary>Dateinamen einzelner Seiten aus dem Muster des Manifests, z. B. „{page:000}.{ext}“.</summary>
public static partial class BookPagePathFormatter
{
    private static readonly string[] FallbackExts = { "png", "jpg", "jpeg", "webp" };

    public static string Format(string pattern, int page, string ext)
        => PagePlaceholder().Replace(pattern, m => m.Groups[1].Success ? page.ToString(m.Groups[1].Value) : page.ToString())
            .Replace("{ext}", ext.Trim('.'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Erst die Standard-Endung, dann die üblichen Bildformate, jede nur einmal.</summary>
    public static IEnumerable<string> DistinctExts(string defaultExt)
        => new[] { defaultExt.Trim('.').ToLowerInvariant() }.Concat(FallbackExts).Where(e => e.Length > 0).Distinct();

    [GeneratedRegex(@"\{page(?::([0#]+))?\}", RegexOptions.IgnoreCase)]
    private static partial Regex PagePlaceholder();
}
