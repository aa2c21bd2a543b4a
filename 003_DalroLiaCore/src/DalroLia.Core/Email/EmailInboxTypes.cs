using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Ebene eines Knotens im Konten-/Ordnerbaum des Posteingangs.</summary>
public enum InboxTreeNodeKind
{
    Account,
    Folder,
    Thread,
}

/// <summary>Ergebnis von „Ältere laden“: neu gespeicherte Mails und ob der Server noch mehr hat.</summary>
public sealed class OlderMailResult
{
    public int MessagesAdded { get; init; }
    public bool HasMore { get; init; }

    /// <summary>Abruffehler; „Mehr“ bleibt dann verfügbar.</summary>
    public string? Error { get; init; }
}

/// <summary>Eine Seite älterer Nachrichten vom Server samt Gesamtzahl im Ordner.</summary>
public sealed class FetchedEmailPage
{
    public IReadOnlyList<FetchedEmailMessage> Messages { get; init; } = Array.Empty<FetchedEmailMessage>();
    public int TotalCount { get; init; }
}

/// <summary>Team-Zuordnung einer Konversation für die Listenzeile.</summary>
public sealed record TeamListInfo(string Badge, TeamStatus Status, string AssigneeAddress);

/// <summary>Eine Sprechblase der Konversationsvorschau.</summary>
public sealed class ThreadBubbleDto
{
    public string From { get; init; } = string.Empty;
    public string Date { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;

    /// <summary>"left" für eingehend, "right" für ausgehend.</summary>
    public string Side { get; init; } = "left";
}
