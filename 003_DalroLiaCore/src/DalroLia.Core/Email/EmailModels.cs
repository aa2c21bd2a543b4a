/*
 * Plain data holders for a mail draft being composed and for the outcome of saving it. DraftData
 * defaults its required strings to empty and its attachments to an empty array, so these are not
 * null unless assigned null. DraftSaveResult is init-only and reports the draft id, the server
 * state and an optional warning.
 */
namespace DalroLia.Core.Email;

public sealed class DraftData
{
    public Guid? Id { get; set; }

    public Guid AccountId { get; set; }

    public string To { get; set; } = string.Empty;

    public string? Cc { get; set; }

    public string? Bcc { get; set; }

    public string Subject { get; set; } = string.Empty;

    public string BodyText { get; set; } = string.Empty;

    public string? BodyHtml { get; set; }

    public Guid? ReplyToThreadId { get; set; }

    public Guid? ForwardOfMessageId { get; set; }

    public Guid? ForwardThreadId { get; set; }

    public IReadOnlyList<ComposeAttachment> Attachments { get; set; } = Array.Empty<ComposeAttachment>();

    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class DraftSaveResult
{
    public Guid? DraftId { get; init; }

    public DraftServerState Server { get; init; }

    public string? Warning { get; init; }
}
