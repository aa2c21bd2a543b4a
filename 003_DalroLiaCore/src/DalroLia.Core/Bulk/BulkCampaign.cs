using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Bulk;

/// <summary>How a single bulk-send failure should be handled.</summary>
public enum BulkErrorKind
{
    /// <summary>This recipient is the problem — a dead address. The run carries on to the next one.</summary>
    Recipient,

    /// <summary>
    /// The account itself is unusable: blocked, throttled, daily quota. We do not have to stop —
    /// the rest of the queue goes below the line with a recorded reason, so the campaign reads as
    /// settled and the owner can come back and resume once the account allows it again.
    /// </summary>
    Blocking,

    /// <summary>Likely temporary — leave the recipient pending so a continue picks it up.</summary>
    Transient
}

/// <summary>Classifies a bulk-send exception into a <see cref="BulkErrorKind"/>.</summary>
public static class BulkErrors
{
    // Account-level problems: the account is blocked, throttled or over quota. We do not have to
    // stop — the rest of the queue is parked with a recorded reason so the campaign settles.
    private static readonly string[] BlockingMarkers =
    {
        // Authentication, consent and 5.7.x policy / account blocks.
        "authenticat", "anmeldung", "zustimmung", "consent", "unauthorized", "sign-in",
        "smtpclientauthentication", "535", "534", "5.7.0", "5.7.3", "5.7.57", "5.7.139", "5.7.708",
        // Throttling / quota, including 4.7.x deferrals.
        "throttl", "rate limit", "too many", "quota", "limit exceeded", "sending limit", "daily",
        "4.7.", "421", "452", "tageslimit", "client not authenticated",
        // Graph API responses.
        "mail.send", "graph 401", "graph 403", "erroraccessdenied", "mailboxnotenabledforrestapi",
        "toomanyrequests", "applicationthrottled", "unauthenticated"
    };

    /// <summary>
    /// Checked only after BlockingMarkers, so text matching both lists counts as Blocking.
    /// "mailbox" here also occurs inside the Graph marker "mailboxnotenabledforrestapi", which
    /// therefore classifies as Blocking.
    /// </summary>
    private static readonly string[] RecipientMarkers =
    {
        "550", "551", "553", "554", "5.1.", "5.2.", "5.4.",
        "mailbox", "user unknown", "no such user", "does not exist", "invalid address",
        "invalid recipient", "errorinvalidrecipients", "errorrecipientnotfound", "recipient",
        "address rejected", "ungültige adresse", "nicht gefunden"
    };

    /// <summary>
    /// The order decides the outcome: cancellation first, then account-level markers, then
    /// recipient markers. Anything unmatched is Transient, which leaves the recipient pending.
    /// </summary>
    public static BulkErrorKind Classify(Exception ex)
    {
        if (ex is OperationCanceledException) return BulkErrorKind.Transient;
        // Every marker is lowercase, so lowering the text once is enough for the plain Contains
        // checks below.
        var text = Flatten(ex).ToLowerInvariant();
        if (BlockingMarkers.Any(text.Contains)) return BulkErrorKind.Blocking;
        if (RecipientMarkers.Any(text.Contains)) return BulkErrorKind.Recipient;
        return BulkErrorKind.Transient;
    }

    /// <summary>
    /// Keeps only the first line of the flattened chain, capped at 160 characters plus an ellipsis.
    /// The prefix follows the kind, not the text.
    /// </summary>
    public static string Describe(Exception ex, BulkErrorKind kind)
    {
        var detail = Flatten(ex).Split('\n', '\r')[0].Trim();
        if (detail.Length > 160) detail = detail[..160] + "…";
        return kind switch
        {
            BulkErrorKind.Recipient => "Adresse abgelehnt: " + detail,
            BulkErrorKind.Blocking => "Versand blockiert: " + detail,
            _ => "Vorübergehender Fehler: " + detail
        };
    }

    /// <summary>
    /// Joins messages from outer to innermost with " | ", so a marker carried only by an inner
    /// exception still classifies the error.
    /// </summary>
    private static string Flatten(Exception ex)
    {
        var parts = new List<string>();
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            parts.Add(e.Message);
            if (e.InnerException == null) break;
        }
        return string.Join(" | ", parts);
    }
}

/// <summary>Abstraction over the actual single-message send, SMTP/Graph-agnostic.</summary>
public interface IBulkMailSender
{
    Task SendAsync(
        Account                account,
        string                 to,
        string                 subject,
        string                 html,
        IReadOnlyList<ComposeAttachment> attachments,
        CancellationToken      cancellationToken = default);

    /// <summary>
    /// Optional preparation for <paramref name="account"/> before a batch run; does nothing by default.
    /// </summary>
    public Task PrepareAsync(Account account, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
}

/// <summary>Uses <see cref="IEmailTransport"/> with credentials from the secure store.</summary>
public sealed class TransportBulkMailSender : IBulkMailSender
{
    private readonly IEmailCredentialStore _credentials;
    private readonly IEmailTransport _transport;
    private readonly Email.IEmailSignatureService? _signatures;

    public TransportBulkMailSender(
        IEmailCredentialStore credentials,
        IEmailTransport transport,
        Email.IEmailSignatureService? signatures = null)
    {
        _credentials = credentials;
        _transport = transport;
        _signatures = signatures;
    }

    public async Task SendAsync(
        Account                account,
        string                 to,
        string                 subject,
        string                 html,
        IReadOnlyList<ComposeAttachment> attachments,
        CancellationToken      cancellationToken = default)
    {
        // If this exception reaches BulkErrors.Classify, its message matches no marker and counts
        // as Transient.
        var creds = await _credentials.TryGetAsync(account.Id, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException(
                        "Für das Konto sind keine Zugangsdaten gespeichert.");

        // Append the account's signature, same as a fresh compose.
        var signature = _signatures is null
            ? null
            : await _signatures.ResolveForAccountAsync(account.Id, cancellationToken).ConfigureAwait(false);
        var composedHtml = Email.ComposeHtml.AppendSignature(html, signature);

        // The plain-text body comes from the signed HTML, so both bodies carry the signature. Bulk
        // sends always set SkipSentCopy.
        var request = new Email.ComposeMessageRequest
        {
            AccountId = account.Id,
            To = to,
            Subject = subject,
            BodyHtml = composedHtml,
            BodyText = Email.ComposeHtml.ToPlainText(composedHtml),
            Attachments = attachments,
            SkipSentCopy = true
        };
        await _transport.SendAsync(
                creds,
                account.AddressOrId,
                account.DisplayName,
                request,
                effectiveBcc: null,
                cancellationToken)
            .ConfigureAwait(false);
    }
}

/// <summary>Input for starting a new bulk campaign run.</summary>
public sealed class BulkCampaignDraft
{
    public Guid AccountId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string BodyHtml { get; set; } = string.Empty;
    /// <summary>
    /// Default when the caller does not set a rate.
    /// </summary>
    public int RatePerMinute { get; set; } = 10;
    public IReadOnlyList<ComposeAttachment> Attachments { get; set; } =
        Array.Empty<ComposeAttachment>();
}
