/*
 * Turns an AiSuggestRequest into a plain-text prompt of labelled German sections, leaving out
 * every section whose content is blank. HashPrompt reduces a prompt to a lowercase SHA-256 hex
 * string; DemoAiProvider applies it to the output of BuildUserPrompt. PlainBody gives the readable
 * text of a mail, preferring the plain part and otherwise stripping HTML. AttachmentTextExcerpt
 * decides whether an attachment is readable text and reads a bounded excerpt from its local file;
 * this is the kind of text that BuildUserPrompt prints under "Auszug".
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DalroLia.Core.Ai;

/// <summary>Verdichtet den Auswahl-Kontext zu einem Prompt und liefert den reinen Mailtext.</summary>
public static partial class AiPromptBuilder
{
    public static string BuildUserPrompt(AiSuggestRequest request)
    {
        // The channel line below is written unconditionally, so the returned prompt always holds
        // at least "Kanal: ", even when Channel is empty.
        ArgumentNullException.ThrowIfNull(request);
        var sb = new StringBuilder();
        sb.AppendLine($"Kanal: {request.Channel}");
        if (!string.IsNullOrWhiteSpace(request.Subject)) sb.AppendLine($"Betreff: {request.Subject}");
        if (!string.IsNullOrWhiteSpace(request.Sender)) sb.AppendLine($"Absender: {request.Sender}");

        // Each later block starts with an empty line that separates it from the header lines, and
        // its content is trimmed.
        if (!string.IsNullOrWhiteSpace(request.ThreadContext))
        {
            sb.AppendLine().AppendLine("Bisheriger Verlauf:").AppendLine(request.ThreadContext.Trim());
        }

        if (!string.IsNullOrWhiteSpace(request.IncomingText))
        {
            sb.AppendLine().AppendLine("Eingegangene Nachricht:").AppendLine(request.IncomingText.Trim());
        }

        if (request.Attachments.Count > 0)
        {
            sb.AppendLine().AppendLine("Anhänge:");
            foreach (var attachment in request.Attachments)
            {
                // With FileName "a.csv", Mime "text/csv" and Size 12, this writes "- a.csv
                // (text/csv, 12 Bytes)". A null Mime leaves nothing before the comma.
                sb.AppendLine($"- {attachment.FileName} ({attachment.Mime}, {attachment.Size} Bytes)");
                if (!string.IsNullOrWhiteSpace(attachment.TextExcerpt))
                {
                    sb.AppendLine("  Auszug: " + attachment.TextExcerpt.Trim());
                }
            }
        }

        // The heading is written whenever the list has entries, even if every entry is blank and
        // the filter below drops them all.
        if (request.StyleSamples.Count > 0)
        {
            sb.AppendLine().AppendLine("Beispiele meines Schreibstils:");
            foreach (var sample in request.StyleSamples.Where(s => !string.IsNullOrWhiteSpace(s)))
            {
                sb.AppendLine("---").AppendLine(sample.Trim());
            }
        }

        if (!string.IsNullOrWhiteSpace(request.UserInstruction))
        {
            sb.AppendLine().AppendLine("Anweisung:").AppendLine(request.UserInstruction.Trim());
        }

        // The final Trim removes the trailing newline left by the last AppendLine.
        return sb.ToString().Trim();
    }

    /// <summary>SHA-256 des Prompts als Hex, um gleiche Anfragen wiederzuerkennen.</summary>
    public static string HashPrompt(string prompt) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(prompt ?? string.Empty))).ToLowerInvariant();

    /// <summary>Der reine Text einer Mail: der Textteil, sonst das HTML ohne Auszeichnung.</summary>
    public static string PlainBody(string? html, string? text)
    {
        // A text part with any non-whitespace content wins, and the HTML is not read at all.
        if (!string.IsNullOrWhiteSpace(text))
        {
            return text.Trim();
        }

        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        // The order of these steps matters. Script, style and head blocks are removed together
        // with their content first, because TagRegex alone would keep script code as text.
        // Line-breaking tags become newlines before the other tags are stripped, so line structure
        // survives. Entities are decoded last, so an encoded "&lt;b&gt;" stays as literal text
        // instead of being removed as a tag.
        var value = BlockRegex().Replace(html, string.Empty);
        value = BreakRegex().Replace(value, "\n");
        value = TagRegex().Replace(value, string.Empty);
        value = WebUtility.HtmlDecode(value);
        // HtmlDecode turns "&nbsp;" into U+00A0, which is why the space pattern includes that
        // character.
        value = SpaceRegex().Replace(value, " ");
        // Runs of blank lines shrink to a single blank line; for example "a\n \n\n\nb" becomes
        // "a\n\nb".
        value = BlankLinesRegex().Replace(value, "\n\n");
        return string.Join('\n', value.Split('\n').Select(l => l.Trim())).Trim();
    }

    /// <summary>
    /// The backreference \1 makes the closing tag match the opening tag's name. The lazy .*? stops
    /// at the first such closing tag, and Singleline lets the match span lines.
    /// </summary>
    [GeneratedRegex(@"<(script|style|head)[^>]*>.*?</\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex BlockRegex();

    [GeneratedRegex(@"<br\s*/?>|</(p|div|li|tr|h[1-6])>", RegexOptions.IgnoreCase)]
    private static partial Regex BreakRegex();

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex TagRegex();

    [GeneratedRegex(@"[ \t\u00A0]+")]
    private static partial Regex SpaceRegex();

    [GeneratedRegex(@"\n\s*\n+")]
    private static partial Regex BlankLinesRegex();
}

/// <summary>Textauszug aus einem lesbaren Anhang (Text, CSV, JSON, XML, HTML ...).</summary>
public static class AttachmentTextExcerpt
{
    /// <summary>
    /// MaxChars limits the excerpt in characters; MaxBytes is 524288, and TryRead compares it with
    /// the size the caller passes in, not with the file's actual length.
    /// </summary>
    public const int MaxChars = 2000;
    public const long MaxBytes = 512 * 1024;

    private static readonly string[] TextExtensions =
        [".txt", ".csv", ".md", ".json", ".xml", ".html", ".htm", ".log", ".ics", ".vcf", ".eml", ".yaml", ".yml", ".ini"];

    public static bool IsTextLike(string? fileName, string? mime)
    {
        // MIME is compared in lowercase. If it does not match, the file extension decides,
        // ignoring case, so "report.CSV" with "application/octet-stream" still counts as text.
        var type = (mime ?? string.Empty).Trim().ToLowerInvariant();
        if (type.StartsWith("text/", StringComparison.Ordinal)
            || type is "application/json" or "application/xml" or "application/csv" or "message/rfc822")
        {
            return true;
        }

        var extension = Path.GetExtension(fileName ?? string.Empty);
        return TextExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Der Anfang eines lesbaren, lokal vorliegenden Anhangs; sonst null.</summary>
    public static string? TryRead(string? fileName, string? mime, long size, string? localPath)
    {
        if (!IsTextLike(fileName, mime) || size > MaxBytes
            || string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
        {
            return null;
        }

        try
        {
            var text = File.ReadAllText(localPath, Encoding.UTF8).Trim();
            if (text.Length == 0) return null;
            // A 2500-character text yields its first 2000 characters plus "…", which is 2001
            // characters in total.
            return text.Length <= MaxChars ? text : text[..MaxChars] + "…";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become null; any other exception reaches the caller.
            return null;
        }
    }
}
