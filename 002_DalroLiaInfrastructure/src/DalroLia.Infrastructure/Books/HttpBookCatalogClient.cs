/*
 * Downloads book content from an HTTPS catalog: a JSON manifest, an optional prebuilt archive, or
 * individual page files. The constructor normalises the base URL to an absolute HTTPS URI ending
 * in a slash, and every request resolves relative paths against it. The archive and page methods
 * each take a single manifest entry and write to local disk, reporting progress as a fraction from
 * 0 to 1. One HttpClient is shared by all requests of an instance.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using DalroLia.Core.Books;

namespace DalroLia.Infrastructure.Books;

public sealed class HttpBookCatalogClient : IBookCatalogClient
{
    public const string DefaultBaseUrl = "https://www.catalog-host.example/books/";

    /// <summary>
    /// Case-insensitive so that manifest property names bind regardless of their casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly Uri _baseUri;

    public HttpBookCatalogClient(HttpClient? httpClient = null, string? baseUrl = null)
    {
        _http = httpClient ?? CreateDefaultClient();
        var normalized = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl!.Trim();
        // Without the trailing slash, resolving "manifest.json" against ".../books" would replace
        // the "books" segment instead of appending to it.
        if (!normalized.EndsWith('/'))
        {
            normalized += "/";
        }

        // Relative URIs and any scheme other than https are rejected here, so a bad URL fails at
        // construction instead of at the first request.
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("Books base URL must be HTTPS.", nameof(baseUrl));
        }

        _baseUri = uri;
    }

    public Uri BaseUri => _baseUri;

    /// <summary>
    /// A non-success HTTP status throws via EnsureSuccessStatusCode. A manifest that deserialises
    /// to null or has no books throws InvalidOperationException.
    /// </summary>
    public async Task<BooksManifest> FetchManifestAsync(CancellationToken cancellationToken = default)
    {
        var uri = new Uri(_baseUri, "manifest.json");
        using var response = await _http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var manifest = await JsonSerializer.DeserializeAsync<BooksManifest>(stream, JsonOptions, cancellationToken)
            .ConfigureAwait(false);

        if (manifest == null || manifest.Books.Count == 0)
        {
            throw new InvalidOperationException("Manifest ist leer oder ungültig.");
        }

        return manifest;
    }

    /// <summary>Lädt ein vorhandenes Archiv (optional, kann 404 sein).</summary>
    public async Task<bool> TryDownloadArchiveAsync(
        BookManifestEntry book,
        string destinationFile,
        IProgress<double>? progress,
        CancellationToken cancellationToken = default)
    {
        // With no archive configured, returns false without making a request.
        if (string.IsNullOrWhiteSpace(book.Archive))
        {
            return false;
        }

        var uri = ResolveArchiveUri(_baseUri, book);
        cancellationToken.ThrowIfCancellationRequested();

        // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
        // first.
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        // Any non-success status, including 404, returns false instead of throwing. Transport
        // errors and cancellation still propagate.
        if (response.StatusCode == HttpStatusCode.NotFound || !response.IsSuccessStatusCode)
        {
            return false;
        }

        var total = response.Content.Headers.ContentLength;
        await using var remote = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // File.Create overwrites any existing file at the destination.
        await using var local = File.Create(destinationFile);

        var buffer = new byte[81920];
        long readTotal = 0;
        int read;
        while ((read = await remote.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) >
               0)
        {
            await local.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            readTotal += read;
            // With a known length, progress is the byte fraction, for example 40960 of 163840
            // reports 0.25. Without it, 0.5 is reported until the final 1.
            if (total.HasValue && total.Value > 0)
            {
                progress?.Report(Math.Clamp(readTotal / (double)total.Value, 0, 1));
            }
            else
            {
                progress?.Report(0.5);
            }
        }

        progress?.Report(1);
        return true;
    }

    /// <summary>Lädt Seiten einzeln (kein Dateilisting).</summary>
    public async Task<int> DownloadPagesAsync(
        BookManifestEntry book,
        string destinationFolder,
        IProgress<double>? progress,
        CancellationToken cancellationToken = default)
    {
        // When no pattern is given, the default combines the book id with page and extension
        // placeholders, which BookPagePathFormatter.Format fills.
        Directory.CreateDirectory(destinationFolder);
        var pattern = string.IsNullOrWhiteSpace(book.PagePattern)
            ? $"{book.Id}_Seite_{{page:000}}.{{ext}}"
            : book.PagePattern;
        var defaultExt = string.IsNullOrWhiteSpace(book.DefaultExt) ? "png" : book.DefaultExt.Trim('.');
        var baseUri = new Uri(_baseUri, EnsureTrailingSlash(book.Path.Trim('/')));

        var downloaded = 0;
        // A positive PageCount bounds the loop exactly. Otherwise 2000 is the upper limit, and the
        // gap rule below normally stops the loop earlier.
        var maxPages = book.PageCount is > 0 ? book.PageCount.Value : 2000;
        var missingInRow = 0;

        for (var page = 1; page <= maxPages; page++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var found = false;

            // Tries each candidate extension in turn and stops at the first successful download
            // for this page.
            foreach (var ext in BookPagePathFormatter.DistinctExts(defaultExt))
            {
                var fileName = BookPagePathFormatter.Format(pattern, page, ext);
                // The formatted name may contain path segments. A name such as "../x.png" resolves
                // outside the destination, gives a relative path starting with "..", and aborts
                // the whole download with InvalidDataException.
                var localPath = Path.GetFullPath(Path.Combine(destinationFolder, fileName));
                var relativePath = Path.GetRelativePath(Path.GetFullPath(destinationFolder), localPath);
                if (Path.IsPathRooted(relativePath) || relativePath == ".." ||
                    relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Seitenpfad liegt außerhalb des Zielordners.");
                }

                var pageUri = new Uri(baseUri, fileName);
                using var response = await _http.GetAsync(
                        pageUri,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken)
                    .ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.NotFound || !response.IsSuccessStatusCode)
                {
                    continue;
                }

                await using var remote = await response.Content.ReadAsStreamAsync(cancellationToken)
                    .ConfigureAwait(false);
                await using var local = File.Create(localPath);
                await remote.CopyToAsync(local, cancellationToken).ConfigureAwait(false);
                downloaded++;
                found = true;
                missingInRow = 0;
                break;
            }

            // With a known PageCount, a missing page is skipped, and continue also skips the
            // progress report for that page. Without a count, two misses in a row end the loop.
            // Example: pages 1 to 3 exist, so 4 and 5 miss, the loop stops after page 5, and 3 is
            // returned.
            if (!found)
            {
                missingInRow++;
                if (book.PageCount is > 0)
                {
                    continue;
                }

                if (missingInRow >= 2)
                {
                    break;
                }
            }

            if (book.PageCount is > 0)
            {
                progress?.Report(Math.Clamp(page / (double)book.PageCount.Value, 0, 1));
            }
            else
            {
                // With no known total, progress rises by 1/50 per downloaded page and is capped at
                // 0.95, so it reaches 1 only at the final report.
                progress?.Report(Math.Clamp(downloaded / 50.0, 0, 0.95));
            }
        }

        progress?.Report(1);
        return downloaded;
    }

    /// <summary>
    /// An archive name containing a slash is resolved against the base URI and ignores Path.
    /// Otherwise the archive goes under the book's folder, for example Archive "b1.zip" with Path
    /// "/b1/" gives "b1/b1.zip". The leading slash is trimmed because "/x" would resolve from the
    /// host root.
    /// </summary>
    public static Uri ResolveArchiveUri(Uri baseUri, BookManifestEntry book)
    {
        ArgumentNullException.ThrowIfNull(baseUri);
        ArgumentNullException.ThrowIfNull(book);
        if (string.IsNullOrWhiteSpace(book.Archive))
        {
            throw new ArgumentException("Book archive must be set.", nameof(book));
        }

        var archive = book.Archive.Trim().TrimStart('/');
        var folder = (book.Path ?? "").Trim().Trim('/');
        if (archive.Contains('/', StringComparison.Ordinal))
        {
            return new Uri(baseUri, archive);
        }

        if (!string.IsNullOrEmpty(folder))
        {
            return new Uri(baseUri, folder + "/" + archive);
        }

        return new Uri(baseUri, archive);
    }

    /// <summary>
    /// An empty path stays empty, so page URIs then resolve directly against the base URI.
    /// </summary>
    private static string EnsureTrailingSlash(string path)
        => string.IsNullOrEmpty(path) ? "" : path.EndsWith('/') ? path : path + "/";

    /// <summary>
    /// The ten-minute timeout and fixed User-Agent apply only when no client is injected.
    /// </summary>
    private static HttpClient CreateDefaultClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DalroLia-Messageboard/1.0 (Books)");
        return client;
    }
}
