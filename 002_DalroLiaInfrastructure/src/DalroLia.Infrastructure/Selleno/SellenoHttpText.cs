/*
 * Turns a failed SellenoHttpResult into a display message: each failure kind maps to fixed text or
 * to the shared error-code descriptions, and the called URL is appended with the token scrubbed.
 */
using DalroLia.Core.Selleno;

namespace DalroLia.Infrastructure.Selleno;

/// <summary>
/// Formatiert einen <see cref="SellenoHttpResult"/> für die Anzeige.
/// Reine Ausgabe — die Einordnung der Antwort liegt in den geteilten Fehlercodes.
/// </summary>
public static class SellenoHttpText
{
    public static string Format(SellenoHttpResult result, string? token)
    {
        var detail = SellenoTodayClient.Scrub(result.Detail, token);
        // Detail is used only for unlisted failure kinds and only when it is non-blank after
        // scrubbing; otherwise the generic unreachable text applies.
        var message = result.Failure switch
        {
            SellenoHttpFailure.NotHttps => "Nur eine https-Adresse, zum Beispiel https://www.selleno.com.",
            SellenoHttpFailure.TokenInUrl => "Der Token gehört nicht in die Adresse.",
            SellenoHttpFailure.MissingAuthorization => "Der Authorization-Header fehlt. Der Token wurde nicht gesendet.",
            SellenoHttpFailure.BadDate => SellenoApiErrors.Message("invalid_date"),
            SellenoHttpFailure.Timeout => "Zeitüberschreitung.",
            SellenoHttpFailure.Empty => "Die Antwort ist kein lesbares Today-JSON.",
            SellenoHttpFailure.Status => SellenoApiErrors.Describe(result.ErrorCode, result.StatusCode),
            _ when !string.IsNullOrWhiteSpace(detail) => detail,
            _ => "Selleno nicht erreichbar.",
        };

        return SellenoApiErrors.WithCalledUrl(message, SellenoTodayClient.Scrub(result.RequestUrl, token));
    }
}
