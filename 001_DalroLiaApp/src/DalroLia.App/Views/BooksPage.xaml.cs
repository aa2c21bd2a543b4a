/*
 * Shows a local HTML book library inside a WebView2 control, syncs it through the library service,
 * and reports progress and errors in a banner and an error panel. On first load, BootstrapAsync
 * shows the reader at once if the library is already usable and syncs in the background. Otherwise
 * it runs a blocking sync with progress and shows the reader afterwards. EnsureWebViewAsync
 * creates the WebView2 core under a gate shared by all instances of the page. FinishCoreSetupAsync
 * then attaches navigation handlers, injects a list-layout script, maps the virtual host onto the
 * library folder and navigates. Navigations to any other host are cancelled.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using DalroLia.App.Services;
using DalroLia.Core.Books;
using DalroLia.Core.Diagnostics;

namespace DalroLia.App.Views;

public sealed partial class BooksPage : Page
{
    /// <summary>
    /// The only host IsAllowedBooksUri lets the WebView navigate to; EnsureVirtualHostMapping
    /// serves it from the local library folder.
    /// </summary>
    public const string VirtualHostName = "books.velrorix.localhost";
    public static readonly string ReaderStartUrl =
        BooksVirtualHost.ReaderStartUrl;

    /// <summary>
    /// Static, so it is shared by every BooksPage instance: only one caller at a time can create a
    /// WebView2 environment for this control type.
    /// </summary>
    private static readonly SemaphoreSlim s_booksEnvGate = new SemaphoreSlim(1, 1);

    private readonly IHtmlLibraryService _library;
    private readonly StatusBannerController _progressBanner;
    /// <summary>
    /// Token source of the most recent sync; each new sync cancels the previous one, and leaving
    /// the page cancels it too.
    /// </summary>
    private CancellationTokenSource? _syncCts;
    private bool _loaded;
    /// <summary>
    /// Set once FinishCoreSetupAsync has run and never cleared afterwards; after a sync that
    /// changed content, it decides between a plain reload and full WebView setup.
    /// </summary>
    private bool _coreReady;
    private bool _virtualHostMapped;
    private bool _listScriptRegistered;
    private bool _handlersAttached;
    /// <summary>
    /// Folder behind the current mapping, compared case-insensitively to decide whether the old
    /// mapping must be cleared first.
    /// </summary>
    private string? _mappedFolder;

    public BooksPage()
    {
        InitializeComponent();
        // The library service comes from the application's service container; GetRequiredService
        // throws if it is not registered.
        _library = App.Services.GetRequiredService<IHtmlLibraryService>();
        // The banner controller drives the progress panel, its detail text and its close button,
        // under the log category used throughout this page.
        _progressBanner = new StatusBannerController(ProgressPanel, ProgressDetail, ProgressCloseButton, "Bücher");
        Loaded += BooksPage_Loaded;
    }

    /// <summary>
    /// When the page is shown again and its core already exists, the handlers removed in
    /// OnNavigatedFrom are re-attached and the mapping is refreshed, in case the library root path
    /// has changed.
    /// </summary>
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (WebView.CoreWebView2 is { } c)
        {
            AttachCoreHandlers(c);
            EnsureVirtualHostMapping(c);
        }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Leaving the page cancels any running sync, so its progress callbacks stop updating
        // controls that are off screen.
        _syncCts?.Cancel();
        DetachCoreHandlers();
    }

    private async void BooksPage_Loaded(object? sender, RoutedEventArgs e)
    {
        // Loaded can fire again whenever the page re-enters the visual tree; this flag limits
        // bootstrapping to once per page instance.
        if (_loaded)
            return;
        _loaded = true;

        await BootstrapAsync().ConfigureAwait(true);
    }

    private async void Sync_Click(object? sender, RoutedEventArgs e)
    {
        await RunManualSyncAsync().ConfigureAwait(true);
    }

    private async Task BootstrapAsync()
    {
        ErrorPanel.Visibility = Visibility.Collapsed;

        // A usable local library is shown immediately, and the sync result is awaited only in the
        // discarded background task.
        if (_library.IsReady)
        {
            await EnsureWebViewAsync(navigate: true).ConfigureAwait(true);
            _ = SyncInBackgroundAsync();
            return;
        }

        // No usable library yet, so the reader can only appear after this sync finishes.
        var result = await SyncWithUiAsync(showProgress: true).ConfigureAwait(true);
        if (result.Ok && _library.IsReady)
        {
            await EnsureWebViewAsync(navigate: true).ConfigureAwait(true);
            return;
        }

        // The log flag is result.Ok because a failed sync was already logged as an error by
        // SyncWithUiAsync; logging is done here only when the sync succeeded but the library is
        // still not ready.
        ShowError(
            string.IsNullOrWhiteSpace(result.Detail)
                ? "Bücher konnten nicht geladen werden."
                : result.Detail,
            result.Ok);
    }

    /// <summary>
    /// Started fire-and-forget, so exceptions are swallowed here instead of surfacing as unobserved
    /// task faults.
    /// </summary>
    private async Task SyncInBackgroundAsync()
    {
        try
        {
            var result = await SyncWithUiAsync(showProgress: false).ConfigureAwait(true);
            // The reader is reloaded only when files or the catalog changed and the WebView is
            // already set up; otherwise the page shown at startup stays as it is.
            if (result.Ok && (result.DownloadedCount > 0 || result.CatalogUpdated) && _coreReady)
                await ReloadReaderAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    private async Task RunManualSyncAsync()
    {
        ErrorPanel.Visibility = Visibility.Collapsed;

        var result = await SyncWithUiAsync(showProgress: true).ConfigureAwait(true);
        // The error panel is used only when the sync failed and nothing local can be shown; a
        // failure with a ready library leaves the reader visible and the error in the banner only.
        if (!result.Ok && !_library.IsReady)
        {
            ShowError(result.Detail, log: false);
            return;
        }

        if (!_library.IsReady)
            return;

        // After a change, a ready core gets ReloadReaderAsync, which clears browsing data. Without
        // a ready core, the full setup is run, which navigates as well.
        if (result.DownloadedCount > 0 || result.CatalogUpdated)
        {
            if (_coreReady)
                await ReloadReaderAsync().ConfigureAwait(true);
            else
                await EnsureWebViewAsync(navigate: true).ConfigureAwait(true);
        }
        else
        {
            // With no change, the reader is still navigated again, which also recovers a WebView
            // that had not been set up yet.
            await EnsureWebViewAsync(navigate: true).ConfigureAwait(true);
        }
    }

    private async Task<BookSyncResult> SyncWithUiAsync(bool showProgress)
    {
        // Starting a sync cancels the one already running, so at most one sync holds a live token.
        _syncCts?.Cancel();
        _syncCts = new CancellationTokenSource();
        var ct = _syncCts.Token;

        // The button stays disabled until the finally block, whatever the outcome.
        SyncButton.IsEnabled = false;
        if (showProgress)
        {
            _progressBanner.KeepVisible();
            ProgressTitle.Text = _library.IsReady ? "Bücher werden aktualisiert…" : "Erster Start: Bücher werden geladen…";
            ProgressDetail.Text = _library.IsReady
                ? "library.json von books-server.example…"
                : "Einmalig. Danach lesen Sie die Bücher offline. Das kann einige Minuten dauern.";
            DownloadProgressBar.IsIndeterminate = true;
            DownloadProgressBar.Value = 0;
        }

        // Progress<T> created on the UI thread posts its callbacks back to that thread, so the
        // controls can be updated directly.
        var progress = new Progress<BookDownloadProgress>(p =>
        {
            if (!p.IsComplete)
                _progressBanner.KeepVisible();
            ProgressDetail.Text = p.Message;
            // An unknown total shows an indeterminate bar: with BytesTotal 0 and IsComplete false
            // the bar spins. A fraction such as 1.2 is clamped to 1 before display.
            if (p.IsIndeterminate || (p.BytesTotal <= 0 && !p.IsComplete))
            {
                DownloadProgressBar.IsIndeterminate = true;
            }
            else
            {
                DownloadProgressBar.IsIndeterminate = false;
                DownloadProgressBar.Value = Math.Clamp(p.OverallFraction, 0, 1);
            }

            if (!string.IsNullOrWhiteSpace(p.CurrentBookTitle))
                ProgressTitle.Text = p.CurrentBookTitle;
        });

        try
        {
            var result = await _library.SyncAsync(progress, ct).ConfigureAwait(true);
            foreach (var warning in result.Warnings)
                AppLog.Warning("Bücher", warning);
            var changed = result.DownloadedCount > 0 || result.CatalogUpdated;
            // Level order: failure is Error, any warnings is Warning, a change is Info, otherwise
            // Debug. For example, Ok with no warnings, 0 downloads and no catalog update gives
            // Debug.
            var logLevel = !result.Ok
                ? AppLogLevel.Error
                : result.Warnings.Count > 0
                    ? AppLogLevel.Warning
                    : changed
                        ? AppLogLevel.Info
                        : AppLogLevel.Debug;

            // A quiet background sync with nothing changed and no warnings only writes a log line
            // and hides the banner; every other case shows the outcome.
            if (showProgress || changed || logLevel >= AppLogLevel.Warning)
            {
                ShowSyncOutcome(result.Detail, logLevel);
            }
            else
            {
                AppLog.Info("Bücher", result.Detail);
                _progressBanner.Hide();
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including a newer sync replacing this one, is reported at Debug level
            // and returned as a failed result, not rethrown.
            ShowSyncOutcome("Abgebrochen.", AppLogLevel.Debug);
            return new BookSyncResult { Ok = false, Detail = "Abgebrochen." };
        }
        catch (Exception ex)
        {
            ShowSyncOutcome(ex.Message, AppLogLevel.Error);
            return new BookSyncResult { Ok = false, Detail = ex.Message };
        }
        finally
        {
            SyncButton.IsEnabled = true;
        }
    }

    private void ShowSyncOutcome(string detail, AppLogLevel level, bool log = true)
    {
        ProgressTitle.Text = level switch
        {
            AppLogLevel.Warning => "Hinweis",
            AppLogLevel.Error => "Fehler",
            _ => "Fertig",
        };
        DownloadProgressBar.IsIndeterminate = false;
        // Errors reset the bar to empty; every other outcome shows it as full.
        DownloadProgressBar.Value = level == AppLogLevel.Error ? 0 : 1;
        _progressBanner.Show(detail, level, log);
    }

    private async Task EnsureWebViewAsync(bool navigate)
    {
        try
        {
            ErrorPanel.Visibility = Visibility.Collapsed;

            // Without the readable shell files there is nothing to map, so the error is shown
            // before any WebView work starts.
            if (!BooksVirtualHost.HasReadableShell(_library.RootPath))
            {
                ShowError("Lokale Bücher-Dateien fehlen (library.json / reader). Bitte „Aktualisieren“ drücken.");
                return;
            }

            if (WebView.CoreWebView2 is not null)
            {
                await FinishCoreSetupAsync(WebView.CoreWebView2, navigate).ConfigureAwait(true);
                return;
            }

            // Checked again after taking the gate, because another call on this page, such as a
            // manual sync during bootstrap, may have created the core while this one was waiting.
            await s_booksEnvGate.WaitAsync().ConfigureAwait(true);
            try
            {
                if (WebView.CoreWebView2 is not null)
                {
                    await FinishCoreSetupAsync(WebView.CoreWebView2, navigate).ConfigureAwait(true);
                    return;
                }

                var env = await WebView2Environments.GetBooksAsync().ConfigureAwait(true);
                await WebView2Environments.EnsureAsync(WebView, env).ConfigureAwait(true);
            }
            finally
            {
                s_booksEnvGate.Release();
            }

            // After EnsureAsync the core is expected to exist, hence the null-forgiving operator;
            // if it does not, the exception is reported by the catch below.
            await FinishCoreSetupAsync(WebView.CoreWebView2!, navigate).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowError(
                "WebView2 konnte nicht gestartet werden – " + WebView2Environments.Describe(ex));
        }
    }

    private async Task FinishCoreSetupAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, bool navigate)
    {
        // Setup order matters: handlers and the document-created script must be in place before
        // Navigate, or the first page load would run without the host filter and the list layout.
        WebView2Environments.KeepDocumentLight(core);
        AttachCoreHandlers(core);
        await EnsureListModeScriptAsync(core);
        EnsureVirtualHostMapping(core);
        _coreReady = true;
        WebView.Visibility = Visibility.Visible;

        if (navigate)
            core.Navigate(ReaderStartUrl);
    }

    private void EnsureVirtualHostMapping(Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        var folder = BooksVirtualHost.AbsoluteFolderPath(_library.RootPath);

        try
        {
            // A mapping for this other host name is removed on every call; failures are ignored,
            // so the call is harmless when no such mapping exists.
            core.ClearVirtualHostNameToFolderMapping("books.velrorix.local");
        }
        catch
        {
        }

        // If the library folder moved, the old mapping is cleared before the host is mapped to the
        // new path.
        if (_virtualHostMapped
            && !string.Equals(_mappedFolder, folder, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                core.ClearVirtualHostNameToFolderMapping(VirtualHostName);
            }
            catch
            {
            }
        }

        core.SetVirtualHostNameToFolderMapping(
            VirtualHostName,
            folder,
            Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
        _mappedFolder = folder;
        _virtualHostMapped = true;
    }

    private async Task EnsureListModeScriptAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        if (_listScriptRegistered)
            return;

        // Runs on every new document before its own scripts, but acts only when the URL query
        // contains an app parameter. It marks the root element, adds one style element, which its
        // id keeps from duplicating, and relabels the shelf, header and back button. It also
        // removes empty slots. A MutationObserver on the shelf's child list reapplies these
        // changes whenever the page re-renders the shelf. Errors inside the script are swallowed.
        const string script =
            "(function () {\r\n"
            + "  try {\r\n"
            + "    var params = new URLSearchParams(location.search || '');\r\n"
            + "    if (!params.has('app')) return;\r\n"
            + "\r\n"
            + "    document.documentElement.dataset.app = '1';\r\n"
            + "\r\n"
            + "    if (!document.getElementById('selvarel-app-list-css')) {\r\n"
            + "      var style = document.createElement('style');\r\n"
            + "      style.id = 'selvarel-app-list-css';\r\n"
            + "      style.textContent = [\r\n"
            + "        'html[data-app=\"1\"] .shelf-view{',\r\n"
            + "        'background:#fff!important;color:#17293A!important;',\r\n"
            + "        'padding:0!important;overflow-y:auto;',\r\n"
            + "        '}',\r\n"
            + "        'html[data-app=\"1\"] .shelf-head{',\r\n"
            + "        'display:flex;justify-content:space-between;align-items:center;',\r\n"
            + "        'max-width:none!important;margin:0!important;',\r\n"
            + "        'padding:10px 14px!important;background:#17293A;color:#fff;',\r\n"
            + "        '}',\r\n"
            + "        'html[data-app=\"1\"] .shelf-head h1{',\r\n"
            + "        'margin:0!important;font:600 12px/1.2 var(--font-ui,Segoe UI,sans-serif)!important;',\r\n"
            + "        'letter-spacing:.12em!important;text-transform:uppercase!important;color:#fff!important;',\r\n"
            + "        '}',\r\n"
            + "        'html[data-app=\"1\"] .shelf-head .sub{',\r\n"
            + "        'margin:4px 0 0!important;color:#9db3c9!important;font-size:12px!important;',\r\n"
            + "        'letter-spacing:.04em!important;text-transform:none!important;',\r\n"
            + "        '}',\r\n"
            + "        'html[data-app=\"1\"] .shelf-head .btn{color:#e9f1f8!important;}',\r\n"
            + "        'html[data-app=\"1\"] .resume{',\r\n"
            + "        'max-width:none!important;margin:10px 14px!important;border-radius:0!important;',\r\n"
            + "        'background:#e9f1f8!important;border:1px solid #e9f1f8!important;',\r\n"
            + "        'border-left:3px solid #F26B3A!important;color:#17293A!important;',\r\n"
            + "        '}',\r\n"
            + "        'html[data-app=\"1\"] .resume .t small{color:#5a6b7d!important;}',\r\n"
            + "        'html[data-app=\"1\"] .resume .t b{color:#17293A!important;}',\r\n"
            + "        'html[data-app=\"1\"] .shelf{',\r\n"
            + "        'display:flex!important;flex-direction:column!important;gap:0!important;',\r\n"
            + "        'max-width:none!important;margin:0!important;',\r\n"
            + "        '}',\r\n"
            + "        'html[data-app=\"1\"] .slot{',\r\n"
            + "        'flex-direction:row!important;align-items:center!important;justify-content:flex-start!important;',\r\n"
            + "        'gap:12px!important;min-height:0!important;padding:10px 14px!important;',\r\n"
            + "        'background:#fff!important;border:0!important;border-bottom:1px solid #e9f1f8!important;',\r\n"
            + "        '}',\r\n"
            + "        'html[data-app=\"1\"] .slot.empty{display:none!important;}',\r\n"
            + "        'html[data-app=\"1\"] .slot::before,html[data-app=\"1\"] .slot::after{display:none!important;content:none!important;}',\r\n"
            + "        'html[data-app=\"1\"] .book{',\r\n"
            + "        'width:44px!important;aspect-ratio:1/1.5!important;filter:none!important;',\r\n"
            + "        'flex-shrink:0!important;perspective:none!important;',\r\n"
            + "        '}',\r\n"
            + "        'html[data-app=\"1\"] .book:hover{transform:none!important;}',\r\n"
            + "        'html[data-app=\"1\"] .book .cover{',\r\n"
            + "        'transform:none!important;border-radius:2px!important;',\r\n"
            + "        'box-shadow:0 1px 3px rgba(23,41,58,.18);',\r\n"
            + "        '}',\r\n"
            + "        'html[data-app=\"1\"] .book:hover .cover{transform:none!important;}',\r\n"
            + "        'html[data-app=\"1\"] .book .cover::after{display:none!important;}',\r\n"
            + "        'html[data-app=\"1\"] .book .ring,html[data-app=\"1\"] .book .badge{display:none!important;}',\r\n"
            + "        'html[data-app=\"1\"] .meta{',\r\n"
            + "        'text-align:left!important;color:#5a6b7d!important;font-size:12px!important;',\r\n"
            + "        'margin:0!important;flex:1;min-width:0;',\r\n"
            + "        '}',\r\n"
            + "        'html[data-app=\"1\"] .meta b{',\r\n"
            + "        'display:block;color:#17293A!important;font-size:14px!important;font-weight:600!important;',\r\n"
            + "        'margin-bottom:2px;white-space:normal;',\r\n"
            + "        '}',\r\n"
            + "        'html[data-app=\"1\"] .notice{color:#17293A!important;margin:14px!important;}',\r\n"
            + "        'html[data-app=\"1\"] #backBtn{letter-spacing:0;}'\r\n"
            + "      ].join('');\r\n"
            + "      (document.head || document.documentElement).appendChild(style);\r\n"
            + "    }\r\n"
            + "\r\n"
            + "    function applyListChrome() {\r\n"
            + "      document.body && (document.body.dataset.layout = 'list');\r\n"
            + "      var h1 = document.querySelector('.shelf-head h1');\r\n"
            + "      if (h1) h1.textContent = 'Bibliothek';\r\n"
            + "      var shelf = document.getElementById('shelf');\r\n"
            + "      if (shelf) shelf.setAttribute('aria-label', 'Bibliothek');\r\n"
            + "      var back = document.getElementById('backBtn');\r\n"
            + "      if (back) {\r\n"
            + "        back.textContent = '← Bibliothek';\r\n"
            + "        back.setAttribute('aria-label', 'Zurück zur Bibliothek');\r\n"
            + "      }\r\n"
            + "      document.querySelectorAll('.slot.empty').forEach(function (n) { n.remove(); });\r\n"
            + "    }\r\n"
            + "\r\n"
            + "    if (document.readyState === 'loading') {\r\n"
            + "      document.addEventListener('DOMContentLoaded', applyListChrome, { once: true });\r\n"
            + "    } else {\r\n"
            + "      applyListChrome();\r\n"
            + "    }\r\n"
            + "\r\n"
            + "    var obs = new MutationObserver(function () { applyListChrome(); });\r\n"
            + "    var startObs = function () {\r\n"
            + "      var shelf = document.getElementById('shelf');\r\n"
            + "      if (shelf) obs.observe(shelf, { childList: true });\r\n"
            + "      applyListChrome();\r\n"
            + "    };\r\n"
            + "    if (document.getElementById('shelf')) startObs();\r\n"
            + "    else document.addEventListener('DOMContentLoaded', startObs, { once: true });\r\n"
            + "  } catch (e) { /* ignore */ }\r\n"
            + "})();";

        // Registered once per page instance; the flag stops repeated setups from stacking copies
        // of the script on the same core.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
        _listScriptRegistered = true;
    }

    private async Task ReloadReaderAsync()
    {
        var core = WebView.CoreWebView2;
        if (core is null)
            return;

        try
        {
            // Clearing the configured browsing-data kinds can fail; the failure is ignored, so the
            // remap and navigation still happen.
            await core.Profile.ClearBrowsingDataAsync(BooksVirtualHost.BrowsingDataKinds);
        }
        catch
        {
        }

        EnsureVirtualHostMapping(core);
        core.Navigate(ReaderStartUrl);
    }

    private void AttachCoreHandlers(Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        // The flag keeps repeated setup calls from subscribing the handlers twice, which would run
        // each handler twice per navigation.
        if (_handlersAttached)
            return;
        core.NavigationStarting += Core_NavigationStarting;
        core.NavigationCompleted += Core_NavigationCompleted;
        _handlersAttached = true;
    }

    private void DetachCoreHandlers()
    {
        // Without a core there is nothing to detach; the flag then stays set, so
        // AttachCoreHandlers on a later core will skip subscribing.
        if (!_handlersAttached || WebView.CoreWebView2 is null)
            return;
        WebView.CoreWebView2.NavigationStarting -= Core_NavigationStarting;
        WebView.CoreWebView2.NavigationCompleted -= Core_NavigationCompleted;
        _handlersAttached = false;
    }

    private void Core_NavigationStarting(
        Microsoft.Web.WebView2.Core.CoreWebView2 sender,
        Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs args)
    {
        // Every navigation, including the first one, is checked; anything outside the virtual host
        // is cancelled before it loads.
        if (!IsAllowedBooksUri(args.Uri))
            args.Cancel = true;
    }

    private void Core_NavigationCompleted(
        Microsoft.Web.WebView2.Core.CoreWebView2 sender,
        Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs args)
    {
        if (args.IsSuccess)
        {
            ErrorPanel.Visibility = Visibility.Collapsed;
            WebView.Visibility = Visibility.Visible;
            return;
        }

        // Cancelled navigations, such as those stopped by Core_NavigationStarting or replaced by a
        // newer Navigate, are not treated as errors.
        if (args.WebErrorStatus == Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.OperationCanceled)
            return;

        // A missing shell is reported in preference to the raw WebView error status, because the
        // user's remedy is a fresh sync.
        if (!BooksVirtualHost.HasReadableShell(_library.RootPath))
        {
            ShowError("Bücher-Reader nicht erreichbar (lokale Dateien fehlen). Bitte „Aktualisieren“ drücken.");
            return;
        }

        ShowError(
            $"Bücher-Reader konnte nicht geladen werden " +
            $"(WebView: {args.WebErrorStatus}). " +
            $"Prüfe books.velrorix.localhost-Mapping.");
    }

    /// <summary>
    /// Only the host is compared, case-insensitively; scheme, port and path are not checked. A
    /// relative or unparsable URI is rejected, and so is an absolute one with an empty host, such
    /// as about:blank.
    /// </summary>
    internal static bool IsAllowedBooksUri(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
            return false;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
            return false;
        return parsed.Host.Equals(VirtualHostName, StringComparison.OrdinalIgnoreCase);
    }

    private void ShowError(string message, bool log = true)
    {
        WebView.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Visible;
        // The retry hint is added only while no library is ready, because the first open depends
        // on a download.
        ErrorText.Text = _library.IsReady
            ? message
            : message + "\n\nBeim ersten Öffnen werden die Bücher heruntergeladen. " +
              "Klicken Sie oben rechts auf „Aktualisieren“, um es erneut zu versuchen.";
        // Also pushes the message to the banner at Error level; the log flag lets callers skip
        // logging when the failure was already logged.
        ShowSyncOutcome(message, AppLogLevel.Error, log);
    }
}
