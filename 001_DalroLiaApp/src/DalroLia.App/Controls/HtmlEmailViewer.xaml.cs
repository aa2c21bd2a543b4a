/*
 * Displays an email body in a WebView2 control and falls back to a plain-text block when no HTML
 * results or the browser cannot start. SetBody normalizes the body, stores it as pending HTML and
 * defers work to the dispatcher. EnsureAndNavigateAsync then creates and configures the browser
 * core once. NavigatePendingAsync asks the trust service whether remote content may load and
 * navigates to the wrapped HTML. A render version counter shared by these methods lets async
 * passes detect that a newer body or Close replaced their work. In auto-height mode an injected
 * script reports the content height and wheel deltas as "h:" and "w:" messages, and a one-shot
 * watchdog sets a fixed height if no height arrives.
 */
using System.IO;
using DalroLia.App.Services;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.System;

namespace DalroLia.App.Controls;

/// <summary>Rendert HTML-Mails in WebView2. Code bleibt außerhalb des sichtbaren Textkörpers.</summary>
public sealed partial class HtmlEmailViewer : UserControl
{
    // Size the WebView to its content so the outer reading pane owns scrolling.
    public bool AutoHeight
    {
        get => _autoHeight;
        set
        {
            // Setting false only records the flag; layout values applied by an earlier true stay
            // as they are.
            _autoHeight = value;
            if (!value) return;
            // Top alignment with no minimum height lets the control take the height the script
            // reports instead of stretching to its parent.
            MinHeight = 0;
            VerticalAlignment = VerticalAlignment.Top;
            WebView.VerticalAlignment = VerticalAlignment.Top;
            // Placeholder height until the first "h:" message arrives. Set this before the first
            // load, because the script and the message subscription are only wired when
            // auto-height is on at that time.
            WebView.Height = InitialAutoHeight;
        }
    }
    /// <summary>
    /// HTML waiting to be displayed. It is null after a switch to plain text or after Close, which
    /// makes the load path return early.
    /// </summary>
    private string? _pendingHtml;
    /// <summary>
    /// Text that ShowHtmlUnavailable shows when rendering fails.
    /// </summary>
    private string? _plainFallback;
    /// <summary>
    /// True when SetBody produced HTML; a failed navigation only shows an error status in that
    /// case.
    /// </summary>
    private bool _intendedHtml;
    /// <summary>
    /// Set once the core is initialized and configured, so later bodies skip environment creation
    /// and navigate directly.
    /// </summary>
    private bool _coreReady;
    /// <summary>
    /// Prevents double subscription, since AttachHandlers runs from Loaded, after initialization
    /// and on every navigation.
    /// </summary>
    private bool _handlersAttached;
    /// <summary>
    /// Set while the one-time initialization runs, so concurrent calls return; the pending HTML is
    /// picked up by the NavigatePendingAsync call at the end of initialization.
    /// </summary>
    private bool _loadStarted;
    /// <summary>
    /// Same host name that ApplyInlineImageMapping maps to the message's inline image folder.
    /// </summary>
    internal const string InlineHost = "inline.velrorix.localhost";
    /// <summary>
    /// Folder of the current message's inline images, or null when the image set is absent or
    /// empty.
    /// </summary>
    private string? _inlineFolder;
    /// <summary>
    /// Sender and message key used for trust decisions and for detecting a message change.
    /// </summary>
    private RemoteContentSource? _source;
    /// <summary>
    /// One-time allowance kept in the viewer when no message key or trust service is available;
    /// SetBody clears it when the message key changes.
    /// </summary>
    private bool _allowedLocally;
    /// <summary>
    /// Decision for the current document, read by the resource handler on every request.
    /// </summary>
    private bool _allowRemote;
    /// <summary>
    /// Incremented by each navigation attempt, by Close and by a switch to plain text; an async
    /// pass that finds a different value after awaiting gives up.
    /// </summary>
    private int _renderVersion;
    private IRemoteContentTrustService? _trust;

    // Content height is posted by the page script; the WebView follows it.
    private bool _autoHeight;
    /// <summary>
    /// Reset before each navigation and checked by the watchdog.
    /// </summary>
    private bool _heightReceived;
    /// <summary>
    /// One-shot timer created on first use and reused for later documents.
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _heightWatchdog;

