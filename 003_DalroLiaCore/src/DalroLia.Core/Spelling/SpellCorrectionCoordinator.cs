namespace DalroLia.Core.Spelling;

/// Stößt rechtschreibliche Vorschläge nach einer Textänderung an.
///
/// <list type="bullet">
/// <item>Nach <b>jedem</b> Tastendruck wird die Ruhe abgewartet, bevor gefragt wird.</item>
/// <item>Ein neuerer Tastendruck für dasselbe Feld <b>bricht die laufende Abfrage ab</b>,
///       damit keine alte Antwort nach einer neueren eintrifft.</item>
/// <item>Bereits geprüfte Sätze werden nicht erneut geprüft.</item>
/// <item>Signatur und Zitate werden nicht geprüft.</item>
/// </list>
///
/// GUI-frei und ohne Netz: der Dienst ist eine Schnittstelle, das Warten lässt sich
/// übergeben, und <see cref="TextChangedAsync"/> kehrt erst zurück, wenn die
/// Verarbeitung zu Ende ist oder abgebrochen wurde.
public sealed class SpellCorrectionCoordinator
{
    public const int MinLength = 4;
    public const int MaxLength = 2000;

    /// Standardruhe nach dem letzten Tastendruck.
    public static readonly TimeSpan DefaultDebounce = TimeSpan.FromMilliseconds(1500);

    private readonly ISpellCorrectionClient _client;
    private readonly TimeSpan _debounce;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly object _gate = new();
    /// <summary>
    /// Field names are compared ordinally. Each name keeps its own version, cancellation source and
    /// checked set for as long as the coordinator lives.
    /// </summary>
    private readonly Dictionary<string, FieldState> _fields = new(StringComparer.Ordinal);

    private sealed class FieldState
    {
        /// <summary>
        /// Raised by every keystroke and by Cancel. A run may report a result only while its
        /// version is still current.
        /// </summary>
        public int Version;
        public CancellationTokenSource? Cts;
        /// Sätze, die schon geprüft wurden, samt der normalisierten Antwort des Dienstes.
        public HashSet<string> Checked { get; } = new(StringComparer.Ordinal);
    }

    /// <param name="client">Was er fragt.</param>
    /// <param name="debounce">Wie lange nach dem letzten Tastendruck.</param>
    /// <param name="delay">Wartet die Ruhe ab — in Tests übergeben, damit Tests schnell
    /// bleiben.</param>
    public SpellCorrectionCoordinator(
        ISpellCorrectionClient client,
        TimeSpan? debounce = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _debounce = debounce ?? DefaultDebounce;
        _delay = delay ?? ((span, ct) => Task.Delay(span, ct));
    }

