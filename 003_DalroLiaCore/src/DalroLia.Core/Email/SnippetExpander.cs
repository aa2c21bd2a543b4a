namespace DalroLia.Core.Email;

/// <summary>A pending text edit reported back to the editor: what to replace and
/// where the caret should land afterwards.</summary>
public readonly record struct SnippetEdit(int Start, int Length, string Replacement, int Caret);

/// <summary>
/// Pure /shortcut expansion logic: word-by-word shortcuts with
/// Tab/Space as delimiter. Detection works on the text before the caret only.
/// </summary>
public static class SnippetExpander
{
    /// <summary>
    /// Normalizes raw input to a storable token ("/price"): trims, lower-cases
    /// and prepends the slash. Returns false — and an empty token — when the
    /// body is not 1–40 characters of letters, digits, '-' or '_'.
    /// </summary>
    public static bool TryNormalizeToken(string? raw, out string token)
    {
        // A null input is treated as empty and surrounding whitespace is dropped, so " /Lg " and
        // "lg" normalize alike.
        token = (raw ?? string.Empty).Trim();
        if (token.StartsWith('/'))
        {
            // Only one leading slash is removed; "//lg" keeps a '/' in the body and fails the
            // character check below.
            token = token[1..];
        }
        // Length counts UTF-16 chars. char.IsLetterOrDigit also accepts non-ASCII letters such as
        // 'ä', so those are valid tokens.
        if (token.Length is < 1 or > 40
            || token.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_'))
        {
            token = string.Empty;
            return false;
        }
        // Invariant lower-casing makes "/Price" and "/PRICE" both "/price". Dictionary keys only
        // match when stored in this normalized form.
        token = "/" + token.ToLower(System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Tries to expand the word ending at <paramref name="caret"/>.
    /// With <paramref name="triggerInserted"/> the character just before the caret
    /// must be a tab or space; it counts as the trigger and is replaced together
    /// with the token. The expansion ends with a space, except for block snippets
    /// that already end with a line break. Only words starting with '/' whose
    /// normalized token is a stored key expand.
    /// </summary>
    public static bool TryExpand(
        string? text,
        int caret,
        IReadOnlyDictionary<string, string> snippets,
        bool triggerInserted,
        out SnippetEdit edit)
    {
        edit = default;
        if (string.IsNullOrEmpty(text) || snippets.Count == 0)
        {
            return false;
        }
        // Clamping lets an out-of-range caret be used without throwing from the indexing below.
        caret = Math.Clamp(caret, 0, text.Length);
        var end = caret;
        if (triggerInserted)
        {
            // Only a tab or space counts as the trigger. A newline just before the caret does not
            // expand.
            if (end == 0 || text[end - 1] is not ('\t' or ' '))
            {
                return false;
            }
            // Scanning starts before the trigger, but the trigger stays inside the replaced span
            // (see replaceLength).
            end--;
        }
        if (end == 0)
        {
            return false;
        }
        var wordStart = end;
        // Any whitespace, including line breaks, ends the word on the left.
        while (wordStart > 0 && !char.IsWhiteSpace(text[wordStart - 1]))
        {
            wordStart--;
        }
        // The word must start with '/'. In "a/lg", the word starts at 'a' and is rejected. With
        // two spaces before the caret, the word is empty.
        if (wordStart == end || text[wordStart] != '/')
        {
            return false;
        }
        if (!TryNormalizeToken(text[wordStart..end], out var token)
            || !snippets.TryGetValue(token, out var replacement) || replacement is null)
        {
            return false;
        }
        // Snippet ending with a line break (a block, e.g. a signature) must not
        // get a trailing space.
        var expansion = replacement.EndsWith('\n') ? replacement : replacement + " ";
        // This is measured from the caret, not from end. For "x /lg " with caret 6, wordStart is 2
        // and the length is 4, so "/lg " is replaced.
        var replaceLength = caret - wordStart;
        // If the span already reads exactly as the expansion, no edit is reported, since it would
        // change nothing.
        if (string.Equals(text.Substring(wordStart, replaceLength), expansion, StringComparison.Ordinal))
        {
            return false;
        }
        // The caret lands after the expansion, including its trailing space.
        edit = new SnippetEdit(wordStart, replaceLength, expansion, wordStart + expansion.Length);
        return true;
    }
}
