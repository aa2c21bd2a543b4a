namespace DalroLia.Core.Teams;

/// <summary>What came back from sending a message, beyond the sent message itself.</summary>
public sealed class GraphSendOutcome
{
    /// <summary>Id of the message Graph created.</summary>
    public string MessageId { get; init; } = string.Empty;

    /// <summary>File names that could not be uploaded, typically because the account does not hold
    /// <c>Files.ReadWrite</c>. Those are left out of the message — the send itself still succeeded,
    /// so this is reported rather than thrown.</summary>
    public IReadOnlyList<string> SkippedAttachments { get; init; } = Array.Empty<string>();

    /// <summary>The first attachment problem — when present this is the reason that explains
    /// <see cref="SkippedAttachments"/> (typically a missing <c>Files.ReadWrite</c> before re-consent).</summary>
    public TeamsAccountIssue? AttachmentIssue { get; init; }
}
