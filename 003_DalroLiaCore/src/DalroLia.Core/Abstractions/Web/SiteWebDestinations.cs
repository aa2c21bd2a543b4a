using DalroLia.Core.Selleno;

namespace DalroLia.Core.Web;

/// <summary>Startadresse und Titel der Website-Ansicht für einen Navigations-Tag.</summary>
public static class SiteWebDestinations
{
    private static readonly Dictionary<string, (string Url, string Title)> Destinations = new(StringComparer.OrdinalIgnoreCase)
    {
        ["selleno"] = (SellenoLinks.DefaultBaseUrl + "/", "Selleno"),
        ["whatsapp"] = ("https://web.whatsapp.com/", "WhatsApp"),
    };

    /// <summary>Startadresse des Tags; <c>null</c> für einen Tag ohne eigene Website.</summary>
    public static string? StartUrlForTag(string tag) =>
        Destinations.TryGetValue(tag.Trim(), out var d) ? d.Url : null;

    public static string? TitleForTag(string tag) =>
        Destinations.TryGetValue(tag.Trim(), out var d) ? d.Title : null;
}
