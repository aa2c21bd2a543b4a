namespace DalroLia.Core.Email;

/// <summary>Art eines Phishing-Hinweises.</summary>
public enum PhishingKind
{
    /// <summary>Der Anzeigename gibt eine Marke vor, die Absender-Domain gehört nicht dazu.</summary>
    DisplayNameSpoof,

    /// <summary>Der Linktext zeigt einen anderen Host als das Linkziel.</summary>
    LinkHost,
}

/// <summary>In welcher Rolle eine Adresse in einer Mail vorkam.</summary>
public enum ContactRole
{
    From,
    SentTo,
    CoRecipient,
}

/// <summary>Was beim Speichern eines Entwurfs am Server geschah.</summary>
public enum DraftServerState
{
    LocalOnly,
    Unchanged,
    Synced,
    Failed,
}

/// <summary>Ablauf beim Senden mit Rückgängig-Karenz; <see cref="Idle"/> ist der Anfangszustand (0).</summary>
public enum UndoSendPhase
{
    Idle,
    Holding,
    Committed,
    Cancelled,
}

/// <summary>Wie sicher ein in einer Mail gefundenes Datum ist.</summary>
public enum MailDateConfidence
{
}

/// <summary>Was ein Eintrag des Briefings öffnet: Art („mail“, „teams“, „person“, „automation“, „whatsapp“) und Argument.</summary>
public sealed record BriefingOpen(string Kind, string Arg);
