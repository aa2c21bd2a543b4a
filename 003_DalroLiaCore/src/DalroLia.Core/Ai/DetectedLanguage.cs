using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalroLia.Core.Ai;

/// <summary>Eine erkannte Mail-Sprache mit ihrem Code und ihrer deutschen Benennung.</summary>
public sealed record DetectedLanguage(string Code, string GermanName);

/// <summary>
/// Die unterstützten Mail-Sprachen mit Menücode und deutscher Benennung, dazu die Bausteine der
/// Antwort- und Übersetzungsanweisungen und eine grobe Spracherkennung.
/// </summary>
public static partial class MailLanguages
{
    /// <summary>
    /// The order matters: the first entry, German, is the fallback target when a translation names
    /// an unknown code.
    /// </summary>
    public static readonly IReadOnlyList<MailLanguage> All = new[]
    {
        new MailLanguage("de", "Deutsch"), new MailLanguage("en", "Englisch"), new MailLanguage("tr", "Türkisch"),
        new MailLanguage("fr", "Französisch"), new MailLanguage("it", "Italienisch"), new MailLanguage("es", "Spanisch"),
        new MailLanguage("pl", "Polnisch"),
    };

    /// <summary>
    /// The match ignores case. An unknown or null code gives null.
    /// </summary>
    public static MailLanguage Find(string code) =>
        All.FirstOrDefault(l => string.Equals(l.Code, code, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>Die vom Menü bekannte deutsche Benennung; ein unbekannter Code wird unverändert benannt.</summary>
    public static string GermanName(string code) => Find(code)?.GermanName ?? code ?? string.Empty;

    /// <summary>Die Anweisung, die die Antwort in der Sprache des Absenders erzwingt; <c>null</c> für den Standard.</summary>
    public static string ReplyInstruction(string code)
    {
        // An unknown code produces no instruction, so the default reply language applies.
        var language = Find(code);
        return language is null ? null
            : $"Antworte auf {language.GermanName}, in der Sprache des Absenders. Die ganze Antwort ist auf {language.GermanName}, auch die Anrede.";
    }

    public static string TranslationInstruction(string targetGermanName) =>
        "Übersetze den folgenden Text nach " + targetGermanName + ". Gib nur die Übersetzung aus, ohne Kommentar und ohne die Mail zu senden.";

    // Der grobe Sprachennachweis: Funktionswörter der unterstützten Sprachen, deren Vorkommen untereinander vergleichen.
    private static readonly (string Code, string[] Words)[] Stopwords =
    {
        ("de", new[] { "und", "der", "die", "das", "nicht", "ich", "sie", "ein", "eine", "ist", "für", "auf", "mit", "den", "dass", "wir", "von", "auch", "bitte", "guten", "danke" }),
        ("en", new[] { "the", "and", "you", "that", "for", "with", "this", "have", "your", "from", "are", "was", "not", "but", "they", "will", "please", "thanks", "hello" }),
        ("tr", new[] { "ve", "bir", "için", "bu", "ile", "çok", "değil", "teşekkür", "merhaba", "lütfen", "ederim", "iyi" }),
        ("fr", new[] { "les", "des", "une", "est", "pas", "vous", "pour", "dans", "que", "qui", "avec", "nous", "bonjour", "merci" }),
        ("es", new[] { "los", "las", "una", "que", "por", "para", "con", "del", "está", "gracias", "hola", "usted" }),
        ("it", new[] { "che", "non", "per", "una", "con", "sono", "grazie", "buongiorno", "della", "questo", "lei" }),
        ("pl", new[] { "nie", "się", "jest", "dla", "proszę", "dzień", "dobry", "oraz", "czy", "dziękuję" }),
    };

    /// <summary>
    /// Erkennt die Sprache eines Textes grob; <c>null</c>, wenn der Text zu kurz ist oder kein Wort
    /// einer unterstützten Sprache führend vorkommt.
    /// </summary>
    public static DetectedLanguage Detect(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // The text is lower-cased invariantly because the stopword lists are lower case. Tokens
        // are runs of letters and apostrophes, so digits and punctuation split words and "don't"
        // stays one token.
        var tokens = WordRegex().Matches(text.ToLowerInvariant()).Select(m => m.Value).ToList();
        // Texts with fewer than four word tokens are too short to judge and yield null.
        if (tokens.Count < 4)
            return null;
        var ranked = Stopwords
            .Select(s => (Code: s.Code, Score: tokens.Count(t => s.Words.Contains(t))))
            .OrderByDescending(s => s.Score)
            .ToList();
        var best = ranked[0];
        // There is always a second entry because the table holds seven languages.
        var runnerUp = ranked[1].Score;
        // A language is reported only if it has at least two hits and strictly more than the
        // runner-up. A tie returns null. "que" is in both the French and Spanish lists, so a text
        // whose only hits are two "que" scores 2 for each and is rejected.
        if (best.Score < 2 || best.Score <= runnerUp)
            return null;
        var name = GermanName(best.Code);
        return name.Length > 0 ? new DetectedLanguage(best.Code, name) : null;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"[\p{L}']+", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex WordRegex();
}
