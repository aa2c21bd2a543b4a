/*
 * Builds one HTML page for printing a message: the encoded subject as title and heading, a table
 * of header rows, a rule, then the body. MailPrintModel supplies the values and MailPrintLabels
 * the row captions. Row and E handle all header output and encoding.
 */
using System.Net;
using System.Text;

namespace DalroLia.Core.Email;

/// <summary>Was von einer Nachricht gedruckt wird.</summary>
public sealed class MailPrintModel
{
    public string Subject { get; init; } = string.Empty;
    public string From { get; init; } = string.Empty;
    public string? To { get; init; }
    public string? Cc { get; init; }
    public DateTimeOffset Date { get; init; }
    public string? BodyHtml { get; init; }
    public string? BodyText { get; init; }
    public IReadOnlyList<(string FileName, long Size)> Attachments { get; init; } = [];
}

/// <summary>Die Beschriftungen des Druckkopfs (aus den Oberflächentexten).</summary>
public sealed class MailPrintLabels
{
    public string From { get; init; } = "Von";
    public string To { get; init; } = "An";
    public string Cc { get; init; } = "Cc";
    public string Date { get; init; } = "Datum";
    public string Subject { get; init; } = "Betreff";
    public string Attachments { get; init; } = "Anhänge";
}

/// <summary>Baut die HTML-Druckvorlage einer Nachricht: Kopf, Text, Anhangsliste. Drucken und PDF nutzen dieselbe Vorlage.</summary>
public static class MailPrintDocument
{
    /// <param name="allowRemoteContent">Ob Inhalte von außen laden dürfen; das setzt der Druck-Host durch, die Vorlage bleibt dieselbe.</param>
    public static string Build(MailPrintModel model, MailPrintLabels labels, bool allowRemoteContent)
    {
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
        sb.Append("<title>").Append(E(model.Subject)).Append("</title>");
        sb.Append("<style>body{font-family:'Segoe UI',sans-serif;font-size:11pt;margin:24px}table.h{border-collapse:collapse;margin-bottom:16px}")
          .Append("table.h td{padding:2px 12px 2px 0;vertical-align:top}table.h td.l{font-weight:600;color:#444}")
          .Append("h1{font-size:16pt;margin:0 0 12px}pre{white-space:pre-wrap;font-family:inherit}hr{border:0;border-top:1px solid #ccc}</style>");
        sb.Append("</head><body>");
        sb.Append("<h1>").Append(E(model.Subject)).Append("</h1><table class=\"h\">");
        Row(sb, labels.From, model.From);
        Row(sb, labels.To, model.To);
        Row(sb, labels.Cc, model.Cc);
        // The date uses the de-DE culture whatever the labels say. It shows the weekday name,
        // day.month.year and 24-hour time in the value's own offset.
        Row(sb, labels.Date, model.Date.ToString("dddd, dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("de-DE")));
        // Each attachment appears as its name with the formatted size, joined by commas; with no
        // attachments the row is left out.
        if (model.Attachments.Count > 0)
            Row(sb, labels.Attachments, string.Join(", ", model.Attachments.Select(a => $"{a.FileName} ({MailAttachments.FormatSize(a.Size)})")));
        sb.Append("</table><hr>");
        // Non-blank HTML is inserted unencoded inside a div. Otherwise the encoded plain text goes
        // into a pre, whose pre-wrap style keeps line breaks but wraps long lines.
        if (!string.IsNullOrWhiteSpace(model.BodyHtml))
            sb.Append("<div>").Append(model.BodyHtml).Append("</div>");
        else
            sb.Append("<pre>").Append(E(model.BodyText)).Append("</pre>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// A blank or null value drops the whole row, so a message without Cc gets no Cc line.
    /// </summary>
    private static void Row(StringBuilder sb, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        sb.Append("<tr><td class=\"l\">").Append(E(label)).Append("</td><td>").Append(E(value)).Append("</td></tr>");
    }

    /// <summary>
    /// Null becomes an empty string before HTML encoding, so a missing subject or text yields an
    /// empty element.
    /// </summary>
    private static string E(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
}
