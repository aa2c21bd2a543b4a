namespace DalroLia.Core.Web;

/// <summary>Ergebnis einer Navigation der Website-Ansicht und der Hinweis, den sie zeigt.</summary>
public sealed record SiteNavigationOutcome(SiteNavigationKind Kind, string Message);

/// <summary>
/// Regeln der Website-Ansicht: Einmal-Tickets, Weiterleitungen des Hauptdokuments und die
/// Einordnung einer abgeschlossenen Navigation (Erfolg, abgebrochen, offline, HTTP-Fehler).
/// </summary>
public static class SiteNavigationRules
{
    private static readonly HashSet<string> OfflineErrors = new(StringComparer.OrdinalIgnoreCase)
    {
        "Disconnected", "HostNameNotResolved", "CannotConnect", "ServerUnreachable", "Timeout",
        "ConnectionAborted", "ConnectionReset",
    };

    /// <summary>Eine per BrowserTicket freigegebene Adresse gilt nur einmal.</summary>
    public static bool IsOneTimeTicket(Uri target) =>
        target.Query.TrimStart('?').Split('&')
            .Any(p => p.Split('=')[0].Equals("ticket", StringComparison.OrdinalIgnoreCase));

    /// <summary>Ein schon geöffnetes Einmal-Ticket wird nicht von selbst noch einmal geladen.</summary>
    public static bool AllowsAutomaticReload(Uri target, string? startedTicketUri) =>
        !(IsOneTimeTicket(target) && string.Equals(target.AbsoluteUri, startedTicketUri, StringComparison.Ordinal));

    /// <summary>Ob die Antwort zum Hauptdokument der laufenden Navigation gehört (ohne Fragment).</summary>
    public static bool SameDocument(string? navigationUri, string? responseUri)
    {
        if (!Uri.TryCreate(navigationUri, UriKind.Absolute, out var a) || !Uri.TryCreate(responseUri, UriKind.Absolute, out var b))
            return false;
        return Uri.Compare(a, b, UriComponents.HttpRequestUrl, UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>Das Weiterleitungsziel einer 3xx-Antwort, gegen die Navigationsadresse aufgelöst; sonst <c>null</c>.</summary>
    public static string? RedirectTarget(string? navigationUri, int status, string? location)
    {
        if (status is < 300 or > 399 || string.IsNullOrWhiteSpace(location)) return null;
        if (Uri.TryCreate(location.Trim(), UriKind.Absolute, out var absolute) && absolute.Scheme is "http" or "https")
            return absolute.AbsoluteUri;
        return Uri.TryCreate(navigationUri, UriKind.Absolute, out var baseUri)
               && Uri.TryCreate(baseUri, location.Trim(), out var resolved)
            ? resolved.AbsoluteUri
            : null;
    }

    /// <summary>Eine Protokollzeile zur abgeschlossenen Navigation.</summary>
    public static string ProtocolLine(string title, int eventStatus, int documentStatus, string webError, bool isSuccess, string url) =>
        $"{title}: {(isSuccess ? "geladen" : "nicht geladen")} · HTTP {Status(eventStatus, documentStatus)} · {webError} · {url}";

    public static SiteNavigationOutcome Classify(bool isSuccess, int eventStatus, int documentStatus, string webError)
    {
        var status = Status(eventStatus, documentStatus);
        if (string.Equals(webError, "OperationCanceled", StringComparison.OrdinalIgnoreCase))
            return new(SiteNavigationKind.Canceled, string.Empty);
        if (!isSuccess && OfflineErrors.Contains(webError))
            return new(SiteNavigationKind.Offline, "Keine Verbindung. Die Seite wird neu geladen, sobald das Netzwerk zurück ist.");
        if (status == 404)
            return new(SiteNavigationKind.NotFound, "Die Seite wurde nicht gefunden (HTTP 404).");
        if (status is 401 or 403)
            return new(SiteNavigationKind.AccessDenied, $"Kein Zugriff auf die Seite (HTTP {status}). Bitte erneut anmelden.");
        if (status >= 400)
            return new(SiteNavigationKind.HttpError, $"Der Server meldet einen Fehler (HTTP {status}).");
        if (isSuccess)
            return new(SiteNavigationKind.Success, string.Empty);
        return new(SiteNavigationKind.Failed, $"Die Seite konnte nicht geladen werden ({webError}).");
    }

    // Der Status des Hauptdokuments ist genauer als der des Navigationsereignisses.
    private static int Status(int eventStatus, int documentStatus) => documentStatus != 0 ? documentStatus : eventStatus;
}
