/*
 * Reads the titles of locally processed books from library.json, taken either from a given path or
 * from the HTML book root. It expects a root object with a "books" array whose items may carry a
 * "title". A missing file, a missing or non-array "books", JSON parse errors and IO errors all
 * yield an empty list.
 */
using System.Text.Json;

namespace DalroLia.Core.Books
{
    /// <summary>
    /// Buch-Titel aus der lokalen library.json lesen.
    /// </summary>
    public static class LocalBookTitles
    {
        /// <summary>
        /// Titel der lokal verarbeiteten Bücher (Reihenfolge wie in der library.json).
        /// Fehlende oder unlesbare Datei/Struktur → leer (nie werfen).
        /// </summary>
        public static IReadOnlyList<string> Read(string? libraryJsonPath = null)
        {
            var path = libraryJsonPath ?? Path.Combine(BookPaths.GetHtmlRoot(), "library.json");
            if (!File.Exists(path))
            {
                return Array.Empty<string>();
            }

            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                if (!document.RootElement.TryGetProperty("books", out var books)
                    || books.ValueKind != JsonValueKind.Array)
                {
                    return Array.Empty<string>();
                }

                // Items without a title or with a blank title are dropped. Titles are trimmed
                // before duplicates are removed ignoring case, so the first spelling wins. For
                // example, titles " Faust ", "faust" and a missing title give ["Faust"].
                return books.EnumerateArray()
                    .Select(book => book.TryGetProperty("title", out var title)
                        ? title.GetString()
                        : null)
                    .Where(title => !string.IsNullOrWhiteSpace(title))
                    .Select(title => title!.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (JsonException)
            {
                return Array.Empty<string>();
            }
            catch (IOException)
            {
                return Array.Empty<string>();
            }
        }
    }
}
