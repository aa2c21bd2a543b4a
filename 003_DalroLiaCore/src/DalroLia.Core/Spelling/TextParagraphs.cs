namespace DalroLia.Core.Spelling;

/// Halboffene Spanne <c>[Start, End)</c> im Text.
public readonly record struct TextRange(int Start, int Length)
{
    public int End => Start + Length;
    public bool IsEmpty => Length == 0;
}

/// Aufteilung eines Feldes in Zeilen und Absätze.
///
/// Eine <i>Zeile</i> trennen nur <c>CR</c>/<c>LF</c>; <c>\r\n</c> zählt als <i>ein</i>
/// Zeilenumbruch. Ein <i>Absatz</i> reicht bis zur nächsten leeren Zeile.
public static class TextParagraphs
{
    /// Signatur-Trennzeile nach RFC 3676.
    public const string SignatureDelimiter = "-- ";

    /// Absatz, der <paramref name="caret"/> enthält. Steht der Cursor auf einer leeren
    /// Zeile, gilt der Absatz davor, sonst der danach.
    public static TextRange Find(string text, int caret)
    {
        // Empty text gives the default range, which is empty.
        if (string.IsNullOrEmpty(text)) return default;

        var lines = Lines(text);
        // Carets out of range are clamped. A caret at the end of a line belongs to that line.
        caret = Math.Clamp(caret, 0, text.Length);

        var index = lines.FindIndex(l => caret >= l.Start && caret <= l.End);
        if (index < 0) index = lines.Count - 1;

        // On a blank line, text is searched backward first, then forward. Only an all-blank field
        // yields an empty range.
        if (IsBlank(text, lines[index]))
        {
            for (var i = index; i >= 0; i--)
                if (!IsBlank(text, lines[i])) { index = i; break; }
            if (index >= 0 && IsBlank(text, lines[index]))
            {
                for (var i = index; i < lines.Count; i++)
                    if (!IsBlank(text, lines[i])) { index = i; break; }
                if (index >= 0 && IsBlank(text, lines[index])) return default;
            }
        }

        var first = index;
        while (first > 0 && !IsBlank(text, lines[first - 1])) first--;
        var last = index;
        while (last < lines.Count - 1 && !IsBlank(text, lines[last + 1])) last++;

        // Ohne den Zeilenumbruch nach der letzten Zeile.
        var end = lines[last].End;
        return new TextRange(lines[first].Start, end - lines[first].Start);
    }

    /// Beginn der Signatur-Trennzeile "-- ", oder <c>-1</c> wenn es keine gibt.
    ///
    /// Gibt es mehrere solche Zeilen, gilt die letzte.
    public static int SignatureStart(string text)
    {
        if (string.IsNullOrEmpty(text)) return -1;
        var start = -1;
        // The line must be exactly "-- ". Extra text or a missing space does not count.
        foreach (var line in Lines(text))
            if (line.Length == SignatureDelimiter.Length &&
                string.CompareOrdinal(text, line.Start, SignatureDelimiter, 0, SignatureDelimiter.Length) == 0)
                start = line.Start;
        return start;
    }

    /// Ob jede nichtleere Zeile des Absatzes ein Zitat ist (beginnt mit <c>&gt;</c>) und
    /// es mindestens eine solche Zeile gibt.
    public static bool IsQuoted(string paragraph)
    {
        var sawText = false;
        foreach (var line in Lines(paragraph))
        {
            if (IsBlank(paragraph, line)) continue;
            sawText = true;
            // Indexing is safe here because blank lines were skipped above.
            if (paragraph[line.Start..line.End].TrimStart()[0] != '>') return false;
        }
        return sawText;
    }

    /// Jede Zeile ohne ihre Umbruchzeichen; <c>\r\n</c> zählt als <i>ein</i> Umbruch.
    public static List<TextRange> Lines(string text)
    {
        var lines = new List<TextRange>();
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '\r' or '\n')
            {
                lines.Add(new TextRange(start, i - start));
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                start = i + 1;
            }
        }
        // There is always a last line, which is empty when the text ends with a break. Example:
        // "a\r\nb\n" gives (0,1), (3,1), (5,0).
        lines.Add(new TextRange(start, text.Length - start));
        return lines;
    }

    private static bool IsBlank(string text, TextRange line)
    {
        for (var i = line.Start; i < line.End; i++)
            if (!char.IsWhiteSpace(text[i])) return false;
        return true;
    }
}