    /// <summary>
    /// Height the watchdog sets when no measurement arrives.
    /// </summary>
    private const double FallbackHeight = 480;
    private const double InitialAutoHeight = 120;

    // Plausibility ceiling for a measured height. Legitimate newsletters stay below this; anything larger is a malicious remote stylesheet blowing up document.body and is ignored.
    private const double MaxAutoHeight = 15_000;

    // Measures the document height for the host, folds the quoted reply history behind a "···" button
    // and forwards vertical wheel scrolling to the host.
    private const string AutoHeightScript = """
        (function () {
          var last = 0;
          function measure() {
            var b = document.body;
            if (!b) { return 0; }
            var cs = getComputedStyle(b);
            return Math.ceil(b.getBoundingClientRect().bottom + (window.scrollY || 0) + (parseFloat(cs.marginBottom) || 0));
          }
          // Folds the quoted history ("Am ... schrieb ...", Outlook reply header, blockquote) behind a "···" button.
          // Only when there is new text above it and the quote is more than a line or two.
          function collapseQuotes() {
            try {
              var b = document.body;
              if (!b) { return; }
              var first = b.querySelector('#appendonsend, #divRplyFwdMsg, div.gmail_quote, blockquote[type=cite], div.moz-cite-prefix, div.yahoo_quoted, div.OutlookMessageHeader, div.velrorix-quote');
              if (!first) { return; }
              var range = document.createRange();
              range.selectNodeContents(b);
              range.setEndBefore(first);
              if (range.toString().trim().length < 2) { return; }
              var hidden = [];
              var outlook = first.id === 'appendonsend' || first.id === 'divRplyFwdMsg' || first.className === 'OutlookMessageHeader';
              if (outlook) {
                var node = first;
                var prev = node.previousElementSibling;
                if (first.id === 'divRplyFwdMsg' && prev && prev.tagName === 'HR') { node = prev; }
                for (; node; node = node.nextElementSibling) { hidden.push(node); }
              } else if (first.className === 'velrorix-quote') {
                for (var q = first; q && (q.className === 'velrorix-quote'); q = q.nextElementSibling) { hidden.push(q); }
              } else {
                var attr = first.previousElementSibling;
                if (attr && /(schrieb|wrote|écrit|escribió|scrisse|napisał|yazdı|a écrit).{0,300}:\s*$/i.test((attr.textContent || '').trim())) { hidden.push(attr); }
                hidden.push(first);
              }
              var total = 0;
              hidden.forEach(function (el) { total += (el.textContent || '').length; });
              if (total < 60) { return; }
              hidden.forEach(function (el) { el.setAttribute('data-od', el.style.display || ''); el.style.display = 'none'; });
              var btn = document.createElement('button');
              btn.type = 'button';
              btn.textContent = '\u00B7\u00B7\u00B7';
              btn.title = 'Zitierten Verlauf anzeigen';
              btn.setAttribute('style', 'display:inline-block;margin:8px 0;padding:0 12px;line-height:18px;border:1px solid #C9D8E6;border-radius:10px;background:#F4F7FA;color:#5A6B7A;cursor:pointer;font:12px Segoe UI,Arial,sans-serif');
              hidden[0].parentNode.insertBefore(btn, hidden[0]);
              btn.addEventListener('click', function () {
                var show = hidden[0].style.display === 'none';
                hidden.forEach(function (el) { el.style.display = show ? (el.getAttribute('data-od') || '') : 'none'; });
                btn.title = show ? 'Zitierten Verlauf ausblenden' : 'Zitierten Verlauf anzeigen';
                post();
              });
            } catch (e) { }
          }
          function post() {
            var h = measure();
            if (h > 0 && Math.abs(h - last) >= 1) { last = h; window.chrome.webview.postMessage('h:' + h); }
          }
          document.addEventListener('DOMContentLoaded', function () {
            var s = document.createElement('style');
            s.textContent = 'html,body{height:auto!important;min-height:0!important;overflow-y:hidden!important}';
            (document.head || document.documentElement).appendChild(s);
            collapseQuotes();
            if (window.ResizeObserver) {
              var ro = new ResizeObserver(post);
              ro.observe(document.body);
              ro.observe(document.documentElement);
            }
            post();
          });
          window.addEventListener('load', post);
          window.addEventListener('resize', post);
          window.addEventListener('wheel', function (e) {
            if (e.ctrlKey) { return; }
            var dy = e.deltaMode === 1 ? e.deltaY * 40 : e.deltaMode === 2 ? e.deltaY * window.innerHeight : e.deltaY;
            var dx = e.deltaMode === 1 ? e.deltaX * 40 : e.deltaX;
            if (Math.abs(dy) >= Math.abs(dx)) {
              window.chrome.webview.postMessage('w:' + dy);
              e.preventDefault();
            }
          }, { passive: false });
        })();
        """;

