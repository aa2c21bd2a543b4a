/*
 * Builds the app's local data paths from one root below LocalApplicationData. GetRoot creates the
 * root on every call, and the getters wrapped in Ensure create their own folder too. The database
 * path and the WebView2 profile folders are only composed, so at most their root exists.
 */
using System.IO;

namespace DalroLia.Core.Data;

/// <summary>
/// Folders of the app's local data, all under the user's local application data
/// folder (<c>%LOCALAPPDATA%\DalroLia</c>).
/// </summary>
public static class AppDataPaths
{
    public static string GetRoot()
        => Ensure(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            DatabaseBootstrap.AppFolderName));

    /// <summary>
    /// The file itself is not created; GetRoot guarantees only its folder.
    /// </summary>
    public static string GetDatabasePath()
        => Path.Combine(GetRoot(), DatabaseBootstrap.DatabaseFileName);

    public static string GetSecretsDirectory()
        => Ensure(Path.Combine(GetRoot(), "secrets"));

    public static string GetAttachmentCacheRoot()
        => Ensure(Path.Combine(GetRoot(), "attachments"));

    public static string GetPrintFolder()
        => Ensure(Path.Combine(GetRoot(), "print"));

    public static string GetWebView2EmailUserDataFolder()
        => Path.Combine(GetRoot(), "WebView2", "Email");

    public static string GetWebView2BooksUserDataFolder()
        => Path.Combine(GetRoot(), "WebView2", "Books");

    public static string GetWebView2SitesUserDataFolder()
        => Path.Combine(GetRoot(), "WebView2", "Sites");

    public static string GetWebView2WhatsAppUserDataFolder()
        => Path.Combine(GetRoot(), "WebView2", "WhatsApp");

    /// <summary>One profile folder per web module, so their sign-ins stay apart.</summary>
    public static string GetWebView2WebModuleUserDataFolder(string profileKey)
        => Path.Combine(GetRoot(), "WebView2", "Modules", profileKey);

    /// <summary>
    /// Directory.CreateDirectory does nothing for an existing folder, so every getter can be called
    /// repeatedly.
    /// </summary>
    private static string Ensure(string folder)
    {
        Directory.CreateDirectory(folder);
        return folder;
    }
}
