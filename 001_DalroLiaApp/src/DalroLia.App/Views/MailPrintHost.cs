/*
 * Renders mail HTML in a hidden WebView2 and either opens the system print dialog or writes a PDF.
 * Both entry points first call BeginWork, which allows only one job at a time through IsBusy. They
 * then call LoadAsync, which writes the HTML into the print folder, maps that folder to a local
 * virtual host and waits for navigation. LoadAsync and the NavigationCompleted handler share the
 * _navigation completion source. _allowRemote passes the current job's remote-content setting into
 * the resource filter that is attached on the first load.
 */
using System.IO;
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using DalroLia.Core.Data;

namespace DalroLia.App.Controls;

/// <summary>Drucken und PDF-Export aus derselben decodierten Mailvorlage.</summary>
public sealed class MailPrintHost : Grid
{
    public const string PrintHost = "print.velrorix.localhost";
    private const string DocumentName = "mail-print.html";
    /// <summary>
    /// A navigation that has not completed within 20 seconds fails the job.
    /// </summary>
    private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Passed to the resource guard as the local hosts: the print page host and the inline-image
    /// host.
    /// </summary>
    private static readonly IReadOnlyCollection<string> LocalHosts = new[] { PrintHost, HtmlEmailViewer.InlineHost };
    private readonly WebView2 _webView = new()
    {
        DefaultBackgroundColor = Microsoft.UI.Colors.White
    };
    private TaskCompletionSource<bool>? _navigation;
    private bool _handlersAttached;
    private bool _allowRemote;

    public MailPrintHost()
    {
        IsHitTestVisible = false;
        Opacity = 0;
        Children.Add(_webView);
    }

    public bool IsBusy { get; private set; }

    public async Task PrintAsync(string html, string? inlineFolder, bool allowRemoteContent = false)
    {
        BeginWork();
        try
        {
            CoreWebView2 core = await LoadAsync(html, inlineFolder, allowRemoteContent).ConfigureAwait(true);
            core.ShowPrintUI(CoreWebView2PrintDialogKind.System);
        }
        finally
        {
            // IsBusy is cleared even when loading throws, so a failed job does not block the next
            // one.
            IsBusy = false;
        }
    }

    public async Task<bool> SaveAsPdfAsync(string html, string? inlineFolder, string path,
        bool allowRemoteContent = false)
    {
        BeginWork();
        try
        {
            CoreWebView2 core = await LoadAsync(html, inlineFolder, allowRemoteContent).ConfigureAwait(true);
            CoreWebView2PrintSettings settings = core.Environment.CreatePrintSettings();
            settings.Orientation = CoreWebView2PrintOrientation.Portrait;
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            return await core.PrintToPdfAsync(path, settings);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void BeginWork()
    {
        // A second call while a job runs throws instead of waiting, because all jobs share one
        // WebView and one completion source.
        if (IsBusy)
            throw new InvalidOperationException("Druck oder PDF-Export läuft bereits.");
        IsBusy = true;
    }

    private async Task<CoreWebView2> LoadAsync(string html, string? inlineFolder, bool allowRemoteContent)
    {
        // Kept in a field because the WebResourceRequested lambda is attached only once and reads
        // the current value on each request.
        _allowRemote = allowRemoteContent;
        try
        {
            CoreWebView2Environment environment = await Services.WebView2Environments.GetEmailAsync()
                .ConfigureAwait(true);
            await Services.WebView2Environments.EnsureAsync(_webView, environment).ConfigureAwait(true);
            var core = _webView.CoreWebView2;
            // Settings and handlers are set up only on the first load; attaching them again would
            // run each handler several times per event.
            if (!_handlersAttached)
            {
                core.Settings.IsScriptEnabled = false;
                core.Settings.AreDefaultScriptDialogsEnabled = false;
                core.Settings.IsWebMessageEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.NavigationStarting += Core_NavigationStarting;
                core.NavigationCompleted += Core_NavigationCompleted;
                core.NewWindowRequested += (_, args) => args.Handled = true;
                Services.MailWebResourceGuard.Install(core);
                core.WebResourceRequested += (sender, args) =>
                    Services.MailWebResourceGuard.Apply(sender, args, _allowRemote, LocalHosts);
                _handlersAttached = true;
            }

            string folder = AppDataPaths.GetPrintFolder();
            await File.WriteAllTextAsync(Path.Combine(folder, DocumentName), html, Encoding.UTF8)
                .ConfigureAwait(true);
            core.SetVirtualHostNameToFolderMapping(PrintHost, folder,
                CoreWebView2HostResourceAccessKind.Allow);
            HtmlEmailViewer.ApplyInlineImageMapping(core, inlineFolder);

            var navigation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _navigation = navigation;
            // The fresh GUID query makes every navigation URL distinct, even though the file name
            // is reused.
            core.Navigate($"https://{PrintHost}/{DocumentName}?v={Guid.NewGuid():N}");
            // Throws if the timeout finishes first or navigation reports IsSuccess false. Result
            // is read only after WhenAny has returned the navigation task, so it does not block.
            if (await Task.WhenAny(navigation.Task, Task.Delay(LoadTimeout)).ConfigureAwait(true)
                    != navigation.Task || !navigation.Task.Result)
                throw new InvalidOperationException("Druckansicht konnte nicht geladen werden.");
            return core;
        }
        finally
        {
            // Cleared so that a late NavigationCompleted arriving after a timeout has no pending
            // source to set.
            _navigation = null;
        }
    }

    private static void Core_NavigationStarting(CoreWebView2 sender,
        CoreWebView2NavigationStartingEventArgs args)
    {
        // Cancels any navigation whose URI is not absolute or whose host is not the print host.
        if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri? uri)
            || !string.Equals(uri.Host, PrintHost, StringComparison.OrdinalIgnoreCase))
            args.Cancel = true;
    }

    private void Core_NavigationCompleted(CoreWebView2 sender,
        CoreWebView2NavigationCompletedEventArgs args)
    {
        // Does nothing when no load is waiting, and TrySetResult ignores a second completion for
        // the same source.
        _navigation?.TrySetResult(args.IsSuccess);
    }
}
