/*
 * Converts between the compose editor's HTML and plain text, and maintains the marker-class blocks
 * the editor carries. ToPlainText splits markup into tokens with regexes and feeds a PlainWriter,
 * which tracks pending line breaks, quote prefixes and list nesting. FromPlainText and EncodeLine
 * go the other way, producing one div per line. Signature and reply-quote blocks are div elements
 * tagged with SignatureClass or QuoteClass, and AppendSignature, ReplaceSignature and
 * ReplaceUserPart find them by regex so the typed user area always stays in front of them.
 * Sanitize strips active content before markup reaches the web view, and ToCidReferences rewrites
 * editor image URLs into cid: references.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace DalroLia.Core.Email;

/// <summary>
/// Conversions between the HTML editor markup and plain-text / HTML drafts, plus sanitizing and
/// the quote-on-reply block.
/// </summary>
public static partial class ComposeHtml
{
    /// <summary>Marks the wrapper div around the signature inserted into the editor.</summary>
    public const string SignatureClass = "velrorix-signature";

    /// <summary>Marks the "Am … schrieb …" div quoting the original mail on a reply.</summary>
    public const string QuoteClass = "velrorix-quote";

    /// <summary>Host under which editor-embedded images are exposed to the web view.</summary>
    public const string EditorImageHost = "compose.velrorix.localhost";

    /// <summary>
    /// Word-like plain text for the user area: block elements become blank-line separated
    /// paragraphs, <c>br</c> a line break, <c>&lt;a href&gt;text&lt;/a&gt;</c> becomes
    /// <c>text (url)</c> unless the text is the url, list items are prefixed, and the text
    /// inside <c>&lt;pre&gt;</c> is kept verbatim.
    /// </summary>
    public static string ToPlainText(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        // Comments and script, style, head, title, noscript and template elements are removed with
        // their content first, so their inner text never reaches the tokenizer as visible text.
        string document = DroppedBlocks().Replace(html, string.Empty);
        PlainWriter writer = new();
        // One entry per open ul or ol; Number counts the items emitted so far, and only ordered
        // lists use it.
        var listStack = new Stack<(bool Ordered, int Number)>();
        // Each opening a pushes the writer length at that moment, so the closing tag can read back
        // the link text written in between.
        var linkStarts = new Stack<(int Start, string? Href)>();
        // Counts open pre elements; while it is above zero, text keeps its spaces and line breaks.
        int preDepth = 0;

        // Each token is a tag, a run of text without '<', or a lone '<' that starts no tag; the
        // lone '<' has no tag group and is written as text.
        foreach (Match token in Tokens().Matches(document))
        {
            if (!token.Groups["tag"].Success)
            {
                // Plain text between two tags
                string raw = WebUtility.HtmlDecode(token.Value);
                // Outside pre, any whitespace run, newlines included, collapses to one space.
                // Inside pre, verbatim mode turns each embedded newline into a hard break.
                writer.Text(preDepth > 0 ? raw : Whitespace().Replace(raw, " "), verbatim: preDepth > 0);
                continue;
            }

            string tag = token.Groups["tag"].Value.ToLowerInvariant();
            bool closing = token.Groups["close"].Success;
            string attrs = token.Groups["attrs"].Value;

            switch (tag)
            {
                // The closing flag is not checked here, so both <br> and </br> produce a break.
                case "br":
                    writer.HardBreak();
                    continue;
                case "hr":
                    writer.EnsureLine();
                    writer.Text("----------", verbatim: true);
                    writer.EnsureLine();
                    continue;
                // An img with alt="Logo" becomes "[Logo]"; an image without alt text leaves no
                // trace.
                case "img":
                    // Images cannot be embedded into a plain-text mail.
                    string? alt = Attribute(attrs, "alt");
                    if (!string.IsNullOrWhiteSpace(alt))
                    {
                        writer.Text("[" + WebUtility.HtmlDecode(alt).Trim() + "]", verbatim: false);
                    }

                    continue;
                case "a":
                    if (!closing)
                    {
                        // A closing a with no matching opener finds the stack empty and is
                        // ignored.
                        linkStarts.Push((writer.Length, Attribute(attrs, "href")));
                    }
                    else if (linkStarts.Count > 0)
                    {
                        (int start, string? href) = linkStarts.Pop();
                        AppendLinkTarget(writer, start, href);
                    }

                    continue;
                case "ul":
                case "ol":
                    if (!closing)
                    {
                        writer.EnsureLine();
                        // A new list starts with a count of 0, so its first li is numbered 1.
                        listStack.Push((tag == "ol", 0));
                    }
                    else
                    {
                        if (listStack.Count > 0)
                        {
                            listStack.Pop();
                        }

                        writer.EnsureLine();
                        if (listStack.Count == 0)
                        {
                            // The blank line is added only when the outermost list closes, so
                            // nested lists stay directly below their parent item.
                            writer.EnsureBlankLine();
                        }
                    }

                    continue;
                case "li":
                    if (!closing)
                    {
                        writer.EnsureLine();
                        string marker = "- ";
                        // Example: the third li in an ol pops (true, 2), pushes (true, 3) and
                        // writes the marker "3. ".
                        if (listStack.Count > 0 && listStack.Peek().Ordered)
                        {
                            (bool ordered, int number) = listStack.Pop();
                            listStack.Push((ordered, number + 1));
                            marker = (number + 1).ToString(CultureInfo.InvariantCulture) + ". ";
                        }

                        // Indentation is two spaces per level beyond the first. An li outside any
                        // list gets "- " with no indent. Verbatim keeps the leading spaces from
                        // being trimmed.
                        writer.Text(new string(' ', Math.Max(0, listStack.Count - 1) * 2) + marker, verbatim: true);
                    }
                    else
                    {
                        writer.EnsureLine();
                    }

                    continue;
                case "blockquote":
                    writer.EnsureLine();
                    // EnsureLine runs first so the new prefix starts on a fresh line. The depth is
                    // clamped so a stray closing tag cannot drive it negative.
                    writer.QuoteDepth = Math.Max(0, writer.QuoteDepth + (closing ? -1 : 1));
                    continue;
                case "td":
                case "th":
                    if (!closing)
                    {
                        // Cells in a row are separated by one space; rows end through tr in
                        // LineBlocks.
                        writer.CellSeparator();
                    }

                    continue;
            }

            // pre falls through after the depth update and also gets EnsureLine from LineBlocks.
            if (tag == "pre")
            {
                preDepth = Math.Max(0, preDepth + (closing ? -1 : 1));
            }

            // Tags handled neither in the switch nor in either set, such as span or b, are inline
            // and add no break.
            if (ParagraphBlocks.Contains(tag))
            {
                writer.EnsureBlankLine();
            }
            else if (LineBlocks.Contains(tag))
            {
                writer.EnsureLine();
            }
        }

        return writer.Finish();
    }

    /// <summary>Plain text from the user area becomes line-per-div markup.</summary>
    public static string FromPlainText(string? text)
    {
        // CRLF and lone CR are both normalized, so every line ending splits the same way. Null or
        // empty input yields a single empty-line div.
        string[] lines = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var sb = new System.Text.StringBuilder();
        foreach (string line in lines)
        {
            sb.Append("<div>");
            // An empty line becomes <div><br></div> so the editor still shows the line.
            sb.Append(line.Length == 0 ? "<br>" : EncodeLine(line));
            sb.Append("</div>");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Removes everything that could execute code or phone home from editor markup before it is
    /// handed to the web view: active content containers, scripts/styles, on-* handlers,
    /// javascript:/vbscript: URLs and any attempt to leave the fragment via head/body.
    /// </summary>
    public static string Sanitize(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        // When a body element is present, only its content is kept; the greedy match runs to the
        // last </body>.
        Match body = BodyContent().Match(html);
        string content = body.Success ? body.Groups[1].Value : html;

        // DroppedBlocks and DangerousElements remove whole elements with their content.
        // DangerousTags then strips any remaining single open or close tag of those and further
        // names, including html and body.
        content = DroppedBlocks().Replace(content, string.Empty);
        content = DangerousElements().Replace(content, string.Empty);
        content = DangerousTags().Replace(content, string.Empty);
        content = EventHandlerAttributes().Replace(content, string.Empty);
        // The attribute name is kept and only the value is replaced, so href="javascript:…"
        // becomes href="#".
        content = ScriptUrls().Replace(content, m => m.Groups["attr"].Value + "=\"#\"");
        content = ContentEditableAttributes().Replace(content, string.Empty);

        return content.Trim();
    }

    /// <summary>True when the string looks like it contains HTML markup rather than plain text.</summary>
    public static bool LooksLikeHtml(string? value)
        => !string.IsNullOrWhiteSpace(value) && HtmlTag().IsMatch(value);

    /// <summary>
    /// A stored signature back as plain text, whether it was saved as plain text or HTML.
    /// </summary>
    public static string SignaturePlainText(string? signature)
    {
        // Whitespace-only input becomes null, which is treated as "no signature".
        string? normalized = NormalizeNewlines(signature);
        if (string.IsNullOrEmpty(normalized))
        {
            return string.Empty;
        }

        return LooksLikeHtml(normalized) ? ToPlainText(normalized) : normalized;
    }

    /// <summary>The signature as it is inserted into the editor, or <see langword="null"/> when there is none.</summary>
    public static string? SignatureBlock(string? signature)
    {
        string? normalized = NormalizeNewlines(signature);
        if (normalized is null)
        {
            return null;
        }

        string body;
        if (LooksLikeHtml(normalized))
        {
            body = Sanitize(normalized);
            // An HTML signature that sanitizes to no visible text is treated as absent, so nothing
            // is inserted.
            if (string.IsNullOrWhiteSpace(ToPlainText(body)))
            {
                return null;
            }
        }
        else
        {
            // Plain-text lines are encoded one by one and joined with <br> inside a single block.
            body = string.Join("<br>", normalized.Split('\n').Select(EncodeLine));
        }

        // The signature opens with the usual "-- " separator line; PlainWriter.Finish keeps its
        // trailing space when converting back.
        return $"<div class=\"{SignatureClass}\">-- <br>{body}</div>";
    }

    /// <summary>
    /// Trimming happens after newline normalization, so leading and trailing blank lines are
    /// dropped too.
    /// </summary>
    private static string? NormalizeNewlines(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();

    /// <summary>
    /// An ordinal substring test: any occurrence of the class name in the markup counts.
    /// </summary>
    public static bool HasSignature(string? html)
        => html?.Contains(SignatureClass, StringComparison.Ordinal) ?? false;

    /// <summary>
    /// Adds the signature at the end of the user area, above an existing quote block.
    /// No-op when there is no signature or one is already present.
    /// </summary>
    public static string AppendSignature(string? html, string? signature)
    {
        string document = html ?? string.Empty;
        string? block = SignatureBlock(signature);
        if (block is null || HasSignature(document))
        {
            return document;
        }

        // The signature is inserted directly before the first quote block so it closes the user
        // area; without a quote it goes at the end.
        Match quote = QuoteStart().Match(document);
        return quote.Success ? document.Insert(quote.Index, block) : document + block;
    }

    /// <summary>
    /// Swaps the current signature for a new one without touching anything the person typed or
    /// the quoted mail.
    /// </summary>
    public static string ReplaceSignature(string? html, string? signature)
    {
        string document = html ?? string.Empty;
        Match start;
        // The search restarts from the top after each removal, so every signature block is
        // removed, not just the first.
        while ((start = SignatureStart().Match(document)).Success)
        {
            int depth = 0;
            int end = document.Length;
            // Nesting is counted from the signature's opening div: each open div adds 1 and each
            // close subtracts 1. The first return to 0 marks its own closing tag. For <div
            // class=…>-- <br><div>x</div></div> the depths run 1, 2, 1, 0. If the divs never
            // balance, end stays at the document length.
            foreach (Match tag in DivTags().Matches(document, start.Index))
            {
                depth += tag.Groups["close"].Success ? -1 : 1;
                if (depth == 0)
                {
                    end = tag.Index + tag.Length;
                    break;
                }
            }

            document = document.Remove(start.Index, end - start.Index);
        }

        // AppendSignature places the new block above any quote and returns the document unchanged
        // when the new signature is empty.
        return AppendSignature(document, signature);
    }

    /// <summary>
    /// Rebuilds editor markup from a draft body that was saved as plain text, tolerating the
    /// case where the signature was appended to the body text.
    /// </summary>
    public static string FromPlainDraft(string? body, string? signature)
    {
        string text = (body ?? string.Empty).Replace("\r\n", "\n");
        string? detectedSignature = signature?.Replace("\r\n", "\n").Trim();

        if (!string.IsNullOrEmpty(detectedSignature))
        {
            // Both separator forms are tried: with the trailing space and without it.
            foreach (string marker in new[] { "-- \n", "--\n" })
            {
                string suffix = marker + detectedSignature;
                string trimmed = text.TrimEnd();
                if (trimmed == suffix)
                {
                    // The body is nothing but separator and signature, so the result is one empty
                    // line followed by the signature block.
                    return "<div><br></div>" + SignatureBlock(detectedSignature);
                }

                if (trimmed.EndsWith("\n" + suffix, StringComparison.Ordinal))
                {
                    // Example: body "Hello\n\n-- \nSig" with signature "Sig" ends with "\n--
                    // \nSig"; cutting the suffix and trailing newlines leaves "Hello", giving
                    // <div>Hello</div> plus the block.
                    return FromPlainText(trimmed[..^suffix.Length].TrimEnd('\n')) + SignatureBlock(detectedSignature);
                }
            }
        }

        return FromPlainText(text);
    }

    /// <summary>
    /// The original mail as the "Am … schrieb …" block a reply carries.
    /// </summary>
    public static string ReplyQuote(MessageViewModel original)
    {
        // The bare address is used when there is no display name or when the display name equals
        // the address; otherwise the form is "Name <address>".
        string author = string.IsNullOrWhiteSpace(original.FromDisplay) || string.Equals(original.FromDisplay, original.FromAddress, StringComparison.OrdinalIgnoreCase)
            ? original.FromAddress
            : original.FromDisplay + " <" + original.FromAddress + ">";
        // The sent time is converted to local time and formatted with the de-AT culture; 'um' is a
        // quoted literal in the pattern.
        string when = original.SentAt.ToLocalTime().ToString("dd.MM.yyyy 'um' HH:mm", CultureInfo.GetCultureInfo("de-AT"));

        string? html = EmailHtml.ResolveHtmlBody(original.BodyHtml, original.BodyText);
        // When ResolveHtmlBody yields nothing, the plain body is quoted unless LooksLikeCssLeak
        // flags it; in that case SafePlainBody supplies the text. HTML bodies are sanitized
        // instead.
        string quoted = string.IsNullOrWhiteSpace(html)
            ? FromPlainText(!string.IsNullOrWhiteSpace(original.BodyText) && !EmailHtml.LooksLikeCssLeak(original.BodyText)
                ? original.BodyText.Replace("\r\n", "\n").TrimEnd()
                : EmailHtml.SafePlainBody(original.BodyHtml, original.BodyText))
            : Sanitize(html);

        // The leading empty div leaves a line above the header to type into. The header values are
        // HTML-encoded because they come from the original message.
        return $"<div class=\"{QuoteClass}\"><div><br></div>" +
               $"<div>Am {Encode(when)} schrieb {Encode(author)}:</div>" +
               "<blockquote type=\"cite\" style=\"margin:0 0 0 .8ex;border-left:2px solid #ccc;padding-left:1ex\">" + quoted + "</blockquote></div>";
    }

    /// <summary>
    /// The URL an image stored under <paramref name="fileName"/> is reachable at inside the
    /// editable twin of the message document.
    /// </summary>
    public static string EditorImageUrl(string fileName)
        => "https://" + EditorImageHost + "/" + Uri.EscapeDataString(fileName);

    /// <summary>
    /// Swaps editor image sources for inline content references, so the outgoing mail carries
    /// the pictures as MIME parts rather than as external URLs.
    /// </summary>
    public static string ToCidReferences(string? html, IReadOnlyDictionary<string, string> fileToContentId)
    {
        if (string.IsNullOrEmpty(html) || fileToContentId.Count == 0)
        {
            return html!;
        }

        // The copy compares keys case-insensitively, so file-name casing in the markup does not
        // matter.
        var lookup = new Dictionary<string, string>(fileToContentId, StringComparer.OrdinalIgnoreCase);
        // The matched file part is unescaped before lookup, undoing EditorImageUrl's escaping. The
        // prefix (src=, optional quote) is kept. Files with no entry keep their editor URL.
        return EditorImageSource().Replace(html, mt =>
            lookup.TryGetValue(Uri.UnescapeDataString(mt.Groups["file"].Value), out string? contentId)
                ? mt.Groups["prefix"].Value + "cid:" + contentId
                : mt.Value);
    }

    /// <summary>
    /// Restores editor sources on a stored draft. Inverse of <see cref="ToCidReferences"/>.
    /// </summary>
    public static string ToEditorReferences(string? html, IReadOnlyDictionary<string, string> contentIdToFile)
        => InlineImages.RewriteCidReferences(html, contentIdToFile.ToDictionary(p => p.Key, p => EditorImageUrl(p.Value), StringComparer.OrdinalIgnoreCase))!;

    /// <summary>True when the markup has nothing to send: no text and no embedded images.</summary>
    public static bool IsBlank(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return true;
        }

        // Any "<img" substring counts as content, even when the markup has no visible text.
        return !html.Contains("<img", StringComparison.OrdinalIgnoreCase)
               && string.IsNullOrWhiteSpace(ToPlainText(html));
    }

    /// <summary>
    /// Replaces everything before a signature/quote boundary, carrying those over. Falls back to
    /// <paramref name="newUserHtml"/> when the draft has no such block.
    /// </summary>
    public static string ReplaceUserPart(string? html, string newUserHtml)
    {
        string document = html ?? string.Empty;
        // The boundary is whichever signature or quote div comes first. Everything from it onward
        // is kept after the new user HTML.
        Match boundary = BoundaryStart().Match(document);
        return boundary.Success ? newUserHtml + document[boundary.Index..] : newUserHtml;
    }

    private static void AppendLinkTarget(PlainWriter writer, int start, string? href)
    {
        if (string.IsNullOrWhiteSpace(href))
        {
            return;
        }

        // Only http, https and mailto targets are added; other hrefs leave just the link text.
        string url = WebUtility.HtmlDecode(href).Trim();
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The text written since the opening tag is the visible link text.
        string text = writer.Since(start).Trim();
        // Drops the seven-character "mailto:" prefix so only the address is shown.
        string target = url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? url[7..] : url;
        if (text.Length == 0)
        {
            // With no link text, for example an image link without alt, the target itself is
            // written.
            writer.Text(target, verbatim: false);
            return;
        }

        // "text (url)" only when the link text is not already the url
        if (!string.Equals(text, target, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(text, url, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(text.TrimEnd('/'), target.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
        {
            writer.Text(" (" + target + ")", verbatim: true);
        }
    }

    /// <summary>
    /// Returns the raw value of the first attribute with a case-insensitive name match; callers
    /// HTML-decode it. Returns null when the attribute is absent.
    /// </summary>
    private static string? Attribute(string attributes, string name)
    {
        foreach (Match m in AttributeRegex().Matches(attributes))
        {
            if (string.Equals(m.Groups["name"].Value, name, StringComparison.OrdinalIgnoreCase))
            {
                return m.Groups["dq"].Success ? m.Groups["dq"].Value
                    : m.Groups["sq"].Success ? m.Groups["sq"].Value
                    : m.Groups["bare"].Value;
            }
        }

        return null;
    }

    private static string EncodeLine(string line)
    {
        string encoded = Encode(line);
        // keep runs of spaces visible in the editor
        return MultiSpace().Replace(encoded, m => string.Concat(Enumerable.Repeat("&nbsp;", m.Length - 1)) + " ");
    }

    /// <summary>
    /// &amp; is replaced first so the entities added afterwards are not encoded a second time.
    /// </summary>
    private static string Encode(string text) => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>
    /// Tags that force a single line break in ToPlainText.
    /// </summary>
    private static readonly HashSet<string> LineBlocks = new(StringComparer.OrdinalIgnoreCase)
    {
        "div", "tr", "table", "tbody", "thead", "tfoot", "section", "article", "header", "footer",
        "nav", "aside", "main", "figure", "figcaption", "address", "center", "dl", "dt", "dd", "pre"
    };

    /// <summary>
    /// Tags that force a blank line in ToPlainText.
    /// </summary>
    private static readonly HashSet<string> ParagraphBlocks = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "h1", "h2", "h3", "h4", "h5", "h6"
    };

    /// <summary>Accumulates plain text while remembering blank lines, quote prefixes and nesting.</summary>
    private sealed class PlainWriter
    {
        private readonly System.Text.StringBuilder _sb = new();
        /// <summary>
        /// True once the current output line holds text beyond its quote prefix.
        /// </summary>
        private bool _lineHasContent;
        /// <summary>
        /// Requested newlines not yet written. They are flushed only when more text follows, so
        /// trailing breaks are never emitted and repeated requests merge.
        /// </summary>
        private int _pendingBreaks;
        /// <summary>
        /// Set by the first output, so a paragraph at the very start adds no leading blank line.
        /// </summary>
        private bool _started;

        public int QuoteDepth { get; set; }

        public int Length => _sb.Length;

        /// <summary>
        /// A start past the current length yields empty text instead of throwing.
        /// </summary>
        public string Since(int start) => start > _sb.Length ? string.Empty : _sb.ToString(start, _sb.Length - start);

        public void Text(string text, bool verbatim)
        {
            if (text.Length == 0)
            {
                return;
            }

            // Verbatim text is split on newlines with a hard break between parts; other text is
            // written as one piece.
            string[] lines = verbatim ? text.Replace("\r\n", "\n").Split('\n') : new[] { text };
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                {
                    HardBreak();
                }

                string part = lines[i];
                // Non-verbatim text loses its leading spaces at the start of a line, which removes
                // the space left by whitespace collapsing.
                if (!verbatim && (!_lineHasContent || _pendingBreaks > 0))
                {
                    part = part.TrimStart(' ');
                }

                if (part.Length == 0)
                {
                    continue;
                }

                // Pending breaks are written only here, right before real text.
                FlushBreaks();
                if (!_lineHasContent)
                {
                    // Each quote level adds "> " at the start of a line, so depth 2 writes "> > ".
                    _sb.Append(Prefix());
                }

                _sb.Append(part);
                _lineHasContent = true;
                _started = true;
            }
        }

        public void HardBreak()
        {
            FlushBreaks();
            // Unlike EnsureLine, this writes its newline at once. An empty line inside a quote
            // gets the prefix without trailing space, such as "> >".
            if (!_lineHasContent && QuoteDepth > 0)
            {
                _sb.Append(Prefix().TrimEnd());
            }

            _sb.Append('\n');
            _lineHasContent = false;
            _started = true;
        }

        public void EnsureLine()
        {
            if (_lineHasContent)
            {
                // Requests one break only after text; repeated calls do not stack.
                _pendingBreaks = Math.Max(_pendingBreaks, 1);
            }
        }

        public void EnsureBlankLine()
        {
            if (!_started)
            {
                return;
            }

            // After text, two breaks make a blank line. On an already empty line, one more is
            // added unless the output ends in a blank line.
            _pendingBreaks = _lineHasContent ? 2 : Math.Max(_pendingBreaks, EndsWithBlankLine() ? 0 : 1);
        }

        public void CellSeparator()
        {
            if (_lineHasContent)
            {
                _sb.Append(' ');
            }
        }

        public string Finish()
        {
            // Non-breaking spaces become spaces and each line loses trailing whitespace. A line
            // that trims to exactly "--" becomes "-- " again, keeping the signature separator.
            IEnumerable<string> lines = _sb.ToString().Replace('\u00A0', ' ').Split('\n')
                .Select(l => l.TrimEnd() == "--" && l.StartsWith("--", StringComparison.Ordinal) ? "-- " : l.TrimEnd());
            string text = string.Join("\n", lines);
            // Three or more newlines collapse to one blank line, and newlines at either end are
            // removed.
            text = ExtraBlankLines().Replace(text, "\n\n");
            return text.Trim('\n');
        }

        private bool EndsWithBlankLine()
            => _sb.Length >= 2 && _sb[^1] == '\n' && _sb[^2] == '\n';

        private void FlushBreaks()
        {
            while (_pendingBreaks > 0)
            {
                _pendingBreaks--;
                if (!_lineHasContent && QuoteDepth > 0)
                {
                    _sb.Append(Prefix().TrimEnd());
                }

                _sb.Append('\n');
                _lineHasContent = false;
            }
        }

        private string Prefix() => string.Concat(Enumerable.Repeat("> ", QuoteDepth));
    }

    /// <summary>
    /// The backreference \1 ties each dropped block to a closing tag of the same name; the lazy
    /// match stops at the first such close.
    /// </summary>
    [GeneratedRegex(@"<!--.*?-->|<\s*(script|style|head|title|noscript|template)\b[^>]*>.*?<\s*/\s*\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex DroppedBlocks();

    /// <summary>
    /// The final lone-'&lt;' alternative makes the pattern consume every character, so no input is
    /// skipped between matches.
    /// </summary>
    [GeneratedRegex(@"<(?<close>/)?(?<tag>[a-zA-Z][a-zA-Z0-9]*)\b(?<attrs>[^>]*)>|[^<]+|<", RegexOptions.Singleline)]
    private static partial Regex Tokens();

    [GeneratedRegex(@"[ \t\r\n\f]+")]
    private static partial Regex Whitespace();

    [GeneratedRegex("  +")]
    private static partial Regex MultiSpace();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex ExtraBlankLines();

    /// <summary>
    /// Values may be double-quoted, single-quoted or bare; exactly one of the dq, sq and bare
    /// groups captures.
    /// </summary>
    [GeneratedRegex(
        @"(?<name>[a-zA-Z_:][-a-zA-Z0-9_:.]*)\s*=\s*(?:""(?<dq>[^""]*)""|'(?<sq>[^']*)'|(?<bare>[^\s""'>]+))")]
    private static partial Regex AttributeRegex();

    [GeneratedRegex(@"<body\b[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex BodyContent();

    /// <summary>
    /// Removes these elements together with their content when a matching closing tag follows.
    /// </summary>
    [GeneratedRegex(@"<\s*(iframe|frame|frameset|object|embed|applet|form|select|textarea|button|svg|math)\b[^>]*>.*?<\s*/\s*\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex DangerousElements();

    /// <summary>
    /// Removes single opening or closing tags of these names, including unpaired ones left over by
    /// the earlier passes.
    /// </summary>
    [GeneratedRegex(@"<\s*/?\s*(iframe|frame|frameset|object|embed|applet|form|input|select|textarea|button|meta|link|base|html|body|!doctype|svg|math|script|style)\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex DangerousTags();

    /// <summary>
    /// The handler must be preceded by whitespace, so only attributes match, not words inside text.
    /// </summary>
    [GeneratedRegex(@"\s+on[a-zA-Z]+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.IgnoreCase)]
    private static partial Regex EventHandlerAttributes();

    /// <summary>
    /// Quoted values may start with whitespace before the scheme; unquoted values must start with
    /// it directly.
    /// </summary>
    [GeneratedRegex(@"(?<attr>href|src|action|formaction|xlink:href|background)\s*=\s*(?:""\s*(?:javascript|vbscript|data\s*:\s*text/html)[^""]*""|'\s*(?:javascript|vbscript|data\s*:\s*text/html)[^']*'|(?:javascript|vbscript|data:text/html)[^\s>]*)", RegexOptions.IgnoreCase)]
    private static partial Regex ScriptUrls();

    [GeneratedRegex(@"\s+contenteditable\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.IgnoreCase)]
    private static partial Regex ContentEditableAttributes();

    /// <summary>
    /// The class names in this and the next two patterns are literal and must stay in step with
    /// SignatureClass and QuoteClass.
    /// </summary>
    [GeneratedRegex(@"<div\b[^>]*class\s*=\s*[""'][^""']*\bvelrorix-quote\b", RegexOptions.IgnoreCase)]
    private static partial Regex QuoteStart();

    [GeneratedRegex(@"<div\b[^>]*class\s*=\s*[""'][^""']*\bvelrorix-signature\b", RegexOptions.IgnoreCase)]
    private static partial Regex SignatureStart();

    /// <summary>
    /// Only these common tags count as markup; a string containing only, for example, a table is
    /// treated as plain text.
    /// </summary>
    [GeneratedRegex(@"<\s*/?\s*(a|b|strong|i|em|u|br|p|div|span|ul|ol|li)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HtmlTag();

    [GeneratedRegex(@"<(?<close>/)?div\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex DivTags();

    [GeneratedRegex(@"<div\b[^>]*class\s*=\s*[""'][^""']*\bvelrorix-(?:quote|signature)\b", RegexOptions.IgnoreCase)]
    private static partial Regex BoundaryStart();

    /// <summary>
    /// The host is literal and must match EditorImageHost. The file name ends at a quote,
    /// whitespace, '&gt;', '?' or '#'.
    /// </summary>
    [GeneratedRegex(@"(?<prefix>\bsrc\s*=\s*[""']?)https://compose\.velrorix\.localhost/(?<file>[^""'\s>?#]+)", RegexOptions.IgnoreCase)]
    private static partial Regex EditorImageSource();
}
