namespace DalroLia.Core.Email;

/// <summary>
/// Kompakter Blick auf ein neu synchronisiertes Mail fuer Benachrichtigung und Anzeige.
/// </summary>
public sealed class NewMailInfo
{
    public Guid AccountId { get; init; }
    public Guid ThreadId { get; init; }
    public Guid MessageId { get; init; }
    /// <summary>Absenderanzeige (Anzeigename, ggf. Adresse als Fallback).</summary>
    public string FromDisplay { get; init; } = string.Empty;
    /// <summary>
    /// The string properties default to empty rather than null, so the UI can display them without
    /// null checks.
    /// </summary>
    public string FromAddress { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    /// <summary>Plain-Text-Body, z. B. fuer eine Vorschau.</summary>
    public string BodyText { get; init; } = string.Empty;
    /// <summary>Datum der Versendung der Nachricht.</summary>
    public DateTimeOffset SentAt { get; init; }
    /// <summary>Dateinamen der Anhaenge.</summary>
    public IReadOnlyList<string> AttachmentNames { get; init; } = Array.Empty<string>();
    public bool HasAttachments { get; init; }
}

/// <summary>
/// Ergebnis eines Server-Abgleichs: wie viele neue Mails in die lokale Kopie gekommen sind
/// und welche davon ungelesen sind.
/// </summary>
public sealed class NewMailResult
{
    public int MessagesAdded { get; init; }
    /// <summary>
    /// Unread defaults to an empty list rather than null. MessagesAdded counts every added message,
    /// so it can be larger than Unread.Count.
    /// </summary>
    public IReadOnlyList<NewMailInfo> Unread { get; init; } = Array.Empty<NewMailInfo>();
}

/// <summary>
/// Geworfen, wenn ein Anhang nicht verfuegbar ist; das UI zeigt das als freundliche Meldung.
/// </summary>
public sealed class AttachmentUnavailableException : Exception
{
    /// <summary>
    /// The inner exception is optional, so the exception can also be thrown without an underlying
    /// cause.
    /// </summary>
    public AttachmentUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}
