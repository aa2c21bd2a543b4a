using Microsoft.Web.WebView2.Core;

namespace DalroLia.App.Views;

/// <summary>
/// Die Bücherbibliothek im WebView2: der Ordner der Bibliothek unter <see cref="BooksPage.VirtualHostName"/>,
/// der Leser (<c>reader/index.html</c>) öffnet die <c>library.json</c> daneben.
/// </summary>
public static class BooksVirtualHost
{
    /// <summary>
    /// Kept with '/' so it can be used in the URL; HasReadableShell swaps in the platform separator
    /// to check the same file on disk.
    /// </summary>
    private const string ReaderPath = "reader/index.html";

    public static string ReaderStartUrl => $"https://{BooksPage.VirtualHostName}/{ReaderPath}";

    /// <summary>Was beim Neuladen der Bibliothek aus dem Browserprofil geht, damit der Leser die neuen Dateien sieht.</summary>
    public static CoreWebView2BrowsingDataKinds BrowsingDataKinds =>
        CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage
        | CoreWebView2BrowsingDataKinds.ServiceWorkers;

    /// <summary>Ob Leser und library.json im Bibliotheksordner liegen.</summary>
    public static bool HasReadableShell(string rootPath) =>
        File.Exists(Path.Combine(rootPath, "library.json"))
        && File.Exists(Path.Combine(rootPath, ReaderPath.Replace('/', Path.DirectorySeparatorChar)));

    /// <summary>
    /// A relative root resolves against the process's current directory.
    /// </summary>
    public static string AbsoluteFolderPath(string rootPath) => Path.GetFullPath(rootPath);
}
