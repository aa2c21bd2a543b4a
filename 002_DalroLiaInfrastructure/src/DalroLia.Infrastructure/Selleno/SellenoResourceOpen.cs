using DalroLia.Core.Selleno;

namespace DalroLia.Infrastructure.Selleno;

/// <summary>
/// Was ein Klick auf einen Selleno-Ursprung aus Today in der WebView-Hülle
/// bewirkt: entweder die Weboberfläche oder ein per BrowserTicket
/// freigegebenes Ziel.
/// </summary>
public sealed class SellenoResourceOpen
{
    public SellenoResourceOpen() { }

    /// <summary>
    /// Adresse, in die die WebView2-Hülle gehen soll. <c>null</c>, solange keine
    /// Adresse geliefert wurde.
    /// </summary>
    public string? WebViewUrl { get; private set; }

    /// <summary>Die Weboberfläche wurde geöffnet.</summary>
    public bool DashboardInserted { get; private set; }

    /// <summary>
    /// Öffnet die Weboberfläche: die übergebene Dashboard-Adresse oder, ohne eine
    /// solche, die Selleno-Startseite.
    /// </summary>
    public void OpenDashboard(string? dashboardUrl = null)
    {
        // Blank input falls back to the start page. Other input is trimmed but not otherwise
        // checked.
        DashboardInserted = true;
        WebViewUrl = string.IsNullOrWhiteSpace(dashboardUrl)
            ? "https://www.selleno.com/"
            : dashboardUrl.Trim();
    }

    /// <summary>
    /// Tauscht den Token gegen ein BrowserTicket für eine Stunde, eine Seite
    /// oder eine Aufgabe und richtet die WebView am bewilligten Ziel neu aus.
    /// </summary>
    public async Task<bool> OpenResourceAsync(
        SellenoResource resource,
        SellenoBrowserTicketClient client,
        string token,
        CancellationToken cancellationToken = default)
    {
        // Any kind other than Lesson or Page is requested as a task. A missing lesson date is
        // passed as an empty string and left to the client's date check.
        var ticket = resource.Kind switch
        {
            SellenoResourceKind.Lesson => await client.RequestLessonAsync(
                resource.Id, resource.Date ?? string.Empty, token, cancellationToken).ConfigureAwait(false),
            SellenoResourceKind.Page => await client.RequestPageAsync(resource.Id, token, cancellationToken).ConfigureAwait(false),
            _ => await client.RequestTaskAsync(resource.Id, token, cancellationToken).ConfigureAwait(false),
        };

        // Rejected results never carry a LaunchUrl, so this check covers every failed ticket
        // request. WebViewUrl keeps its previous value, and a successful ticket does not reset
        // DashboardInserted.
        if (string.IsNullOrEmpty(ticket.LaunchUrl))
        {
            // Ohne Ticket bleibt die WebView dort, wo sie steht.
            return false;
        }

        WebViewUrl = ticket.LaunchUrl;
        return true;
    }
}
