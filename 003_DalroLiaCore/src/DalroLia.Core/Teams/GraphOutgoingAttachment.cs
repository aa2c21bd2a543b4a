namespace DalroLia.Core.Teams;

/// <summary>Result of a file upload.</summary>
public sealed class GraphUploadedFile
{
    public string Name { get; init; } = string.Empty;
    public string ShareUrl { get; init; } = string.Empty;
    public string AttachmentId { get; init; } = string.Empty;
}

/// <summary>Attachment descriptor for one outgoing message.</summary>
public sealed class GraphOutgoingAttachment
{
    public const string ReferenceType = "reference";

    public const string MessageReferenceType = "messageReference";

    public string Id { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string ContentUrl { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to ReferenceType, so callers set ContentType only when the attachment is of another
    /// kind, such as MessageReferenceType.
    /// </summary>
    public string ContentType { get; init; } = ReferenceType;

    /// <summary>Optional attachment content; <c>null</c> when not set.</summary>
    public string? Content { get; init; }
}

/// <summary>The message a quoted reply refers to.</summary>
public sealed record GraphReplyReference(string MessageId, string SenderId, string SenderName, string Preview);