    /// Der Text eines Feldes wurde geändert (<paramref name="caret"/> ist die Stelle des
    /// letzten Tastendrucks). Ersetzt Vorgänger, wartet die Ruhe ab und fragt nur dann,
    /// wenn diese Spanne so noch nicht geprüft wurde.
    public async Task<SpellCheckOutcome> TextChangedAsync(string field, string text, int caret)
    {
        ArgumentNullException.ThrowIfNull(field);
        text ??= string.Empty;

        FieldState state;
        CancellationToken token;
        int version;
        lock (_gate)
        {
            if (!_fields.TryGetValue(field, out state))
            {
                state = new FieldState();
                _fields[field] = state;
            }

            // Die laufende Abfrage des Feldes ist durch diesen Tastendruck überholt.
            state.Cts?.Cancel();
            state.Cts = new CancellationTokenSource();
            token = state.Cts.Token;
            // The predecessor is cancelled and the new token and version are taken under one lock,
            // so two keystrokes never share a version.
            version = ++state.Version;
        }

        try
        {
            await _delay(_debounce, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new SpellCheckOutcome(SpellCheckStatus.Superseded, null, null);
        }

        // An injected delay need not honour the token and may finish normally, so the version is
        // compared again.
        if (!IsCurrent(state, version))
            return new SpellCheckOutcome(SpellCheckStatus.Superseded, null, null);

        var range = TextParagraphs.Find(text, caret);
        if (range.IsEmpty)
            return new SpellCheckOutcome(SpellCheckStatus.Skipped, null, null);

        var signature = TextParagraphs.SignatureStart(text);
        // Paragraphs that start at or after the last delimiter line belong to the signature.
        if (signature >= 0 && range.Start >= signature)
            return new SpellCheckOutcome(SpellCheckStatus.Skipped, null, null);

        var raw = text.Substring(range.Start, range.Length);
        // Leading whitespace is cut from the text sent, so the suggestion starts after it.
        // Example: a paragraph at 10 reading "  Hallo" gives start 12.
        var leading = raw.Length - raw.TrimStart().Length;
        var core = raw.Trim();

        // Zu kurz, zu lang, ohne Buchstaben oder ein Zitat: kein Korrekturvorschlag.
        if (core.Length is < MinLength or > MaxLength || !core.Any(char.IsLetter) ||
            TextParagraphs.IsQuoted(core))
            return new SpellCheckOutcome(SpellCheckStatus.Skipped, null, null);

        lock (_gate)
        {
            if (state.Checked.Contains(core))
                return new SpellCheckOutcome(SpellCheckStatus.Skipped, null, null);
        }

        string corrected;
        try
        {
            corrected = await _client.CorrectAsync(core, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new SpellCheckOutcome(SpellCheckStatus.Superseded, null, null);
        }
        catch (Exception ex)
        {
            // An error from an overtaken run is reported as Superseded, so no stale error message
            // appears.
            return IsCurrent(state, version)
                ? new SpellCheckOutcome(SpellCheckStatus.Failed, null, ex.Message)
                : new SpellCheckOutcome(SpellCheckStatus.Superseded, null, null);
        }

        if (!IsCurrent(state, version))
            return new SpellCheckOutcome(SpellCheckStatus.Superseded, null, null);

        var normalized = NormalizeModelOutput(corrected, core);

        lock (_gate)
        {
            // The sent text and the answer are both remembered. After the suggestion is applied,
            // the new paragraph text is already known and gets skipped.
            state.Checked.Add(core);
            if (normalized is not null)
                state.Checked.Add(normalized);
        }

        // An unusable answer counts as no change, and the paragraph stays marked as checked.
        if (normalized is null || string.Equals(normalized, core, StringComparison.Ordinal))
            return new SpellCheckOutcome(SpellCheckStatus.NoChange, null, null);

        var diff = WordDiff.Compute(core, normalized);
        var suggestion = new SpellSuggestion(field, range.Start + leading, core, normalized, diff);
        return new SpellCheckOutcome(SpellCheckStatus.Suggestion, suggestion, null);
    }

    /// Bricht eine laufende Anfrage ab und verwirft sie — z. B. wenn das Fenster
    /// schließt. Die Antwort darf dann nicht mehr nachträglich erscheinen.
    ///
    /// Die Versionsnummer wird hier erhöht, nicht nur der Cts abgebrochen: so gilt
    /// auch eine Antwort, die schon unterwegs ist, als überholt.
    public void Cancel(string field)
    {
        lock (_gate)
        {
            if (_fields.TryGetValue(field, out var state))
            {
                state.Version++;
                state.Cts?.Cancel();
            }
        }
    }

    /// Der Dienst antwortet nicht immer nur mit dem korrigierten Text: davor stehen
    /// gelegentlich "Korrigierter Text:" / "Corrected text:", oft auch Anführungszeichen
    /// oder ein Codeblock drumherum.
    ///
    /// Gibt <c>null</c>, wenn das Ergebnis unbrauchbar ist; dann wird nichts vorgeschlagen.
    public static string? NormalizeModelOutput(string? output, string original)
    {
        if (string.IsNullOrWhiteSpace(output)) return null;

        var text = output.Trim();

        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            var firstLine = text.IndexOf('\n');
            // The first line holds the opening fence and any language tag. A fence with no line
            // break only has its backticks stripped.
            text = firstLine >= 0 ? text[(firstLine + 1)..] : text.Trim('`');
            var fence = text.LastIndexOf("```", StringComparison.Ordinal);
            if (fence >= 0) text = text[..fence];
            text = text.Trim();
        }

        // Nur wegnehmen, was das Modell vorangestellt hat: beginnt schon das Original
        // mit dem Kopf, bleibt er stehen.
        string[] prefaces = ["Korrigierter Text:", "Korrigiert:", "Corrected text:", "Corrected:"];
        foreach (var preface in prefaces)
        {
            // Each preface is tested once, in array order.
            if (text.StartsWith(preface, StringComparison.OrdinalIgnoreCase) &&
                !original.StartsWith(preface, StringComparison.OrdinalIgnoreCase))
                text = text[preface.Length..].Trim();
        }

        // Paarweise: nur wenn Anfang und Ende zusammenpassen und das Original nicht
        // selbst so beginnt.
        (string Open, string Close)[] quotePairs = [("\"", "\""), ("„", "“"), ("“", "”"), ("'", "'"), ("»", "«")];
        foreach (var (open, close) in quotePairs)
        {
            // The length check keeps a lone quote, where open and close are the same character,
            // from being sliced past itself. Pairs are tried in order, so different nested pairs
            // are peeled one after the other.
            if (text.Length >= 2 && text.StartsWith(open, StringComparison.Ordinal) &&
                text.EndsWith(close, StringComparison.Ordinal) &&
                !original.StartsWith(open, StringComparison.Ordinal))
                text = text[open.Length..^close.Length].Trim();
        }

        // The output takes the original's line endings, checked as CRLF, then CR, then LF, so the
        // word diff does not mark unchanged breaks.
        var eol = original.Contains("\r\n", StringComparison.Ordinal) ? "\r\n"
            : original.Contains('\r') ? "\r"
            : "\n";
        text = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        if (eol != "\n")
            text = text.Replace("\n", eol, StringComparison.Ordinal);

        // Was das Modell weit über den Satz hinaus umschreibt, ist kein
        // Tippfehlervorschlag mehr.
        if (text.Length == 0 || text.Length > original.Length * 3 / 2 + 20 ||
            text.Length < original.Length / 2 - 20)
            return null;

        // Reached only within the length bounds. An original of 100 chars allows 30 to 170, and
        // below 40 chars only empty output is rejected.
        return text;
    }

    private bool IsCurrent(FieldState state, int version)
    {
        lock (_gate) return state.Version == version;
    }
}
