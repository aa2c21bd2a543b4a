using Microsoft.Web.WebView2.Core;
using DalroLia.Core.Email;

namespace DalroLia.App.Services;

/// <summary>
/// Sperrt entfernte Inhalte an der untersten Stelle, bevor ein Request die
/// Netzgrenze verlässt: die CSP-Zeile der Nachricht kann fehlen oder manipuliert
/// sein, ein CSS-url(https://…) oder das dynamische Einfügen eines Bildes sendet
/// andernfalls trotzdem einen Request.
///
/// Der Filter deckt jeden Abruf in allen Kontexten ab und entscheidet über
/// <see cref="RemoteContentPolicy"/>.
///
/// <see cref="Install"/> muss aufgerufen werden, bevor die erste Nachricht
/// geladen wird.
/// </summary>
internal static class MailWebResourceGuard
{
    public static void Install(CoreWebView2 core)
    {
        // "*" with All routes every request of every kind to WebResourceRequested, where Apply
        // must be called. Requests made before Install bypass the filter.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
    }

    /// <summary>
    /// Entscheidet über eine Anfrage und stattet gesperrte Anfragen mit einer
    /// leeren 403-Antwort aus, damit WebView2 sie nicht ins Netz gibt.
    /// </summary>
    public static RemoteRequestVerdict Apply(CoreWebView2 core,
                                             CoreWebView2WebResourceRequestedEventArgs args,
                                             bool remoteAllowed,
                                             IReadOnlyCollection<string>? localHosts = null)
    {
        var verdict = RemoteContentPolicy.EvaluateRequest(
            args.Request.Uri, KindOf(args.ResourceContext), remoteAllowed, localHosts);

        // Every verdict other than Allow gets a response. Because Response is set, WebView2
        // answers locally instead of sending the request.
        if (verdict != RemoteRequestVerdict.Allow)
            args.Response = core.Environment.CreateWebResourceResponse(null, 403, "Blocked", string.Empty);

        return verdict;
    }

    /// <summary>
    /// Contexts not listed here, such as scripts, fetches or media, are judged as Other.
    /// </summary>
    private static RemoteRequestKind KindOf(CoreWebView2WebResourceContext context) => context switch
    {
        CoreWebView2WebResourceContext.Image => RemoteRequestKind.Image,
        CoreWebView2WebResourceContext.Stylesheet => RemoteRequestKind.Stylesheet,
        CoreWebView2WebResourceContext.Document => RemoteRequestKind.Document,
        CoreWebView2WebResourceContext.Font => RemoteRequestKind.Font,
        _ => RemoteRequestKind.Other,
    };
}
