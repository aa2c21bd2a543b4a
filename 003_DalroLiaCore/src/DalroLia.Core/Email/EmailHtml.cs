using System.Net;
using System.Text.RegularExpressions;

namespace DalroLia.Core.Email;

/// <summary>
/// Hilfsmethoden rund um Mail-HTML, Plain-Text-Aufbereitung und das Rendering im WebView.
/// </summary>
public static partial class EmailHtml
{
    /// <summary>
    /// True only when the trimmed value opens with one of the listed prefixes. For example,
    /// "&lt;p&gt;Hi&lt;/p&gt;" is false here but renderable through HasHtmlMarkup.
    /// </summary>
    public static bool LooksLikeHtml(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        // Reines CSS ohne echtes Markup ist kein HTML-Mail.
        if (LooksLikeCssLeak(value) && !HasHtmlMarkup(value))
        {
            return false;
        }
        var head = value.AsSpan().TrimStart();
        if (head.Length < 3 || head[0] != '<')
        {
            return false;
        }
        return head.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase)
               || head.StartsWith("<html", StringComparison.OrdinalIgnoreCase)
               || head.StartsWith("<head", StringComparison.OrdinalIgnoreCase)
               || head.StartsWith("<body", StringComparison.OrdinalIgnoreCase)
               || head.StartsWith("<meta", StringComparison.OrdinalIgnoreCase)
               || head.StartsWith("<style", StringComparison.OrdinalIgnoreCase)
               || head.StartsWith("<div", StringComparison.OrdinalIgnoreCase)
               || head.StartsWith("<table", StringComparison.OrdinalIgnoreCase)
               || head.StartsWith("<center", StringComparison.OrdinalIgnoreCase)
               || head.StartsWith("<!--", StringComparison.Ordinal);
    }

    /// <summary>
    /// H15/H20: waehlt das rendertaugliche Original-HTML fuer Originalbezug/Weiterleitung — bevorzugt
    /// <c>BodyHtml</c>, sonst <c>BodyText</c> nur wenn er echtes HTML (<see cref="IsRenderableHtml"/>)
    /// ist; CSS-Leak oder bloss Plain-Text liefert <c>null</c> (Aufrufer nimmt dann den Text-Fallback).
    /// </summary>
    public static string? ResolveHtmlBody(string? bodyHtml, string? bodyText)
    {
        // BodyHtml wins whenever it is renderable, even if BodyText is HTML too.
        if (IsRenderableHtml(bodyHtml))
        {
            return bodyHtml;
        }
        if (IsRenderableHtml(bodyText))
        {
            return bodyText;
        }
        return null;
    }

    /// <summary>
    /// <see cref="LooksLikeHtml"/> oder erkennbares Markup, abzueglich blossem CSS ohne Markup
    /// (<see cref="LooksLikeCssLeak"/>).
    /// </summary>
    public static bool IsRenderableHtml(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        if (LooksLikeCssLeak(value) && !HasHtmlMarkup(value))
        {
            return false;
        }
        // HasHtmlMarkup is looser. Any "</" or "<p" anywhere counts, so plain text containing
        // "<pre" or "<peter" counts as markup.
        return LooksLikeHtml(value) || HasHtmlMarkup(value);
    }

    private static bool HasHtmlMarkup(string value)
    {
        var head = value.AsSpan().TrimStart();
        return (head.Length >= 3 && head[0] == '<')
               || value.Contains("</", StringComparison.Ordinal)
               || value.Contains("<div", StringComparison.OrdinalIgnoreCase)
               || value.Contains("<p", StringComparison.OrdinalIgnoreCase)
               || value.Contains("<table", StringComparison.OrdinalIgnoreCase)
               || value.Contains("<html", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Erkennt einen "CSS-Leak": also den Fall, dass im Mail-Datensatz statt HTML oder
    /// Plain-Text rohes CSS landet (typisch fehlgeparste MIME-Ergebnisse).
    /// Heuristik: entweder ein typisches CSS-@-Konstrukt vorhanden oder font-family mit
    /// {braces} bei sehr wenigen Leerzeichen im Verhaeltnis zu Buchstaben.
    /// </summary>
    public static bool LooksLikeCssLeak(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        // Any one of these at-rules is enough, even inside long prose.
        if (value.Contains("@font-face", StringComparison.OrdinalIgnoreCase)
            || value.Contains("@media", StringComparison.OrdinalIgnoreCase)
            || value.Contains("@keyframes", StringComparison.OrdinalIgnoreCase)
            || value.Contains("@supports", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Ein bisschen CSS in Prosa eingewoben (z. B. Inline-Styles) würde sonst viel zu oft
        // anschlagen - daher verlangen wir zusätzlich ein hohes Verhältnis von Buchstaben zu Spaces.
        if (value.Contains("font-family", StringComparison.OrdinalIgnoreCase)
            && value.Contains('{') && value.Contains('}'))
        {
            var letters = value.Count(char.IsLetter);
            var spaces = value.Count(char.IsWhiteSpace);
            // Example: 100 letters need more than 40 letters and at most 12 whitespace characters
            // (12 × 8 = 96 < 100). Normal prose has far more spaces.
            if (letters > 40 && spaces * 8 < letters)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Liefert bevorzugt lesbaren Plain-Text. Wenn Plain-Text fehlt oder aussieht wie ein
    /// CSS-Leak (z. B. durch einen MIME-Fehlparse im Sync), wird stattdessen das text-zentrierte
    /// Fallback aus <see cref="ToPlainText"/> verwendet oder ein erklärender Hinweis.
    /// </summary>
    public static string SafePlainBody(string? bodyHtml, string? bodyText)
    {
        // BodyText is preferred unless it looks like leaked CSS. Even then it is still scrubbed of
        // stray CSS.
        if (!string.IsNullOrWhiteSpace(bodyText) && !LooksLikeCssLeak(bodyText))
        {
            return ScrubCssArtifacts(bodyText);
        }

        if (!string.IsNullOrWhiteSpace(bodyHtml))
        {
            var fromHtml = ToPlainText(bodyHtml);
            // The converted HTML is rejected if it still reads as CSS.
            if (!string.IsNullOrWhiteSpace(fromHtml) && !LooksLikeCssLeak(fromHtml))
            {
                return fromHtml;
            }
        }

        // Wenn beide Quellen wie CSS aussehen, nichts Kaputtes anzeigen.
        if (LooksLikeCssLeak(bodyText) || LooksLikeCssLeak(bodyHtml))
        {
            return "HTML-Mail — bitte WebView2-Ansicht nutzen oder Konversation erneut synchronisieren.";
        }

        // Reached when no source gives readable text and neither looks like CSS. A null BodyText
        // yields an empty string.
        return ScrubCssArtifacts(bodyText ?? string.Empty);
    }

    private static readonly Regex StyleOrScriptBlock = StyleOrScriptBlockRegex();
    private static readonly Regex HtmlTag = HtmlTagRegex();
    private static readonly Regex Whitespace = WhitespaceRegex();
    private static readonly Regex CssAtRuleBlock = CssAtRuleBlockRegex();

    /// <summary>
    /// Wandelt HTML in lesbaren Plain-Text: Tags/Styles/Scripts raus, Entities decodiert,
    /// Whitespace zusammengefasst. CSS-Leaks werden vor- und nachgereinigt.
    /// </summary>
    public static string ToPlainText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }
        // <style>/<script> vollständig entfernen (inkl. Inhalt).
        var sb = StyleOrScriptBlock.Replace(html, " ");
        // Style and script blocks are removed first so their contents never become text. Loose
        // at-rule blocks are scrubbed while tags still separate them.
        sb = ScrubCssArtifacts(sb);
        // Tags become a space so words on either side of "<br>" do not merge.
        var text = HtmlTag.Replace(sb, " ");
        // Decoding comes after tag removal, so an encoded "&lt;b&gt;" stays as literal text
        // instead of being stripped as a tag.
        text = WebUtility.HtmlDecode(text) ?? string.Empty;
        text = Whitespace.Replace(text, " ").Trim();
        // Returns empty rather than showing text that still reads as CSS.
        return LooksLikeCssLeak(text) ? string.Empty : text;
    }

    /// <summary>
    /// Entfernt offensichtliche CSS-Reste aus Anzeige-Text (Herkunft: versehentlich mit ingest
    /// gemischtes CSS im Feld <c>Message.BodyText</c>). Zeilenumbrüche bleiben nutzbar.
    /// </summary>
    public static string ScrubCssArtifacts(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // At-rule blocks are always removed. Looser selector clumps are removed only if the result
        // still looks like CSS, which spares prose with braces.
        var s = CssAtRuleBlock.Replace(value, " ");

        if (LooksLikeCssLeak(s))
        {
            // Nur wenn das Ergebnis noch CSS-artig wirkt: Regel-Blöcke grob trimmen.
            s = CssDeclarationClumpRegex().Replace(s, " ");
        }

        return CollapseKeepingLines(s);
    }

    private static string CollapseKeepingLines(string text)
    {
        // Line endings are unified first, so the following patterns see only "\n".
        var s = text.Replace("\r\n", "\n").Replace('\r', '\n');
        s = HorizontalSpaceRegex().Replace(s, " ");
        // After the collapse there is at most one space on each side of a newline, and it is
        // removed.
        s = SpaceAroundNewlineRegex().Replace(s, "\n");
        // Three or more newlines become two, which leaves at most one blank line between
        // paragraphs.
        s = ManyNewlinesRegex().Replace(s, "\n\n");
        return s.Trim();
    }

    /// <summary>
    /// Sicheres HTML zur Anzeige eines reinen Textes in der WebView: Zeilenumbrüche bleiben
    /// erhalten, Zitatzeilen (">") bekommen ein Styling, URLs/E-Mail-Adressen werden verlinkt.
    /// </summary>
    public static string PlainTextToHtml(string? text)
    {
        // Null text becomes a single empty line inside the wrapper.
        var lines = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var sb = new System.Text.StringBuilder(text != null ? text.Length * 2 : 64);
        sb.Append("<div style=\"font-family:'Segoe UI',Arial,sans-serif;font-size:14px;line-height:1.55;");
        sb.Append("color:#17293A;white-space:pre-wrap;overflow-wrap:anywhere;max-width:780px;padding:4px 2px\">");
        foreach (var line in lines)
        {
            // Leading whitespace is ignored, so "  > x" is a quote. Quote lines get their own
            // block div and no "\n"; other lines rely on pre-wrap and the appended "\n".
            var isQuote = line.TrimStart().StartsWith('>');
            var encoded = LinkifyEncoded(line);
            if (isQuote)
            {
                sb.Append("<div class=\"velrorix-quote\" style=\"border-left:3px solid #C9D8E6;padding-left:10px;margin:2px 0;color:#5A6B7A\">")
                  .Append(encoded)
                  .Append("</div>");
            }
            else
            {
                sb.Append(encoded).Append('\n');
            }
        }
        sb.Append("</div>");
        return sb.ToString();
    }

    private static string LinkifyEncoded(string line)
    {
        var sb = new System.Text.StringBuilder(line.Length * 2);
        var last = 0;
        foreach (Match match in LinkifyRegex().Matches(line))
        {
            // Text between matches is encoded on its own. The href is built from the encoded
            // match, so quotes cannot break out of the attribute.
            sb.Append(WebUtility.HtmlEncode(line.Substring(last, match.Index - last)));
            var value = WebUtility.HtmlEncode(match.Value);
            // Only a match without an "http" prefix that contains "@" becomes mailto. A URL
            // containing "@" stays a plain link.
            var href = match.Value.Contains('@') && !match.Value.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? "mailto:" + value
                : value;
            sb.Append($"<a href=\"{href}\" style=\"color:#0B6BCB\">{value}</a>");
            last = match.Index + match.Length;
        }
        sb.Append(WebUtility.HtmlEncode(line.Substring(last)));
        return sb.ToString();
    }

    /// <summary>
    /// Baut ein vollstaendiges HTML-Dokument fuer die WebView2-Mailansicht mit Content-Security-Policy;
    /// automatische Anfragen und Scripts werden entfernt. Wirft <see cref="System.ArgumentException"/>
    /// bei leerem HTML.
    /// </summary>
    public static string WrapForWebView(string html, bool allowRemoteContent = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(html);
        var csp = RemoteContentPolicy.BuildCsp(allowRemoteContent);
        // Remote requests and scripts are stripped before the CSP is added. Both paths below
        // therefore carry only cleaned HTML.
        html = RemoteContentPolicy.StripAutomaticRequests(html);
        html = StripScripts(html);

        // When the document has its own head, the meta tags go right after the first opening head
        // tag (count: 1). Otherwise the fragment is wrapped in a full document.
        if (HeadOpenRegex().IsMatch(html))
        {
            // Body-Inhalt der Mail bleibt erhalten; die CSP-Meta-Tags folgen direkt auf <head>.
            return HeadOpenRegex().Replace(
                html,
                m => m.Value + "<meta charset=\"utf-8\" /><meta http-equiv=\"Content-Security-Policy\" content=\"" + csp + "\" />",
                count: 1);
        }

        // The extra 320 characters roughly cover the wrapper markup plus the CSP.
        var sb = new System.Text.StringBuilder(html.Length + 320);
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\" />");
        sb.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"");
        sb.Append(csp);
        sb.Append("\" />");
        sb.Append("<style>html,body{margin:0;padding:8px;background:#fff;color:#17293A;}</style>");
        sb.Append("</head><body>");
        sb.Append(html);
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Entfernt <c>&lt;script</c>-Elemente (inkl. Inhalt) sowie einzelne Script-Tags aus Mail-HTML.
    /// </summary>
    public static string StripScripts(string html)
    {
        return ScriptElementRegex().Replace(html, string.Empty);
    }

    /// <summary>
    /// The first alternative removes whole elements with their content. The second removes leftover
    /// unpaired opening or closing script tags.
    /// </summary>
    [GeneratedRegex(@"<\s*script\b[^>]*>.*?<\s*/\s*script\s*>|<\s*/?\s*script\b[^>]*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex ScriptElementRegex();

    /// <summary>
    /// The \1 backreference means a block ends only at the closing tag with the same name.
    /// </summary>
    [GeneratedRegex(@"<\s*(script|style)\b[^>]*>.*?<\s*/\s*\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex StyleOrScriptBlockRegex();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex HtmlTagRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    /// <summary>Horizontale Whitespace-Reste; Zeilenumbrueche bleiben erhalten.</summary>
    [GeneratedRegex(@"[^\S\n]+")]
    private static partial Regex HorizontalSpaceRegex();

    /// <summary>Whitespace unmittelbar um Zeilenumbrueche fuer die Plaintext-Bereinigung.</summary>
    [GeneratedRegex(@" ?\n ?")]
    private static partial Regex SpaceAroundNewlineRegex();

    /// <summary>Grobe Deckelung von Leerzeilenbloecken; Absaetze bleiben getrennt.</summary>
    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex ManyNewlinesRegex();

    /// <summary>URLs sowie einfache E-Mail-Adressen fuer die HTML-Verlinkung.</summary>
    [GeneratedRegex(@"https?://[^\s<>\""]*[^\s<>\"".,;:!?)\]]|[\w.+-]+@[\w-]+(?:\.[\w-]+)+", RegexOptions.IgnoreCase)]
    private static partial Regex LinkifyRegex();

    /// <summary>
    /// \b keeps "&lt;header" from matching, so a header element is never mistaken for the document
    /// head.
    /// </summary>
    [GeneratedRegex(@"<\s*head\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex HeadOpenRegex();

    /// <summary>
    /// CSS-@-Regel (@font-face/@media/@keyframes/@supports) mit Block, auch einfach geschachtelt.
    /// </summary>
    [GeneratedRegex(@"@(?:font-face|media|keyframes|supports)\b[^{]*\{(?:[^{}]|\{[^{}]*\})*\}", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex CssAtRuleBlockRegex();

    /// <summary>
    /// CSS-"Klump"-Regel: "selektor { dec1; dec2 }" mit bis zu 800 Zeichen Deklarationen.
    /// </summary>
    [GeneratedRegex(@"[.#]?[A-Za-z_-][\w-]*\s*\{[^}]{0,800}\}", RegexOptions.Singleline)]
    private static partial Regex CssDeclarationClumpRegex();
}
