/*
 * Builds the AI instruction for a draft as a single line, joining sentences with spaces in a fixed
 * order: keywords, tone, length, stance, language.
 */
namespace DalroLia.Core.Ai;

public enum DraftTone { Friendly, Formal, Casual }

public enum DraftLength { Short, Normal, Detailed }

public enum DraftStance { Neutral, Affirm, Decline }

/// <summary>Ton, Länge und Haltung, die das Verfassen-Fenster für einen KI-Entwurf wählt.</summary>
public sealed record DraftOptions(DraftTone Tone, DraftLength Length, DraftStance Stance)
{
    /// <summary>
    /// With Default and no keywords or language, Instruction returns "Ton: freundlich. Länge:
    /// normal."
    /// </summary>
    public static DraftOptions Default { get; } = new(DraftTone.Friendly, DraftLength.Normal, DraftStance.Neutral);
}

/// <summary>Die Anweisung an die KI für einen Entwurf aus Stichworten, Sprache und den gewählten Optionen.</summary>
public static class KeywordDraft
{
    public static string Instruction(string? keywords, string? languageInstruction, DraftOptions options)
    {
        var parts = new List<string>();
        // The keyword sentence has no closing period, so the tone sentence follows the keywords
        // directly.
        if (!string.IsNullOrWhiteSpace(keywords))
            parts.Add("Schreibe die Mail aus diesen Stichworten: " + keywords.Trim());
        // The default arm covers Friendly and any undefined enum value; the length switch below
        // works the same way for Normal.
        parts.Add(options.Tone switch
        {
            DraftTone.Formal => "Ton: formell und höflich (Sie-Form).",
            DraftTone.Casual => "Ton: locker und persönlich.",
            _ => "Ton: freundlich.",
        });
        parts.Add(options.Length switch
        {
            DraftLength.Short => "Länge: kurz, höchstens drei Sätze.",
            DraftLength.Detailed => "Länge: ausführlich, mit allen nötigen Einzelheiten.",
            _ => "Länge: normal.",
        });
        // Neutral adds no sentence; every other value is treated as either Affirm or decline.
        if (options.Stance != DraftStance.Neutral)
            parts.Add(options.Stance == DraftStance.Affirm
                ? "Haltung: sage zu bzw. stimme dem Anliegen zu."
                : "Haltung: lehne das Anliegen höflich ab.");
        if (!string.IsNullOrWhiteSpace(languageInstruction))
            parts.Add(languageInstruction.Trim());
        return string.Join(" ", parts);
    }
}