    /// <summary>
    /// Loaded and Unloaded attach and detach the core's event handlers, so a control that leaves
    /// the visual tree does not keep its subscriptions.
    /// </summary>
    public HtmlEmailViewer()
    {
        InitializeComponent();
        Loaded += HtmlEmailViewer_Loaded;
        Unloaded += HtmlEmailViewer_Unloaded;
    }

    /// <summary>
    /// Carries the vertical delta from "w:" messages in pixels, because the script converts line
    /// mode (times 40) and page mode (times the window height).
    /// </summary>
    public event System.EventHandler<double>? WheelForwarded;

    /// <summary>
    /// Stops the watchdog, bumps the version and clears the pending HTML before closing, so a
    /// NavigatePendingAsync pass that resumes later returns without navigating.
    /// </summary>
    public void Close()
    {
        _heightWatchdog?.Stop();
        _renderVersion++;
        _pendingHtml = null;
        // Handlers are removed before closing, because DetachHandlers needs WebView.CoreWebView2
        // to reach the core.
        DetachHandlers();
        try
        {
            WebView.Close();
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, and the failure is not rethrown.
            AppLog.Warning("WebView", "Mail-Ansicht nicht sauber geschlossen: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Shorter overloads pass null for the missing arguments. Without a source, any one-time
    /// allowance is reset and trust is decided with a null sender and key.
    /// </summary>
    public void SetBody(string? bodyHtml, string? bodyText)
    {
        SetBody(bodyHtml, bodyText, null);
    }

    public void SetBody(string? bodyHtml, string? bodyText, InlineImageSet? inlineImages)
    {
        SetBody(bodyHtml, bodyText, inlineImages, null);
    }

    public void SetBody(string? bodyHtml, string? bodyText, InlineImageSet? inlineImages, RemoteContentSource? source)
    {
        // A viewer instance carries one message in normal reading; a changed message starts restrictive again.
        if (source?.MessageKey is null || source.MessageKey != _source?.MessageKey)
            _allowedLocally = false;
        // Assigned after the key comparison so the previous key is still available to detect a
        // message change.
        _source = source;
        // Never trust stored HTML blindly; strip CSS corruption before WebView or fallback text.
        _plainFallback = EmailHtml.SafePlainBody(bodyHtml, bodyText);
        // When no HTML results, the plain text is converted to HTML so plain mails also render in
        // the WebView, unless the text looks like leaked CSS.
        string? html = EmailHtml.ResolveHtmlBody(bodyHtml, bodyText);
        if (string.IsNullOrWhiteSpace(html) && !string.IsNullOrWhiteSpace(_plainFallback)
            && !EmailHtml.LooksLikeCssLeak(_plainFallback))
        {
            html = EmailHtml.PlainTextToHtml(_plainFallback);
        }

        // Empty here means both sources failed or the plain text was rejected, and the plain block
        // is shown instead.
        _intendedHtml = !string.IsNullOrWhiteSpace(html);
        // Inline images arrive as cid: references; map the generated host to the local inline folder so they render.
        _inlineFolder = inlineImages is { IsEmpty: false } ? inlineImages.Folder : null;
        // The rewrite happens only for a non-empty image set; otherwise cid references stay as
        // they are.
        if (_intendedHtml && _inlineFolder is not null)
            html = InlineImages.RewriteCidReferences(html!, inlineImages!.Urls);

        if (!_intendedHtml)
        {
            _pendingHtml = null;
            // Bumping the version makes a navigation still awaiting its trust decision discard its
            // result, so an older HTML message cannot replace this plain one.
            _renderVersion++;
            // The bar belongs to the previous HTML document.
            RemoteContentBar.IsOpen = false;
            ShowSafePlain(_plainFallback);
            return;
        }

        // The WebView stays hidden until NavigatePendingAsync shows it, and the overlay stays
        // visible until NavigationCompleted.
        _pendingHtml = html;
        PlainScroller.Visibility = Visibility.Collapsed;
        PlainTextBlock.Text = string.Empty;
        LoadingOverlay.Visibility = Visibility.Visible;
        StatusText.Text = "HTML-Mail wird geladen…";
        WebView.Visibility = Visibility.Collapsed;
        ScheduleEnsure();
    }

    /// <summary>
    /// Re-attaches the handlers that Unloaded removed once a core exists, and restarts a load
    /// requested while the control was not yet ready.
    /// </summary>
    private void HtmlEmailViewer_Loaded(object sender, RoutedEventArgs e)
    {
        if (_coreReady && WebView.CoreWebView2 is not null)
            AttachHandlers(WebView.CoreWebView2);
        if (_pendingHtml is not null && !_coreReady)
            ScheduleEnsure();
    }

    private void HtmlEmailViewer_Unloaded(object sender, RoutedEventArgs e)
        => DetachHandlers();

    /// <summary>
    /// Defers CoreWebView2 initialization and navigation until the control is attached, so it is safe to call from another pane's Loaded event.
    /// </summary>
    private void ScheduleEnsure()
    {
        // Without a dispatcher queue the load starts on the calling thread.
        var queue = DispatcherQueue;
        if (queue is null)
        {
            _ = EnsureAndNavigateAsync();
            return;
        }
        // Enqueued so the work runs after the current handler returns; the returned task is
        // discarded.
        queue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal,
            () => _ = EnsureAndNavigateAsync());
    }

    /// <summary>
    /// Example: two SetBody calls before the core exists. The first pass sets _loadStarted and the
    /// second returns at once. The first pass's final NavigatePendingAsync then renders whatever
    /// _pendingHtml holds by then, which is the second body.
    /// </summary>
    private async Task EnsureAndNavigateAsync()
    {
        if (_loadStarted || string.IsNullOrWhiteSpace(_pendingHtml))
            return;

        // Once the core exists, later bodies skip environment creation.
        if (_coreReady)
        {
            await NavigatePendingAsync().ConfigureAwait(true);
            return;
        }

        _loadStarted = true;
        try
        {
            LoadingOverlay.Visibility = Visibility.Visible;
            StatusText.Text = "HTML-Mail wird geladen…";
            PlainScroller.Visibility = Visibility.Collapsed;
            PlainTextBlock.Text = string.Empty;

            // WebView2 keeps this browser's profile in the given user-data folder; the environment
            // uses default options.
            var userData = AppDataPaths.GetWebView2EmailUserDataFolder();
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(
                null, userData, new CoreWebView2EnvironmentOptions());

            await WebView.EnsureCoreWebView2Async(environment);
            // A missing core after initialization is treated as unavailable rather than thrown.
            if (WebView.CoreWebView2 is null)
            {
                ShowHtmlUnavailable("WebView2 nicht verfügbar.");
                return;
            }

            WebView2Environments.KeepDocumentLight(WebView.CoreWebView2);
            // Scripts and web messages are enabled only in auto-height mode, because the measuring
            // script needs both; otherwise the document runs with scripts off.
            ApplySafeEmailSettings(WebView.CoreWebView2, measuring: _autoHeight);
            // Registered before the first navigation so it runs in every document this core
            // creates.
            if (_autoHeight)
                await WebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(AutoHeightScript);
            // App-wide guard first: tracking parameters leave the outgoing request.
            MailWebResourceGuard.Install(WebView.CoreWebView2);
            // Attached before the first navigation so its NavigationStarting and resource requests
            // are handled.
            AttachHandlers(WebView.CoreWebView2);
            // Set only after configuration succeeds, so an exception above leaves it false and the
            // next SetBody retries initialization.
            _coreReady = true;
            await NavigatePendingAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // The exception message becomes the status line, and the plain fallback text is shown.
            ShowHtmlUnavailable("HTML-Ansicht fehlgeschlagen: " + ex.Message);
        }
        finally
        {
            // Reset on both success and failure so later calls can proceed.
            _loadStarted = false;
        }
    }

    /// <summary>
    /// Resolved from the app's service provider on first use and cached. While it stays null, the
    /// next access tries again.
    /// </summary>
    private IRemoteContentTrustService? Trust => _trust ??= App.Services?.GetService<IRemoteContentTrustService>();

    private async Task NavigatePendingAsync()
    {
        if (!_coreReady || WebView.CoreWebView2 is null || string.IsNullOrWhiteSpace(_pendingHtml))
            return;

        // Claims a new version before awaiting the trust decision; if SetBody, Close or another
        // navigation changed it meanwhile, this pass is stale.
        int version = ++_renderVersion;
        string html = _pendingHtml;
        var decision = await DecideRemoteAsync().ConfigureAwait(true);
        if (version != _renderVersion || WebView.CoreWebView2 is null || string.IsNullOrWhiteSpace(_pendingHtml))
            return;
        // The same version with a different string means a new HTML body arrived without a version
        // bump, because SetBody with HTML does not increment it. The decision is recomputed, since
        // the sender and key may have changed.
        if (!ReferenceEquals(html, _pendingHtml))
        {
            await NavigatePendingAsync().ConfigureAwait(true);
            return;
        }

        var core = WebView.CoreWebView2;
        // Restores handlers after an Unloaded/Loaded cycle; does nothing if they are already
        // attached.
        AttachHandlers(core);
        // Stored before navigating so the resource handler applies it to this document's requests.
        _allowRemote = decision.Allow;
        RemoteContentBar.IsOpen = false;
        // The bar opens up front only if the HTML contains remote references; requests blocked
        // during loading can still open it from Core_WebResourceRequested.
        UpdateRemoteContentBar(blocked: !_allowRemote && RemoteContentPolicy.HasRemoteContent(html));
        WebView.Visibility = Visibility.Visible;
        PlainScroller.Visibility = Visibility.Collapsed;
        PlainTextBlock.Text = string.Empty;
        LoadingOverlay.Visibility = Visibility.Visible;
        StatusText.Text = "HTML-Mail wird geladen…";
        // The mapping is cleared and set again per message, so one message's folder is not served
        // for the next.
        ApplyInlineImageMapping(core, _inlineFolder);
        // Reset so the watchdog started on completion can tell whether this document reported a
        // height.
        _heightReceived = false;
        core.NavigateToString(EmailHtml.WrapForWebView(html, _allowRemote));
    }

    /// <summary>
    /// Resolves this message's remote-content decision; without a trust service or on failure remote content stays blocked.
    /// </summary>
    private async Task<RemoteContentDecision> DecideRemoteAsync()
    {
        // A local one-time allowance takes precedence over the trust service.
        if (_allowedLocally)
            return new RemoteContentDecision(true, RemoteContentReason.ThisMail, null);
        var trust = Trust;
        if (trust is null)
            return RemoteContentDecision.Blocked;
        try
        {
            return await trust.DecideAsync(_source?.SenderAddress, _source?.MessageKey).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A failed lookup must not load remote content: blocked stays the explicit fallback.
            AppLog.Warning("E-Mail", Strings.Format("Reading_RemoteDecisionFailed", ex.Message));
            return RemoteContentDecision.Blocked;
        }
    }

    private void UpdateRemoteContentBar(bool blocked)
    {
        if (!blocked)
        {
            RemoteContentBar.IsOpen = false;
            TrackerCountText.Visibility = Visibility.Collapsed;
            return;
        }

        // The tracker count is refreshed on every call, including repeated calls from blocked
        // requests while the bar is already open.
        int trackers = RemoteContentPolicy.CountTrackers(_pendingHtml);
        TrackerCountText.Text = Strings.Format("Reading_TrackersBlocked", trackers);
        TrackerCountText.Visibility = trackers > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Title, sender and domain texts are filled only when the bar opens, so repeated blocked
        // requests do not rebuild them.
        if (RemoteContentBar.IsOpen)
            return;

        RemoteContentBar.Title = Strings.Get("Reading_RemoteBlockedTitle");
        LoadOnceText.Text = Strings.Get("Reading_RemoteLoadOnceLabel");
        string? sender = RemoteContentPolicy.NormalizeAddress(_source?.SenderAddress);
        string? domain = RemoteContentPolicy.DomainOf(sender);
        // Trust buttons need both a normalized sender and a trust service, because TrustAsync
        // returns without effect otherwise.
        bool hasSender = sender is not null && Trust is not null;
        TrustSenderButton.Visibility = hasSender ? Visibility.Visible : Visibility.Collapsed;
        // The domain button additionally needs a domain derived from the sender.
        TrustDomainButton.Visibility = hasSender && domain is not null ? Visibility.Visible : Visibility.Collapsed;
        if (hasSender)
        {
            // The compact buttons carry the full consequence in their tooltips/automation names.
            TrustSenderText.Text = sender!;
            Describe(TrustSenderButton, Strings.Format("Reading_RemoteTrustSender", sender));
        }
        if (hasSender && domain is not null)
        {
            TrustDomainText.Text = domain;
            Describe(TrustDomainButton, Strings.Format("Reading_RemoteTrustDomain", domain));
        }
        RemoteContentBar.IsOpen = true;
    }

    private static void Describe(DependencyObject element, string text)
    {
        // The same text serves as tooltip and as accessible name.
        ToolTipService.SetToolTip(element, text);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(element, text);
    }

    private async void LoadOnce_Click(object sender, RoutedEventArgs e)
    {
        // With a message key and a trust service, the allowance is passed to AllowOnce. Otherwise
        // it is kept in _allowedLocally, which DecideRemoteAsync checks first.
        string? key = _source?.MessageKey;
        if (key is not null && Trust is { } trust)
            trust.AllowOnce(key);
        else
            _allowedLocally = true;
        AppLog.Info("E-Mail", Strings.Get("Reading_RemoteLoadedOnce"));
        RemoteContentBar.IsOpen = false;
        // This is an async void handler, so exceptions are caught here instead of reaching the
        // dispatcher.
        try { await NavigatePendingAsync().ConfigureAwait(true); }
        catch (Exception ex) { ShowHtmlUnavailable("HTML-Ansicht fehlgeschlagen: " + ex.Message); }
    }

    /// <summary>
    /// Both trust handlers await TrustAsync, which catches its own exceptions.
    /// </summary>
    private async void TrustSender_Click(object sender, RoutedEventArgs e)
        => await TrustAsync(byDomain: false).ConfigureAwait(true);

    private async void TrustDomain_Click(object sender, RoutedEventArgs e)
        => await TrustAsync(byDomain: true).ConfigureAwait(true);

    private async Task TrustAsync(bool byDomain)
    {
        var trust = Trust;
        string? sender = RemoteContentPolicy.NormalizeAddress(_source?.SenderAddress);
        if (trust is null || sender is null)
            return;
        try
        {
            // The domain button is shown only when DomainOf returns a value, which is what the
            // non-null assertion relies on.
            var trusted = byDomain
                ? await trust.TrustDomainAsync(RemoteContentPolicy.DomainOf(sender)!).ConfigureAwait(true)
                : await trust.TrustAddressAsync(sender).ConfigureAwait(true);
            // A null result leaves the bar open and the document unchanged.
            if (trusted is null)
                return;
            AppLog.Info("E-Mail", Strings.Format(byDomain ? "Reading_RemoteTrustedDomain" : "Reading_RemoteTrustedSender", trusted.Value));
            RemoteContentBar.IsOpen = false;
            // Re-navigates so the new trust decision applies to the same HTML.
            await NavigatePendingAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppLog.Error("E-Mail", Strings.Get("Reading_RemoteTrustFailed"), ex);
        }
    }

    /// <summary>
    /// Static and internal so other code holding a core can apply the same mapping. Exceptions from
    /// clearing are ignored.
    /// </summary>
    internal static void ApplyInlineImageMapping(CoreWebView2 core, string? folder)
    {
        try { core.ClearVirtualHostNameToFolderMapping("inline.velrorix.localhost"); } catch { }
        // A missing folder leaves the host unmapped.
        if (folder is null || !Directory.Exists(folder))
            return;
        try
        {
            core.SetVirtualHostNameToFolderMapping("inline.velrorix.localhost", folder,
                CoreWebView2HostResourceAccessKind.Allow);
        }
        catch (Exception ex)
        {
            AppLog.Warning("WebView", "Inline-Bilder nicht verfügbar: " + ex.Message);
        }
    }

    private static void ApplySafeEmailSettings(CoreWebView2 core, bool measuring = false)
    {
        var settings = core.Settings;
        settings.IsScriptEnabled = measuring;  // measuring path posts the height bridge; off for plain emails
        // Default script dialogs, host objects, the status bar and dev tools are off in both
        // modes, while zoom stays available.
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.IsWebMessageEnabled = measuring;
        settings.AreHostObjectsAllowed = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = true;
        settings.AreDevToolsEnabled = false;
    }

    private void AttachHandlers(CoreWebView2 core)
    {
        if (_handlersAttached)
            return;
        core.NavigationStarting += Core_NavigationStarting;
        core.NavigationCompleted += Core_NavigationCompleted;
        core.NewWindowRequested += Core_NewWindowRequested;
        core.WebResourceRequested += Core_WebResourceRequested;
        // Web messages are subscribed only in auto-height mode, matching the settings that enable
        // them.
        if (_autoHeight)
            core.WebMessageReceived += Core_WebMessageReceived;
        _handlersAttached = true;
    }

    private void DetachHandlers()
    {
        // Without a core there is nothing to unsubscribe from.
        if (!_handlersAttached || WebView.CoreWebView2 is null)
            return;
        var core = WebView.CoreWebView2;
        core.NavigationStarting -= Core_NavigationStarting;
        core.NavigationCompleted -= Core_NavigationCompleted;
        core.NewWindowRequested -= Core_NewWindowRequested;
        core.WebResourceRequested -= Core_WebResourceRequested;
        core.WebMessageReceived -= Core_WebMessageReceived;
        _handlersAttached = false;
    }

    private void Core_WebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        string? message;
        // Non-string messages make this call throw, and they are dropped.
        try { message = args.TryGetWebMessageAsString(); }
        catch (Exception) { return; }
        // Messages are a letter, a colon and a number, e.g. "h:812" or "w:-120", so fewer than
        // three characters cannot carry a value.
        if (message is null || message.Length < 3)
            return;
        // The text after the two-character prefix is parsed with the invariant culture to match
        // JavaScript's decimal point; NaN and infinite values are discarded.
        if (!double.TryParse(message.AsSpan(2), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double value)
            || double.IsNaN(value) || double.IsInfinity(value))
        {
            return;
        }
        if (message[0] == 'h')
        {
            _heightReceived = true;
            // Keep the measured height within a plausible range.
            double height = Math.Clamp(value, 24, MaxAutoHeight);
            // Differences under one pixel are ignored, so small measurement jitter does not resize
            // the view.
            if (Math.Abs(WebView.Height - height) >= 1)
                WebView.Height = height;

            // Implausible height: let the document scroll itself inside the capped view.
            if (value > MaxAutoHeight)
                _ = sender.ExecuteScriptAsync(
                    "document.documentElement.style.setProperty('overflow-y','auto','important')");
        }
        else if (message[0] == 'w')
        {
            // WebView2 swallows wheel events over its document: forward the vertical delta to the host.
            WheelForwarded?.Invoke(this, value);
        }
    }

    private void Core_WebResourceRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        // The guard handles each request with the current remote permission. A blocked remote
        // request while remote content is disallowed opens or refreshes the bar, so remote loads
        // found during rendering also surface it.
        var verdict = MailWebResourceGuard.Apply(sender, args, _allowRemote);
        if (verdict == RemoteRequestVerdict.BlockRemote && !_allowRemote)
            UpdateRemoteContentBar(blocked: true);
    }

