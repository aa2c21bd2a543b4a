namespace DalroLia.Core.Spelling;

/// Eine Textersetzung: <paramref name="Length"/> Zeichen ab <paramref name="Start"/> durch
/// <paramref name="Text"/>.
public sealed record TextEdit(int Start, int Length, string Text);

/// Übersetzt einen <see cref="SpellSuggestion"/> in Textersetzungen.
///
/// Anwenden ist getrennt, damit der Aufrufer die Ersetzungen auch einzeln vornehmen kann.
public static class SpellEdits
{
    /// Gleiche Teile bleiben unberührt.
    public static IReadOnlyList<TextEdit> FromSuggestion(SpellSuggestion suggestion)
    {
        ArgumentNullException.ThrowIfNull(suggestion);

        var edits = new List<TextEdit>();
        var offset = suggestion.Start;
        TextEdit? pending = null;

        void Flush()
        {
            if (pending is not null) edits.Add(pending);
            pending = null;
        }

        foreach (var segment in suggestion.Diff)
        {
            switch (segment.Kind)
            {
                case DiffKind.Same:
                    Flush();
                    offset += segment.Text.Length;
                    break;
                case DiffKind.Removed:
                    // A removal followed by an addition merges into one edit. Example: start 10,
                    // Same "Das ", Removed "ist", Added "isst" gives (14, 3, "isst").
                    pending = pending is null
                        ? new TextEdit(offset, segment.Text.Length, string.Empty)
                        : pending with { Length = pending.Length + segment.Text.Length };
                    offset += segment.Text.Length;
                    break;
                case DiffKind.Added:
                    // Added text does not move the offset, because offsets refer to the text
                    // before the suggestion.
                    pending = pending is null
                        ? new TextEdit(offset, 0, segment.Text)
                        : pending with { Text = pending.Text + segment.Text };
                    break;
            }
        }
        Flush();
        return edits;
    }

    /// Setzt die Ersetzungen in den Text ein. Von hinten nach vorn, damit die Stellen
    /// der noch ausstehenden Ersetzungen unverändert gelten.
    public static string Apply(string text, IEnumerable<TextEdit> edits)
    {
        var result = text;
        // Edits must not overlap. Edits from FromSuggestion never do, because their offset only
        // moves forward.
        foreach (var edit in edits.OrderByDescending(e => e.Start))
            result = result[..edit.Start] + edit.Text + result[(edit.Start + edit.Length)..];
        return result;
    }
}
