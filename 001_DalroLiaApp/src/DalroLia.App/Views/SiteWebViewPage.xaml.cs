/*
 * Hosts a WebView2 page that loads a start address taken from the navigation parameter, tracks the
 * main document's HTTP status across redirects, and swaps the view for a notice panel when the
 * network is gone or a navigation fails. Explicit loads go through LoadAsync, which checks
 * connectivity, creates the WebView2 core once through a shared pending task, and then sets Source
 * or reloads. Core handlers attached after initialization pass start, response and completion data
 * to SiteNavigationRules, whose classification decides between logging, showing a problem, or
 * running the one-shot RetryAfterLogin callback. Network events are moved onto the UI thread and
 * reload automatically only while the offline notice is shown.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using DalroLia.App.Services;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Web;
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Windows.System;

namespace DalroLia.App.Views
{
    /// <summary>
    /// Zeigt eine Website in WebView2. Offline oder bei einem Fehler erscheint ein Hinweis mit Wiederholen;
    /// kehrt das Netzwerk zurück, wird die Seite neu geladen.
    /// </summary>
    public sealed partial class SiteWebViewPage : Page
    {
        /// <summary>
        /// Pending core initialization shared by every LoadAsync call, so overlapping loads await
        /// the same task; it is reset to null when initialization fails.
        /// </summary>
        private Task _ensureCore;
        /// <summary>
        /// Set by ShowProblem: true for a connectivity notice, false for an HTTP or navigation
        /// error. Only a connectivity notice allows an automatic reload when the network returns.
        /// </summary>
        private bool _offline;
        /// <summary>
        /// True while an HTTP or navigation error is shown; a later network loss then does not
        /// overwrite that message.
        /// </summary>
        private bool _httpStatusShown;
        /// <summary>
        /// Status of the main document for the current navigation, reset to 0 on
        /// NavigationStarting; 0 means no matching response has been seen.
        /// </summary>
        private int _documentStatus;
        /// <summary>
        /// Address whose response counts as the main document; it moves to the redirect target so
        /// the final status is the one recorded.
        /// </summary>
        private string? _navigationUri;
        /// <summary>
        /// Last one-time ticket address that was actually loaded; SiteNavigationRules uses it to
        /// refuse automatic reloads of that ticket.
        /// </summary>
        private string? _startedTicketUri;
        private Uri _startUri = new Uri("https://www.site.example/app.php");

        public SiteWebViewPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called at most once, after a successful navigation that lands on a path containing
        /// "login"; it is cleared after any successful navigation.
        /// </summary>
        public Func<Task>? RetryAfterLogin { get; set; }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            TitleText.Text = "Website";
            if (e.Parameter is string tag && !string.IsNullOrWhiteSpace(tag))
            {
                // A known tag supplies both the address and the title; otherwise the parameter is
                // used if it parses as an absolute URI.
                var start = SiteWebDestinations.StartUrlForTag(tag);
                if (start != null)
                {
                    _startUri = new Uri(start);
                    TitleText.Text = SiteWebDestinations.TitleForTag(tag) ?? "Website";
                }
                else if (Uri.TryCreate(tag, UriKind.Absolute, out var parameterUri))
                {
                    // Roher Adressparameter; sonstige Werte behalten den Standard.
                    _startUri = parameterUri;
                }
            }
            UrlText.Text = _startUri.AbsoluteUri;
            // Removed again in OnNavigatedFrom so a page that has been left no longer reacts to
            // network changes.
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            await LoadAsync(_startUri, automatic: false);
        }

        /// <summary>Öffnet ein absolutes Ziel innerhalb des aktuellen Website-Rahmens.</summary>
        public void OpenTarget(Uri target)
        {
            // Also becomes the fallback for CurrentOrStartUri. The load is not awaited; LoadAsync
            // handles its own failures.
            _startUri = target;
            TitleText.Text = "Selleno";
            UrlText.Text = target.AbsoluteUri;
            _ = LoadAsync(target, automatic: false);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            base.OnNavigatedFrom(e);
        }

        private async Task LoadAsync(Uri target, bool automatic = false)
        {
            try
            {
                // Only automatic reloads are checked here; manual reloads may open a one-time
                // ticket again.
                if (automatic && !SiteNavigationRules.AllowsAutomaticReload(target, _startedTicketUri))
                {
                    AppLog.Info("WebView",
                        $"{TitleText.Text}: Einmal-Ticket wird nicht automatisch neu geladen.");
                    return;
                }
                ErrorText.Visibility = Visibility.Collapsed;
                // The offline notice is shown before the core is created, so no WebView2 work
                // happens without a network.
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    AppLog.Warning("WebView", $"{TitleText.Text}: kein Netzwerk");
                    ShowProblem("Keine Internetverbindung – die Seite kann gerade nicht geladen werden.",
                        offline: true);
                    return;
                }
                HideOffline();
                LoadingBar.Visibility = Visibility.Visible;

                // The environment is chosen once, based on _startUri at the moment the first load
                // happens; later targets reuse it.
                if (_ensureCore == null)
                {
                    _ensureCore = EnsureCoreAsync();
                }
                try
                {
                    await _ensureCore;
                }
                catch
                {
                    // Fehlgeschlagene Initialisierung nicht festhalten,
                    // sonst wirkt die Seite dauerhaft tot.
                    _ensureCore = null;
                    throw;
                }

                // The ticket is recorded only after the core is ready, immediately before
                // navigation starts.
                if (SiteNavigationRules.IsOneTimeTicket(target))
                {
                    _startedTicketUri = target.AbsoluteUri;
                }
                // If the target equals the current Source, the page is reloaded explicitly instead
                // of being reassigned.
                if (WebView.Source == target)
                {
                    WebView.Reload();
                }
                else
                {
                    WebView.Source = target;
                }
            }
            catch (Exception exception)
            {
                // Covers core start failures, including the exception rethrown above. The inline
                // ErrorText is used here, not the offline panel.
                LoadingBar.Visibility = Visibility.Collapsed;
                ErrorText.Text = $"WebView2 konnte nicht gestartet werden – {WebView2Environments.Describe(exception)}";
                ErrorText.Visibility = Visibility.Visible;
                AppLog.Error("WebView", $"{TitleText.Text}: {ErrorText.Text}");
            }
        }

        private async Task EnsureCoreAsync()
        {
            // One specific host gets its own environment; every other site shares the general
            // sites environment.
            var environment = await (_startUri.Host == "web.whatsapp.com" ? WebView2Environments.GetWhatsAppAsync() : WebView2Environments.GetSitesAsync()).ConfigureAwait(true);
            await WebView2Environments.EnsureAsync(WebView, environment).ConfigureAwait(true);
            AttachCoreHandlers(WebView.CoreWebView2);
        }

        /// <summary>Hängt die Kernhandler an.</summary>
        private void AttachCoreHandlers(CoreWebView2 core)
        {
            WebView2Environments.KeepDocumentLight(core);
            // These handlers are attached once, when the core is created, and stay in place for
            // the lifetime of the page.
            core.NavigationStarting += (_, args) =>
            {
                LoadingBar.Visibility = Visibility.Visible;
                _navigationUri = args.Uri;
                // Clears the previous page's status so CompleteNavigation never classifies with a
                // stale code.
                _documentStatus = 0;
                UrlText.Text = args.Uri;
            };
            core.WebResourceResponseReceived += (_, args) => RememberDocument(args);
            core.NavigationCompleted += (_, args) => CompleteNavigation(args);
            core.SourceChanged += (_, __) =>
            {
                UrlText.Text = core.Source;
            };
            core.HistoryChanged += (_, __) => UpdateNavButtons();
            core.NewWindowRequested += (_, args) =>
            {
                // Neue Fenster öffnen sich im selben Kern.
                args.Handled = true;
                core.Navigate(args.Uri);
            };
        }

        /// <summary>Merkt sich den HTTP-Status des Hauptdokuments und folgt Weiterleitungen.</summary>
        private void RememberDocument(CoreWebView2WebResourceResponseReceivedEventArgs args)
        {
            // Every resource response arrives here. Only responses for the tracked main document
            // update the status.
            try
            {
                var responseUri = args.Request.Uri;
                if (!SiteNavigationRules.SameDocument(_navigationUri, responseUri))
                {
                    return;
                }
                var status = args.Response.StatusCode;
                _documentStatus = status;
                // For example, if the tracked address answers 302 with a Location header,
                // _navigationUri switches to that location and the next matching response
                // overwrites the status.
                var redirect = SiteNavigationRules.RedirectTarget(
                    _navigationUri, status, ReadLocation(args.Response.Headers));
                if (redirect != null)
                {
                    _navigationUri = redirect;
                }
            }
            catch (Exception exception)
            {
                AppLog.Warning("WebView", $"HTTP-Status des Hauptdokuments nicht lesbar: {exception.GetType().Name}");
            }
        }

        private static string? ReadLocation(CoreWebView2HttpResponseHeaders headers)
        {
            try
            {
                // If reading the headers fails, null is returned, so the redirect is not followed
                // and the rest of the handler is unaffected.
                return headers.Contains("Location")
                    ? headers.GetHeader("Location")
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void CompleteNavigation(CoreWebView2NavigationCompletedEventArgs args)
        {
            LoadingBar.Visibility = Visibility.Collapsed;
            // Both the event's own status and the status captured from the response are passed on,
            // because either one may be 0.
            var eventStatus = ReadEventStatus(args);
            var documentStatus = _documentStatus;
            var webError = args.WebErrorStatus.ToString();
            var line = SiteNavigationRules.ProtocolLine(
                TitleText.Text, eventStatus, documentStatus, webError, args.IsSuccess, UrlText.Text);
            // Success hides the notice, Canceled is only logged, and every other kind shows the
            // outcome message, with the offline layout only for the Offline kind.
            var outcome = SiteNavigationRules.Classify(args.IsSuccess, eventStatus, documentStatus, webError);
            if (outcome.Kind == SiteNavigationKind.Success)
            {
                AppLog.Info("WebView", line);
                HideOffline();
            }
            else if (outcome.Kind == SiteNavigationKind.Canceled)
            {
                AppLog.Info("WebView", line);
            }
            else
            {
                AppLog.Warning("WebView", line);
                ShowProblem(outcome.Message, offline: outcome.Kind == SiteNavigationKind.Offline);
            }
            UpdateNavButtons();

            if (outcome.Kind == SiteNavigationKind.Success)
            {
                // The callback is copied and the property cleared before queuing it, so a second
                // login page cannot trigger another retry.
                var retry = RetryAfterLogin;
                if (retry != null &&
                    Uri.TryCreate(WebView.CoreWebView2?.Source, UriKind.Absolute, out var current) &&
                    current.AbsolutePath.Contains("login", StringComparison.OrdinalIgnoreCase))
                {
                    // Statt des Ziels kam die Anmeldeseite: einmal mit neuem Ticket versuchen.
                    RetryAfterLogin = null;
                    AppLog.Info("WebView", "Selleno: Login statt Ziel, neues Ticket wird angefordert.");
                    // Queued instead of run directly, so the retry runs after this completion
                    // handler has returned.
                    DispatcherQueue.TryEnqueue(() => { _ = retry(); });
                    return;
                }
                // Reaching the real target also discards the retry.
                RetryAfterLogin = null;
            }
        }

        private static int ReadEventStatus(CoreWebView2NavigationCompletedEventArgs args)
        {
            try
            {
                // If reading the property throws, 0 is returned, which is the same value as
                // "unknown" in _documentStatus.
                return args.HttpStatusCode;
            }
            catch (Exception exception)
            {
                AppLog.Warning("WebView", $"HTTP-Status der Navigation nicht lesbar: {exception.GetType().Name}");
                return 0;
            }
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // UI state is read and changed only inside the queued callback on the page's
            // dispatcher.
            DispatcherQueue.TryEnqueue(() =>
            {
                if (!e.IsAvailable)
                {
                    // An HTTP or navigation error that is already shown stays visible rather than
                    // being replaced by the offline message.
                    if (_httpStatusShown)
                    {
                        return;
                    }
                    AppLog.Warning("WebView", $"{TitleText.Text}: Netzwerk getrennt");
                    ShowProblem("Keine Internetverbindung – die Seite kann gerade nicht geladen werden.",
                        offline: true);
                    return;
                }
                // The page reloads only when the current notice is a connectivity notice; an HTTP
                // error stays until the user retries.
                if (_offline)
                {
                    var target = CurrentOrStartUri();
                    if (!SiteNavigationRules.AllowsAutomaticReload(target, _startedTicketUri))
                    {
                        AppLog.Info("WebView",
                            $"{TitleText.Text}: Einmal-Ticket wird nicht automatisch neu geladen.");
                        return;
                    }
                    AppLog.Info("WebView", $"{TitleText.Text}: Netzwerk wieder verfügbar – lade neu.");
                    _ = LoadAsync(target, automatic: true);
                }
            });
        }

        private Uri CurrentOrStartUri()
        {
            var source = WebView.CoreWebView2?.Source;
            // Before the core exists, or on a non-web address such as about:blank, the start
            // address is used instead.
            if (!string.IsNullOrWhiteSpace(source) &&
                Uri.TryCreate(source, UriKind.Absolute, out var current) &&
                (current.Scheme == "http" || current.Scheme == "https"))
            {
                return current;
            }
            return _startUri;
        }

        private void ShowProblem(string message, bool offline)
        {
            // Exactly one of the two flags ends up true, and the WebView is hidden behind the
            // panel.
            _offline = offline;
            _httpStatusShown = !offline;
            OfflineText.Text = message;
            LoadingBar.Visibility = Visibility.Collapsed;
            WebView.Visibility = Visibility.Collapsed;
            OfflinePanel.Visibility = Visibility.Visible;
        }

        private void HideOffline()
        {
            // Clears both flags so later network events do not trigger a reload or get suppressed.
            _offline = false;
            _httpStatusShown = false;
            OfflinePanel.Visibility = Visibility.Collapsed;
            WebView.Visibility = Visibility.Visible;
        }

        private void UpdateNavButtons()
        {
            // Called after history changes and after each completed navigation, so the buttons
            // follow the WebView's history.
            BackButton.IsEnabled = WebView.CanGoBack;
            ForwardButton.IsEnabled = WebView.CanGoForward;
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (WebView.CanGoBack)
            {
                WebView.GoBack();
            }
        }

        private void Forward_Click(object sender, RoutedEventArgs e)
        {
            if (WebView.CanGoForward)
            {
                WebView.GoForward();
            }
        }

        private void Reload_Click(object sender, RoutedEventArgs e)
        {
            // Reload and Retry both behave the same way: a manual load of the current web address,
            // or of the start address if there is none.
            _ = LoadAsync(CurrentOrStartUri(), automatic: false);
        }

        private void Retry_Click(object sender, RoutedEventArgs e)
        {
            _ = LoadAsync(CurrentOrStartUri(), automatic: false);
        }

        private async void OpenBrowser_Click(object sender, RoutedEventArgs e)
        {
            // Opens the same address in the system default handler instead of inside this view.
            await Launcher.LaunchUriAsync(CurrentOrStartUri());
        }
    }
}
