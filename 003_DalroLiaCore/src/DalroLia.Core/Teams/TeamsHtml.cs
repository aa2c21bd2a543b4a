using System.Text.RegularExpressions;

namespace DalroLia.Core.Teams;

/// <summary>
/// Converts between the plain text a user types and the HTML a Teams chatMessage
/// body carries.
///
/// Teams renders message bodies as HTML, so sending "Hi **team** \n meeting at 14"
/// as-is would show the literal asterisks. So the body is HTML, and this class is
/// the one place that builds it.
///
/// Deliberately minimal. Rich authoring is out of scope; the supported markup is
/// what plain text conventionally means: **bold**, _italic_, and line breaks.
/// </summary>
public static partial class TeamsHtml
{
    // **bold**. The shortest span between two pairs of asterisks.
    [GeneratedRegex(@"\*\*(.+?)\*\*", RegexOptions.Singleline)]
    private static partial Regex Bold();

    // _italic_ - but only at a token boundary, or "snake_case" stops surviving
    // verbatim the way users type identifiers.
    [GeneratedRegex(@"(^|[\s(])_(.+?)_(?=$|[\s).,;:!?])", RegexOptions.Singleline)]
    private static partial Regex Italic();

    /// <summary>
    /// Plain text to the HTML fragment Teams expects. Escapes first, then adds
    /// markup - doing it the other way round would escape our own tags.
    /// </summary>
    public static string FromPlain(string text)
    {
        // Line endings are normalised before escaping. "\r\n" goes first so a CRLF becomes one
        // "\n", then any lone "\r" becomes "\n". So "a\r\nb" ends as "a<br>b", not as two breaks.
        // A null text throws here.
        var html = Escape(text.Replace("\r\n", "\n").Replace('\r', '\n'));

        html = Bold().Replace(html, "<b>$1</b>");
        // Both patterns run on already escaped text. Escape leaves "*" and "_" alone, so the
        // markup survives it. "$1" puts back the space or "(" that the italic match consumed. The
        // closing boundary is a lookahead and stays in place, so "see _this_." becomes "see
        // <i>this</i>.".
        html = Italic().Replace(html, "$1<i>$2</i>");

        // Blank lines collapse in HTML, so a literal \n would render as a space.
        return html.Replace("\n", "<br>");
    }

    /// <summary>
    /// True when the text has any bold or italic markup. Lets callers skip building
    /// an HTML body for the common plain case.
    /// </summary>
    public static bool HasMarkup(string text)
        => Bold().IsMatch(text) || Italic().IsMatch(text);

    /// <summary>Minimal HTML escaping for user text inside a body or a quote.</summary>
    public static string Escape(string text)
        => text.Replace("&", "&amp;", StringComparison.Ordinal)
               .Replace("<", "&lt;", StringComparison.Ordinal)
               .Replace(">", "&gt;", StringComparison.Ordinal)
               .Replace("\"", "&quot;", StringComparison.Ordinal);

    /// <summary>
    /// A rendered reply quote: a blockquote with the sender and a preview of the
    /// original message.
    /// </summary>
    public static string QuoteBlock(string sender, string preview)
        => $"<blockquote><b>{Escape(sender)}</b><br>{Escape(preview)}</blockquote>";

    /// <summary>The <c>attachment</c> tag chatMessage bodies use to splice attachments.</summary>
    public static string AttachmentTag(string attachmentId)
        => $"<attachment id=\"{attachmentId}\"></attachment>";
}
