// Stands in for the HTML book catalog host (HttpBookCatalogClient.DefaultBaseUrl, https://www.catalog-host.example/books/):
// a plain static file server. GET <base>/<path> answers the file <folder>/<path> from a folder the test fills
// (manifest.json, book archives, page images); a file that is not there is 404, as on the real host.
using System.Net;

namespace DalroLia.Stubs;

public sealed class BookCatalogStandIn : StandInHandler
{
    private readonly string _folder;
    private readonly string _basePath;

    /// <param name="folder">The folder whose files the host serves.</param>
    /// <param name="basePath">The URL path the catalog lives under (the client's base URL path).</param>
    public BookCatalogStandIn(string folder, string basePath = "/books/")
    {
        _folder = Path.GetFullPath(folder);
        _basePath = "/" + basePath.Trim('/') + "/";
    }

    protected override HttpResponseMessage Handle(HttpRequestMessage request, byte[] body)
    {
        if (request.Method != HttpMethod.Get && request.Method != HttpMethod.Head)
            return Empty(HttpStatusCode.MethodNotAllowed);
        var path = Uri.UnescapeDataString(request.RequestUri!.AbsolutePath);
        if (!path.StartsWith(_basePath, StringComparison.Ordinal))
            return Empty(HttpStatusCode.NotFound);

        var file = Path.GetFullPath(Path.Combine(_folder, path[_basePath.Length..]));
        if (!file.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
            return Empty(HttpStatusCode.NotFound);

        var mime = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".json" => "application/json",
            ".zip" => "application/zip",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".html" or ".htm" => "text/html",
            _ => "application/octet-stream",
        };
        return Bytes(File.ReadAllBytes(file), mime);
    }
}
