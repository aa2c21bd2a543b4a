using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using DalroLia.App.Services;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Modules;

namespace DalroLia.App.Controls;

/// Einbindung einer Web‑App (<see cref="WebModule"/>) in der Fensterhülle. Die Seite lädt erst,
/// wenn das Modul zum ersten Mal angezeigt wird. Die WebView nutzt die WebView2‑Umgebung, die
/// <see cref="WebView2Environments.GetWebModuleAsync"/> für den Profilschlüssel des Moduls liefert.
/// Bei Lade- oder Verbindungsproblemen zeigt sie statt der Seite einen Hinweis.
public sealed partial class WebModuleView : UserControl
{
    private WebModule? _module;
    private Task? _ensureCore;
    private bool _closed;

    public WebModuleView()
    {
        InitializeComponent();

        // Offline-Hinweis: sobald die Verbindung wieder da ist und die Problemansicht steht, die
        // Seite noch einmal laden.
        Loaded += (_, _) => { System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged; };
        Unloaded += (_, _) => System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
    }

    public WebModule? Module => _module;

    /// Zeigt die Seite des Moduls ‑ lädt sie beim ersten Mal.
    public async Task ShowAsync(WebModule module)
    {
        // A second module with the same address only updates the title and keeps the loaded page.
        // Only a changed address reloads.
        bool newModule = _module is not null && _module.Url != module.Url;
        bool first = _module is null;
        _module = module;
        TitleText.Text = module.Title;
        // The address line is filled from the module only on the first call. After that,
        // NavigationStarting and SourceChanged keep it current.
        if (first) UrlText.Text = module.Url;
        if (first || newModule) await LoadAsync(new Uri(module.Url)).ConfigureAwait(true);
    }

    /// Gibt die WebView frei und meldet den Offline-Hinweis ab; danach lädt die Ansicht
    /// keine Seite mehr.
    public void Close()
    {
        // This is set before anything else so that loads already queued by the network handler, or
        // later loads, stop at the _closed check.
        _closed = true;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        try { WebView.Close(); }
        catch (Exception ex) { AppLog.Warning(nameof(WebView), $"{_module?.Title}: WebView konnte nicht sauber geschlossen werden ({ex.GetType().Name})."); }
    }

