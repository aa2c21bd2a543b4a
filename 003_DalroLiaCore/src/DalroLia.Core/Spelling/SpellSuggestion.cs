namespace DalroLia.Core.Spelling;

/// Ein Korrekturvorschlag mitsamt den Stellen, unter denen er angezeigt wird.
///
/// Es ist ein Wertobjekt: der Diff wird einmal berechnet und durchgereicht, statt ihn
/// bei jedem Schritt neu zu bauen.
public sealed record SpellSuggestion(
    string Field,
    int Start,
    string Original,
    string Corrected,
    IReadOnlyList<DiffSegment> Diff)
{
    /// Setzt den Vorschlag in den Text ein.
    ///
    /// Prüft, dass <c>Original</c> an <c>Start</c> tatsächlich noch steht, und sucht die
    /// Stelle bei einer Abweichung im Text. Gibt es sie nicht mehr eindeutig, wird
    /// nichts ersetzt: den Vorschlag dann dennoch anzunehmen würde Text ersetzen, den
    /// der Benutzer inzwischen geändert hat.
    ///
    /// <param name="currentText">Der aktuelle Feldtext.</param>
    /// <param name="result">Der Text nach dem Einsetzen — unverändert bei <c>false</c>.</param>
    /// <param name="caretAfter">Cursor hinter der eingesetzten Stelle.</param>
    public bool TryApply(string currentText, out string result, out int caretAfter)
    {
        // A null text counts as empty. On false the result is the current text unchanged and the
        // caret is 0.
        result = currentText ?? string.Empty;
        caretAfter = 0;

        var index = LocateIn(result);
        if (index < 0) return false;

        // Exactly Original.Length characters are replaced, so Corrected may be longer or shorter.
        // Index 4 with a 6-char Corrected puts the caret at 10.
        result = result[..index] + Corrected + result[(index + Original.Length)..];
        caretAfter = index + Corrected.Length;
        return true;
    }

    /// Ob der Vorschlag noch zum Text passt — an <c>Start</c>, oder eindeutig anderswo
    /// im Text. Synonym für: er wäre anwendbar.
    public bool IsStillApplicable(string currentText) => LocateIn(currentText ?? string.Empty) >= 0;

    /// Stelle des <c>Original</c>-Wortlauts im Text, oder <c>-1</c>. Vorkommen an
    /// <c>Start</c> haben Vorrang vor einer bloß eindeutigen Stelle im Rest des Textes.
    private int LocateIn(string text)
    {
        // An empty Original would match at every position, so it is treated as no longer
        // applicable.
        if (Original.Length == 0) return -1;
        if (Start >= 0 && Start + Original.Length <= text.Length &&
            string.CompareOrdinal(text, Start, Original, 0, Original.Length) == 0)
            return Start;

        var index = text.IndexOf(Original, StringComparison.Ordinal);
        // The second search starts at index + 1, so overlapping hits count too. "aa" in "aaa" is
        // found at 0 and 1 and is ambiguous.
        if (index < 0 || text.IndexOf(Original, index + 1, StringComparison.Ordinal) >= 0)
            return -1;
        return index;
    }
}
