using System.Text;
using System.Text.RegularExpressions;

namespace DalroLia.Core.Email;

/// <summary>
/// H15/H16/H20: baut das Absenden einer WEITERLEITUNG eines empfangenen Mails —
/// PURE Funktionen (kein SMTP, testbar): Betreff mit "WG:", Neu-Text + gut erkennbarer
/// Original-Trenner + Originalnachricht, im Plaintext UND als HTML. Ist Original-HTML vorhanden,
/// wird es eingebettet; fehlt es, folgt der Original-Text als zeilenweise uebernommener Text.
/// </summary>
public static partial class EmailForward
{
    /// <summary>H16: sichtbarer, standardisierter Weiterleitungs-Trenner im Nachrichten-Body.</summary>
    public const string Separator = "-------- Weitergeleitete Nachricht --------";

    /// <summary>Bekannte Weiterleitungs-Praefixe; ein vorhandener wird nicht verdoppelt.</summary>
    private static readonly string[] ForwardPrefixes = ["WG:", "Fwd:", "FW:", "Fw:"];

    /// <summary>"WG:"-Betreff; bestehende Weiterleitungs-Praefixe bleiben unveraendert.</summary>
    public static string Subject(string subject)
    {
        // Null becomes empty and surrounding whitespace is dropped, so a leading space cannot hide
        // an existing prefix. An empty subject yields "WG: ".
        var s = (subject ?? string.Empty).Trim();
        // The case-insensitive match keeps "fwd: x" or "FWD: x" unchanged. "Re: x" has no forward
        // prefix and becomes "WG: Re: x".
        var hasPrefix = ForwardPrefixes.Any(p => s.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        return hasPrefix ? s : "WG: " + s;
    }

    /// <summary>Original-Metadaten (Absender/Datum/Betreff/An[,CC]) als Original-Kopfzeilen.</summary>
    public static IReadOnlyList<string> HeaderLines(MessageViewModel original)
    {
        var from = string.IsNullOrWhiteSpace(original.FromDisplay) ||
                   string.Equals(original.FromDisplay, original.FromAddress, StringComparison.OrdinalIgnoreCase)
            ? original.FromAddress
            : $"{original.FromDisplay} <{original.FromAddress}>";

        // The date uses the machine's local time zone and the fixed pattern dd.MM.yyyy HH:mm,
        // whatever the current UI culture is.
        var lines = new List<string>
        {
            "Von: " + from,
            "Datum: " + original.SentAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm",
                System.Globalization.CultureInfo.GetCultureInfo("de-AT")),
            "Betreff: " + original.Subject,
            "An: " + original.ToAddresses,
        };
        // The CC line is added only when CC is non-blank, so the list has either four or five
        // entries.
        if (!string.IsNullOrWhiteSpace(original.CcAddresses))
        {
            lines.Add("CC: " + original.CcAddresses);
        }
        return lines;
    }

    public static string BuildText(string userText, MessageViewModel original)
    {
        var sb = new StringBuilder();
        // Trailing whitespace is trimmed so that exactly one blank line separates the user text
        // from the separator.
        sb.Append((userText ?? string.Empty).TrimEnd());
        // Plain text always uses "\n" line endings, matching the normalised original in
        // QuotedPlain.
        sb.Append("\n\n").Append(Separator).Append('\n');
        foreach (var h in HeaderLines(original))
        {
            sb.Append(h).Append('\n');
        }
        sb.Append('\n').Append(QuotedPlain(original));
        return sb.ToString();
    }

    public static string BuildHtml(string userText, MessageViewModel original)
    {
        return BuildHtmlCore(TextToHtml((userText ?? string.Empty).TrimEnd()), original);
    }

    /// <summary>
    /// Wie <see cref="BuildHtml"/>, aber mit bereits vorhandenem (ggf. vom Anwender editiertem)
    /// Antwort-Body-HTML statt Plaintext-zu-HTML-Konvertierung.
    /// </summary>
    public static string BuildHtmlFromEditor(string userHtml, MessageViewModel original)
    {
        // Editor HTML is inserted verbatim and is not encoded, unlike the path through BuildHtml.
        return BuildHtmlCore(userHtml ?? string.Empty, original);
    }