    private async Task LoadAsync(Uri target)
    {
        if (_closed) return;
        try
        {
            // The problem panel is reset first, so that a retry after an earlier failure shows the
            // WebView again unless a new problem comes up.
            ProblemPanel.Visibility = Visibility.Collapsed;
            WebView.Visibility = Visibility.Visible;
            // Ohne Netzanbindung gar nicht erst laden – statt der WebView2-Fehlerseite mit
            // ihrem englischen Standardtext.
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                ShowProblem("Keine Internetverbindung – die Seite kann gerade nicht geladen werden.");
                return;
            }
            LoadingBar.Visibility = Visibility.Visible;
            // The core is set up once and the task is shared, so the event handlers below are
            // attached only once, even when several loads overlap.
            _ensureCore ??= EnsureCoreAsync();
            try { await _ensureCore.ConfigureAwait(true); }
            catch { _ensureCore = null; throw; }   // WebView2 nicht verfügbar -> beim nächsten Mal erneut versuchen
            // Dieselbe Adresse erneut ansteuern würde nichts ändern – dann die Seite neu laden.
            if (WebView.Source == target) WebView.Reload();
            else WebView.Source = target;
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(WebView), $"{_module?.Title}: {WebView2Environments.Describe(ex)}", null);
            ShowProblem("Die Seite konnte nicht gestartet werden.");
        }
    }

    /// <summary>
    /// This needs _module to be set. LoadAsync is only reached after ShowAsync has assigned it, or
    /// from handlers that check it.
    /// </summary>
    private async Task EnsureCoreAsync()
    {
        // Die WebView2-Umgebung des Moduls kommt über seinen Profilschlüssel.
        CoreWebView2Environment environment = await WebView2Environments.GetWebModuleAsync(WebModules.ProfileKey(_module!)).ConfigureAwait(true);
        await WebView2Environments.EnsureAsync(WebView, environment).ConfigureAwait(true);
        var core = WebView.CoreWebView2;

        // Nur http(s)-, about-, blob- und data-Adressen laden; alles andere (z. B. file:-URLs)
        // wird blockiert.
        core.NavigationStarting += (_, args) =>
        {
            if (!IsLoadable(args.Uri))
            {
                args.Cancel = true;
                AppLog.Warning(nameof(WebView), $"{_module?.Title}: Link mit fremdem Protokoll blockiert.");
                return;
            }
            LoadingBar.Visibility = Visibility.Visible;
            UrlText.Text = args.Uri;
        };
        core.NavigationCompleted += (_, args) =>
        {
            LoadingBar.Visibility = Visibility.Collapsed;
            // OperationCanceled is excluded because a navigation cancelled in NavigationStarting,
            // or replaced by a newer one, must not cover the page with the problem panel.
            if (!args.IsSuccess && args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                // Only these statuses count as a lost connection. Every other failure gets the
                // general message.
                bool offline = args.WebErrorStatus is CoreWebView2WebErrorStatus.Timeout or CoreWebView2WebErrorStatus.ConnectionAborted
                    or CoreWebView2WebErrorStatus.Disconnected or CoreWebView2WebErrorStatus.CannotConnect or CoreWebView2WebErrorStatus.HostNameNotResolved;
                AppLog.Warning(nameof(WebView), $"{_module?.Title}: Navigation fehlgeschlagen ({args.WebErrorStatus}).");
                // Ersatz der englischen WebView2-Standardseite.
                ShowProblem(offline ? "Keine Internetverbindung – die Seite kann gerade nicht geladen werden." : "Die Seite konnte nicht geladen werden.");
            }
            else
            {
                ProblemPanel.Visibility = Visibility.Collapsed;
                WebView.Visibility = Visibility.Visible;
            }
            UpdateNavButtons();
        };
        core.SourceChanged += (_, _) => UrlText.Text = core.Source;
        core.HistoryChanged += (_, _) => UpdateNavButtons();
        // Popups/Ziel-Fenster bleiben in der Seite.
        core.NewWindowRequested += (_, args) =>
        {
            // Handled suppresses any separate window. Loadable targets open in this view; all
            // others are dropped without a message.
            args.Handled = true;
            if (IsLoadable(args.Uri)) core.Navigate(args.Uri);
        };
    }

    /// <summary>
    /// A relative or unparseable string is never loadable. Uri.Scheme is lowercase, so "HTTPS:"
    /// still matches.
    /// </summary>
    private static bool IsLoadable(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
        && parsed.Scheme is "http" or "https" or "about" or "blob" or "data";

    /// Die Verbindung ist (wieder) da: steht noch die Problemansicht, die Seite noch einmal
    /// laden.
    private void OnNetworkAvailabilityChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        // The event arrives off the UI thread, so the reload is queued on the dispatcher. _closed
        // is checked again inside, because Close can run between queuing and execution.
        if (!e.IsAvailable || _closed) return;
        DispatcherQueue?.TryEnqueue(() =>
        {
            // A reload happens only while the problem panel is showing, so a working page is never
            // interrupted.
            if (_closed || _module is null || ProblemPanel.Visibility != Visibility.Visible) return;
            _ = LoadAsync(new Uri(_module.Url));
        });
    }

    private void ShowProblem(string message)
    {
        LoadingBar.Visibility = Visibility.Collapsed;
        WebView.Visibility = Visibility.Collapsed;
        ProblemText.Text = message;
        ProblemPanel.Visibility = Visibility.Visible;
    }

    private void UpdateNavButtons()
    {
        BackButton.IsEnabled = WebView.CanGoBack;
        ForwardButton.IsEnabled = WebView.CanGoForward;
    }

    private void Back_Click(object sender, RoutedEventArgs e) { if (WebView.CanGoBack) WebView.GoBack(); }
    private void Forward_Click(object sender, RoutedEventArgs e) { if (WebView.CanGoForward) WebView.GoForward(); }
    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        if (_module is null) return;
        // "Neu laden" lädt die aktuelle Seite neu; ohne gültige aktuelle Adresse die Startseite
        // des Moduls.
        var core = WebView.CoreWebView2;
        // The current address is reused only if it is absolute and loadable, so a blocked or empty
        // source falls back to the module's start page.
        _ = LoadAsync(core is not null && Uri.TryCreate(core.Source, UriKind.Absolute, out var current) && IsLoadable(core.Source)
            ? current : new Uri(_module.Url));
    }

    private void Home_Click(object sender, RoutedEventArgs e)
    {
        // "Zur Startseite" – wie beim Modulstart.
        if (_module is not null) _ = LoadAsync(new Uri(_module.Url));
    }

    private void OpenBrowser_Click(object sender, RoutedEventArgs e)
    {
        string? url = WebView.CoreWebView2?.Source ?? _module?.Url;
        // The "http" prefix admits http and https only. about:, blob: and data: pages stay inside
        // the app.
        if (url is not null && IsLoadable(url) && url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }
}
