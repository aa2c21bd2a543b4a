/*
 * Hands out one shared WebView2 environment per user data folder, so every control in a feature
 * area uses the same profile. The feature getters only map to a folder and delegate to GetAsync,
 * which creates each environment once and caches it. EnsureAsync then binds a control to such an
 * environment and turns a failed initialization into an exception, which Describe can format for
 * display.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;

namespace DalroLia.App.Services;

/// <summary>
/// Ein gemeinsames <see cref="CoreWebView2Environment"/> pro Benutzerdatenordner.
/// </summary>
public static class WebView2Environments
{
    /// <summary>
    /// Held across the awaited creation, so a second caller for the same folder waits and then
    /// finds the cached environment instead of creating another.
    /// </summary>
    private static readonly SemaphoreSlim s_gate = new(1, 1);
    /// <summary>
    /// Keys compare case-insensitively, so folder paths that differ only in case share one
    /// environment.
    /// </summary>
    private static readonly Dictionary<string, CoreWebView2Environment> s_byFolder =
        new(StringComparer.OrdinalIgnoreCase);

    public static Task<CoreWebView2Environment> GetBooksAsync() =>
        GetAsync(AppDataPaths.GetWebView2BooksUserDataFolder());

    public static Task<CoreWebView2Environment> GetSitesAsync() =>
        GetAsync(AppDataPaths.GetWebView2SitesUserDataFolder());

    public static Task<CoreWebView2Environment> GetWebModuleAsync(string profileKey) =>
        GetAsync(AppDataPaths.GetWebView2WebModuleUserDataFolder(profileKey));

    public static Task<CoreWebView2Environment> GetWhatsAppAsync() =>
        GetAsync(AppDataPaths.GetWebView2WhatsAppUserDataFolder());

    public static Task<CoreWebView2Environment> GetEmailAsync() =>
        GetAsync(AppDataPaths.GetWebView2EmailUserDataFolder());

    /// <summary>
    /// Setzt das bevorzugte Farbschema des Profils auf hell.
    /// </summary>
    public static void KeepDocumentLight(CoreWebView2 core)
    {
        // A failure is only logged, and the control keeps its current color scheme.
        try
        {
            core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light;
        }
        catch (Exception ex)
        {
            AppLog.Warning("WebView", "WebView-Farbschema bleibt unverändert: " + ex.Message);
        }
    }

    private static async Task<CoreWebView2Environment> GetAsync(string userDataFolder)
    {
        await s_gate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (s_byFolder.TryGetValue(userDataFolder, out var existing))
            {
                return existing;
            }

            // If creation throws, nothing is cached and the exception propagates, so a later call
            // tries again.
            var created = await CoreWebView2Environment.CreateWithOptionsAsync(
                null,
                userDataFolder,
                new CoreWebView2EnvironmentOptions());
            s_byFolder[userDataFolder] = created;
            return created;
        }
        finally
        {
            // Released in finally so that a failed creation does not block every later caller.
            s_gate.Release();
        }
    }

    /// <summary>
    /// Legt die WebView2-Instanz an und wartet, bis sie initialisiert ist.
    /// Schlägt das fehl, wird die gemeldete Ausnahme geworfen.
    /// </summary>
    public static async Task EnsureAsync(WebView2 webView, CoreWebView2Environment environment)
    {
        // An already initialized control returns at once, even if it was created with a different
        // environment.
        if (webView.CoreWebView2 != null)
        {
            return;
        }

        Exception? initFailure = null;
        void OnInitialized(WebView2 sender, CoreWebView2InitializedEventArgs args)
        {
            if (initFailure == null)
            {
                // Only the first reported exception is kept.
                initFailure = args.Exception;
            }
        }

        webView.CoreWebView2Initialized += OnInitialized;
        try
        {
            await webView.EnsureCoreWebView2Async(environment);
        }
        finally
        {
            webView.CoreWebView2Initialized -= OnInitialized;
        }

        // Initialization can fail without the await throwing. In that case the error captured from
        // the event is rethrown, or a generic one if none was reported.
        if (webView.CoreWebView2 == null)
        {
            throw initFailure ?? new InvalidOperationException(
                "CoreWebView2 ist nach der Initialisierung null.");
        }
    }

    /// <summary>Anzeigetext für eine Ausnahme samt HRESULT.</summary>
    public static string Describe(Exception ex) =>
        $"{ex.GetType().Name}: {ex.Message} (HRESULT 0x{ex.HResult:X8})";
}