    private static string BuildHtmlCore(string userHtml, MessageViewModel original)
    {
        var sb = new StringBuilder();
        sb.Append("<div>").Append(userHtml).Append("</div>");
        // Header lines are encoded because the sender appears as "Name <addr>", which a mail
        // client would otherwise parse as a tag.
        sb.Append("<br><div style=\"color:#555\">").Append(System.Net.WebUtility.HtmlEncode(Separator)).Append("<br>");
        foreach (var h in HeaderLines(original))
        {
            sb.Append(System.Net.WebUtility.HtmlEncode(h)).Append("<br>");
        }
        sb.Append("</div><br>");
        sb.Append("<blockquote style=\"margin:0 0 0 .8ex;border-left:1px solid #ccc;padding-left:1ex\">");
        // H20: das ECHTE Original-HTML-Body einbetten, wenn vorhanden (<style>-Block bleibt bei
        // EmbeddableHtml erhalten); nur wenn kein HTML-Original da ist -> Text-Fallback.
        var originalHtml = EmailHtml.ResolveHtmlBody(original.BodyHtml, original.BodyText);
        // H21: der TEXT-Fallback ist zeilenweise uebernommener Text (Umbrueche als <br>).
        // Das HTML-ORIGINAL dagegen NIE durch lesbaren Text ersetzen.
        sb.Append(string.IsNullOrWhiteSpace(originalHtml)
            ? TextToHtml(QuotedPlain(original))
            : EmbeddableHtml(originalHtml));
        sb.Append("</blockquote>");
        return sb.ToString();
    }

    /// <summary>
    /// Zum Einbetten im Weiterleitungs-HTML: alle &lt;style&gt;-Bloecke PLUS der &lt;body&gt;-Inhalt;
    /// fehlt &lt;body&gt;, wird das Dokument-Geruest entfernt.
    /// </summary>
    public static string EmbeddableHtml(string html)
    {
        // Alle <style>-Bloecke holen.
        var styles = string.Concat(StyleBlock().Matches(html).Select(m => m.Value));
        // Body-Inhalt holen, falls vorhanden.
        var bodyMatch = BodyContent().Match(html);
        // Styles are collected before the head is stripped, so CSS from the head survives. The
        // greedy group spans from the first <body> to the last </body>.
        var content = bodyMatch.Success ? bodyMatch.Groups[1].Value : DocumentShell().Replace(html, string.Empty);
        return styles + content;
    }

    /// <summary>Plain-Text aus Original-Text, sonst aus dem Original-HTML abgeleitet.</summary>
    private static string QuotedPlain(MessageViewModel original)
    {
        // BodyText is used unless it is blank or looks like leaked CSS. In those cases the text is
        // derived from the HTML.
        if (!string.IsNullOrWhiteSpace(original.BodyText) && !EmailHtml.LooksLikeCssLeak(original.BodyText))
        {
            // CRLF is normalised to LF to match the "\n" lines written by BuildText.
            return original.BodyText.Replace("\r\n", "\n").TrimEnd();
        }
        return EmailHtml.SafePlainBody(original.BodyHtml, original.BodyText);
    }

    private static string TextToHtml(string text)
    {
        // The text must be encoded before newlines become <br>, or the inserted tags would be
        // escaped as well.
        return System.Net.WebUtility.HtmlEncode(text)
            .Replace("\r\n", "\n")
            .Replace("\n", "<br>");
    }

    /// <summary>Greift CSS-Bloecke (&lt;style&gt;...&lt;/style&gt;) des Originals.</summary>
    [GeneratedRegex(@"<style\b[^>]*>.*?</style>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex StyleBlock();

    /// <summary>Greift den &lt;body&gt;-Inhalt heraus, wenn vorhanden.</summary>
    [GeneratedRegex(@"<body\b[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex BodyContent();

    /// <summary>Entfernt DOCTYPE/html/head/body-Geruest, wenn kein &lt;body&gt; greift.</summary>
    [GeneratedRegex(@"<!DOCTYPE[^>]*>|</?html\b[^>]*>|<head\b[^>]*>.*?</head>|</?body\b[^>]*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex DocumentShell();
}
