using System.IO.Compression;
using System.Text.Json;
using DalroLia.Core.Books;
using DalroLia.Infrastructure.Books;
using DalroLia.Stubs;
using Xunit;

namespace DalroLia.Tests.Outside;

/// <summary>The HTML book library synced from the catalog host (stand-in serving a folder) into the local folder.</summary>
public sealed class BookLibraryTests : IDisposable
{
    private readonly string _server = Directory.CreateTempSubdirectory("dalrolia-catalog-").FullName;
    private readonly string _local = Directory.CreateTempSubdirectory("dalrolia-books-").FullName;
    private readonly BookCatalogStandIn _catalog;

    public BookLibraryTests() => _catalog = new BookCatalogStandIn(_server);

    public void Dispose()
    {
        Directory.Delete(_server, recursive: true);
        Directory.Delete(_local, recursive: true);
    }

    private HtmlLibraryService Library() => new(
        new HttpBookCatalogClient(new HttpClient(_catalog), "https://books.example.test/books/"), _local);

    [Fact]
    public async Task Library_IsSyncedIntoTheLocalFolder_ThenReady_AndABookWhoseArchiveIsMissingIsReported()
    {
        File.WriteAllText(Path.Combine(_server, "manifest.json"), """
            { "books": [
              { "id": "physik", "title": "Physik 7", "path": "physik", "archive": "physik.zip" },
              { "id": "chemie", "title": "Chemie 8", "path": "chemie", "archive": "chemie.zip", "pageCount": 2 } ] }
            """);
        Directory.CreateDirectory(Path.Combine(_server, "physik"));
        using (var zip = ZipFile.Open(Path.Combine(_server, "physik", "physik.zip"), ZipArchiveMode.Create))
        using (var page = new StreamWriter(zip.CreateEntry("index.html").Open()))
            page.Write("<h1>Physik 7</h1>");
        var library = Library();
        Assert.False(library.IsReady);

        var result = await library.SyncAsync();

        Assert.True(result.Ok);
        Assert.Equal(1, result.DownloadedCount);
        Assert.Contains("Chemie 8", Assert.Single(result.Warnings));
        Assert.True(library.IsReady);
        Assert.True(File.Exists(Path.Combine(_local, "reader", "index.html"))); // BooksVirtualHost.HasReadableShell
        Assert.Equal("<h1>Physik 7</h1>", File.ReadAllText(Path.Combine(_local, "physik", "index.html")));
        using var listed = JsonDocument.Parse(File.ReadAllText(Path.Combine(_local, "library.json")));
        var listedBook = Assert.Single(listed.RootElement.GetProperty("books").EnumerateArray());
        Assert.Equal("physik", listedBook.GetProperty("id").GetString());
        Assert.Equal(["index.html"], listedBook.GetProperty("pages").EnumerateArray().Select(p => p.GetString())); // what the reader opens

        var asked = _catalog.Requests.Count;
        var again = await library.SyncAsync();
        Assert.Equal((true, 0, false), (again.Ok, again.DownloadedCount, again.CatalogUpdated));
        Assert.DoesNotContain(_catalog.Requests.Skip(asked), r => r.Contains("physik"));
    }

    [Fact]
    public async Task ACatalogWithoutManifest_IsReported_AndLeavesNoLibrary()
    {
        var library = Library();

        var result = await library.SyncAsync();

        Assert.False(result.Ok);
        Assert.StartsWith("Buchkatalog nicht erreichbar", result.Detail);
        Assert.False(library.IsReady);
    }
}