    private void Core_NavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // Navigations to the in-app document continue. Any other target is cancelled in the view
        // and handed to OpenExternalAsync, so links never replace the mail inside the viewer.
        if (IsInAppDocumentUri(args.Uri))
            return;

        args.Cancel = true;
        _ = OpenExternalAsync(args.Uri);
    }

    private void StartHeightWatchdog()
    {
        // Only auto-height mode with a dispatcher uses the watchdog.
        if (!_autoHeight || DispatcherQueue is null)
            return;

        if (_heightWatchdog is null)
        {
            _heightWatchdog = DispatcherQueue.CreateTimer();
        }
        _heightWatchdog.Interval = TimeSpan.FromMilliseconds(2500);
        _heightWatchdog.IsRepeating = false;
        // Removing before adding keeps a single Tick subscription although this runs after every
        // navigation.
        _heightWatchdog.Tick -= HeightWatchdog_Tick;
        _heightWatchdog.Tick += HeightWatchdog_Tick;
        // Stop then Start restarts the 2.5-second countdown from now.
        _heightWatchdog.Stop();
        _heightWatchdog.Start();
    }

    private void HeightWatchdog_Tick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
    {
        // Stopped explicitly so the one-shot timer does not fire again.
        sender.Stop();

        // Nothing to do when a height already arrived, auto-height is off, or the WebView is
        // hidden because plain text is shown.
        if (!_autoHeight || _heightReceived || WebView.Visibility != Visibility.Visible)
            return;

        AppLog.Warning("WebView", "Mail-Ansicht: keine Höhe gemessen, feste Höhe mit Scrollleiste.");
        WebView.Height = FallbackHeight;
    }

    private void Core_NavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        LoadingOverlay.Visibility = Visibility.Collapsed;
        // The watchdog starts on every completion, including failed ones.
        StartHeightWatchdog();
        // Cancelled navigations are not reported, e.g. when a new NavigateToString replaces a
        // document that is still loading.
        if (!args.IsSuccess && _intendedHtml && args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
        {
            StatusText.Text = "HTML konnte nicht vollständig geladen werden.";
            LoadingOverlay.Visibility = Visibility.Visible;
        }
    }

    private void Core_NewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Marking the request handled without providing a new window means no WebView window
        // opens; the target goes to the external launcher instead.
        args.Handled = true;
        _ = OpenExternalAsync(args.Uri);
    }

    private static bool IsInAppDocumentUri(string uri)
    {
        // An empty URI counts as in-app, so such navigations are not cancelled.
        if (string.IsNullOrWhiteSpace(uri))
            return true;
        // NavigateToString documents load as about: or data:; every other target opens externally.
        if (uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
            return true;
        if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    private void ShowHtmlUnavailable(string status)
    {
        // The overlay stays visible so the error status remains in view above the fallback text.
        WebView.Visibility = Visibility.Collapsed;
        string text = _plainFallback ?? string.Empty;
        // An empty fallback or one that looks like leaked CSS is replaced by a fixed hint instead
        // of being shown raw.
        if (string.IsNullOrWhiteSpace(text) || EmailHtml.LooksLikeCssLeak(text))
            text = "HTML-Mail konnte nicht gerendert werden. WebView2 prüfen oder erneut synchronisieren.";
        PlainTextBlock.Text = text;
        PlainScroller.Visibility = Visibility.Visible;
        StatusText.Text = status;
        LoadingOverlay.Visibility = Visibility.Visible;
    }

    private void ShowSafePlain(string? text)
    {
        WebView.Visibility = Visibility.Collapsed;
        // Text judged to be a CSS leak is replaced entirely; otherwise the remaining CSS artifacts
        // are scrubbed.
        string safe = EmailHtml.LooksLikeCssLeak(text)
            ? "HTML-Inhalt konnte nicht als Text dargestellt werden."
            : EmailHtml.ScrubCssArtifacts(text);
        PlainTextBlock.Text = safe;
        PlainScroller.Visibility = Visibility.Visible;
        // The overlay is hidden because nothing is loading in this state.
        LoadingOverlay.Visibility = Visibility.Collapsed;
    }

    private static async Task OpenExternalAsync(string? url)
    {
        // Relative or malformed URIs are dropped silently.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return;
        // No HTML-driven ms-settings/file/custom URI handlers.
        var scheme = uri.Scheme;
        // Only http, https and mailto reach the system launcher; the exact comparison works
        // because Uri.Scheme is always lowercase.
        if (scheme != Uri.UriSchemeHttp
            && scheme != Uri.UriSchemeHttps
            && scheme != Uri.UriSchemeMailto)
        {
            return;
        }
        // The launch result is not checked.
        await Launcher.LaunchUriAsync(uri);
    }
}
