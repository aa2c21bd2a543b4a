namespace DalroLia.Core.Spelling;

/// <summary>Art eines Abschnitts im Wortunterschied.</summary>
public enum DiffKind
{
    Same,
    Removed,
    Added,
}

/// <summary>Ergebnis einer Korrekturprüfung.</summary>
public enum SpellCheckStatus
{
    /// <summary>Nicht geprüft (aus, kein Schlüssel, zu kurz, unverändert).</summary>
    Skipped,

    /// <summary>Während der Prüfung weitergeschrieben: das Ergebnis gilt nicht mehr.</summary>
    Superseded,

    /// <summary>Nichts zu korrigieren.</summary>
    NoChange,

    /// <summary>Ein Korrekturvorschlag liegt vor.</summary>
    Suggestion,

    /// <summary>Die Korrektur ist fehlgeschlagen.</summary>
    Failed,
}

/// <summary>Korrekturdienst (Groq): korrigiert einen Text, ohne ihn umzuformulieren.</summary>
public interface ISpellCorrectionClient
{
    Task<bool> IsConfiguredAsync(CancellationToken cancellationToken = default);

    Task<string> CorrectAsync(string text, CancellationToken cancellationToken = default);
}
