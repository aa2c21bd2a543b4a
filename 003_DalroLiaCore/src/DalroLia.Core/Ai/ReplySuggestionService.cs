/*
 * Builds one AI reply suggestion for a message, a thread or free text, and records it.
 * GenerateAsync first gathers context through LoadContextAsync. That method may have bodies loaded
 * through EnsureBodiesAsync, then reads the thread, the source message, its attachments and up to
 * eight history entries. The assembled request goes to the resolved provider together with the
 * style samples. The result, or a demo result when a non-demo provider throws, is persisted
 * through the learning store before it is returned. Each database access creates and disposes its
 * own context from the factory.
 */
using System.ComponentModel;
using System.Text;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Ai;

/// <summary>
/// Orchestrates a single reply suggestion:
/// 1) load the source message + recent thread context + attachment metadata,
/// 2) fetch a handful of recent accepted sent-mails as few-shot style samples (via <see cref="ILearningStore"/>),
/// 3) call the active provider via the resolver,
/// 4) persist the result as an <see cref="AiSuggestion"/> row via the learning store,
/// then return {SuggestionId, Provider, Model, SuggestedText, IsDemo}.
///
/// Failure handling: if a non-demo provider throws, falls back to
/// <see cref="DemoAiProvider"/> and flags the suggestion as demo so the UI can show the
/// provider error together with the demo suggestion without blocking the workflow.
/// </summary>
public sealed class ReplySuggestionService : IReplySuggestionService
{
    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly IAiProviderResolver _resolver;
    private readonly ILearningStore _learning;
    /// <summary>
    /// Optional; when null, EnsureBodiesAsync returns at once and the context uses whatever body
    /// text is already stored.
    /// </summary>
    private readonly IMessageBodyLoader? _bodyLoader;

    public ReplySuggestionService(Func<VelrorixDbContext> dbFactory, IAiProviderResolver resolver, ILearningStore learning, IMessageBodyLoader? bodyLoader = null)
    {
        _dbFactory = dbFactory;
        _resolver = resolver;
        _learning = learning;
        _bodyLoader = bodyLoader;
    }

    public async Task<ReplySuggestionResult> GenerateAsync(ReplySuggestRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A blank or whitespace channel becomes "email"; DecideAsync applies the same default, so
        // samples and decisions share one channel key.
        var channel = string.IsNullOrWhiteSpace(request.Channel) ? "email" : request.Channel!;
        var context = await LoadContextAsync(request, cancellationToken).ConfigureAwait(false);
        // Asks the store for at most five accepted texts of this channel to serve as style
        // samples.
        var samples = await _learning.GetRecentAcceptedTextsAsync(channel, maxSamples: 5, cancellationToken).ConfigureAwait(false);

        var aiRequest = new AiSuggestRequest
        {
            Channel = channel,
            Subject = context.Subject,
            Sender = context.Sender,
            Attachments = context.Attachments,
            IncomingText = context.IncomingText,
            ThreadContext = context.ThreadContext,
            StyleSamples = samples,
            UserInstruction = request.UserInstruction
        };

        // Resolved once per call; its Kind decides below whether an exception is caught or
        // propagates.
        var provider = await _resolver.ResolveAsync(cancellationToken).ConfigureAwait(false);
        AiSuggestResult raw;
        try
        {
            // The catch filter excludes the demo provider, so an exception from a resolved demo
            // provider reaches the caller unchanged.
            raw = await provider.SuggestAsync(aiRequest, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (provider.Kind != AiProviderKind.Demo)
        {
            // Fallback: a failing remote provider should not block the reply UI.
            var fallback = new DemoAiProvider();
            // The demo provider is constructed directly rather than obtained through the resolver.
            raw = await fallback.SuggestAsync(aiRequest, cancellationToken).ConfigureAwait(false);
            // Copies the demo result and forces IsDemo to true, whatever the demo provider itself
            // reported.
            raw = new AiSuggestResult
            {
                Provider = raw.Provider,
                Model = raw.Model,
                SuggestedText = raw.SuggestedText,
                PromptHash = raw.PromptHash,
                IsDemo = true
            };
            // The fallback is persisted like a normal suggestion, so its Id can later be passed to
            // DecideAsync.
            var fallbackRecorded = await _learning.RecordSuggestionAsync(context.SourceMessageId, raw, cancellationToken).ConfigureAwait(false);
            // The status note carries the failing provider's display name and the exception
            // message, so the UI can show the error next to the demo text.
            return new ReplySuggestionResult
            {
                SuggestionId = fallbackRecorded.Id,
                SourceMessageId = context.SourceMessageId,
                Provider = raw.Provider,
                Model = raw.Model,
                SuggestedText = raw.SuggestedText,
                IsDemo = true,
                StatusNote = $"Provider-Fehler ({provider.DisplayName}): {ex.Message}. Demo-Vorschlag angezeigt."
            };
        }

        // Normal path: IsDemo is kept from the provider, so a resolved demo provider gets the demo
        // status note.
        var recorded = await _learning.RecordSuggestionAsync(context.SourceMessageId, raw, cancellationToken).ConfigureAwait(false);
        return new ReplySuggestionResult
        {
            SuggestionId = recorded.Id,
            SourceMessageId = context.SourceMessageId,
            Provider = raw.Provider,
            Model = raw.Model,
            SuggestedText = raw.SuggestedText,
            IsDemo = raw.IsDemo,
            StatusNote = raw.IsDemo
                ? "Demo-Modus (kein API-Key) — deterministischer Vorschlag."
                : $"Vorschlag von {raw.Provider} / {raw.Model}."
        };
    }

    /// <summary>
    /// Only normalizes a blank channel to "email" and forwards everything else to the learning
    /// store.
    /// </summary>
    public Task<ReplyDecisionResult> DecideAsync(Guid suggestionId, SuggestionStatus intendedStatus, string? editedText, string? channel = null, CancellationToken cancellationToken = default)
        => _learning.DecideAsync(suggestionId, intendedStatus, editedText, string.IsNullOrWhiteSpace(channel) ? "email" : channel!, cancellationToken);

    /// <summary>
    /// SourceMessageId stays null on the text-only path or when no message is found.
    /// </summary>
    private sealed record SuggestionContext(
        Guid? SourceMessageId,
        string? Subject,
        string? Sender,
        string? IncomingText,
        string? ThreadContext,
        IReadOnlyList<AiAttachmentInfo> Attachments);

    private async Task<SuggestionContext> LoadContextAsync(ReplySuggestRequest request, CancellationToken cancellationToken)
    {
        // Text-only path: the override text is non-blank and neither id is set. No database access
        // or body loading happens, and sender and thread context are empty. For example, only
        // IncomingTextOverride "Hallo" gives subject "" and incoming "Hallo".
        if (!string.IsNullOrWhiteSpace(request.IncomingTextOverride) && request.ThreadId == null && request.SourceMessageId == null)
        {
            return new SuggestionContext(null, request.SubjectOverride ?? string.Empty, string.Empty, request.IncomingTextOverride, string.Empty, Array.Empty<AiAttachmentInfo>());
        }

        // Bevor Kontext gebaut wird, den Mail-Volltext bereitstellen.
        await EnsureBodiesAsync(request, cancellationToken).ConfigureAwait(false);

        // Opened after EnsureBodiesAsync has finished, so bodies it loaded are visible to these
        // queries.
        await using var db = _dbFactory();

        MessageEntity? source = null;
        ThreadEntity? thread = null;
        // SourceMessageId takes precedence; when it is set, ThreadId is ignored. If that message
        // is missing, both source and thread stay null.
        if (request.SourceMessageId is { } mid)
        {
            source = await db.Messages
                .AsNoTracking()
                .FirstOrDefaultAsync(m => m.Id == mid, cancellationToken)
                .ConfigureAwait(false);
            if (source != null)
            {
                thread = await db.Threads
                    .AsNoTracking()
                    .FirstOrDefaultAsync(t => t.Id == source.ThreadId, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        else if (request.ThreadId is { } tid)
        {
            thread = await db.Threads
                .AsNoTracking()
                .FirstOrDefaultAsync(t => t.Id == tid, cancellationToken)
                .ConfigureAwait(false);
            if (thread != null)
            {
                var threadMessages = await db.Messages
                    .AsNoTracking()
                    .Where(m => m.ThreadId == tid)
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);
                // Chooses the newest incoming message. If the thread has only outgoing messages,
                // it takes the newest message of any direction; an empty thread leaves source
                // null.
                source = threadMessages
                    .Where(m => m.Direction == MessageDirection.In)
                    .OrderByDescending(m => m.SentAt)
                    .FirstOrDefault()
                    ?? threadMessages.OrderByDescending(m => m.SentAt).FirstOrDefault();
            }
        }

        // Subject precedence: the request override, then the message subject, then the thread
        // title, then empty.
        var subject = request.SubjectOverride ?? source?.Subject ?? thread?.SubjectOrTitle ?? string.Empty;
        // Any non-null override wins here, even a blank one, because ?? only checks for null.
        var incoming = request.IncomingTextOverride ?? (source is null ? string.Empty : AiPromptBuilder.PlainBody(source.BodyHtml, source.BodyText));
        var sender = source is null ? string.Empty : FormatSender(source);

        // Attachment metadata (and text excerpts for readable formats).
        var attachments = source is null
            ? new List<AiAttachmentInfo>()
            : await LoadAttachmentsAsync(db, source.Id, cancellationToken).ConfigureAwait(false);

        var threadContext = string.Empty;
        if (thread is not null)
        {
            var siblings = await db.Messages
                .AsNoTracking()
                .Where(m => m.ThreadId == thread.Id)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Sorts oldest first and keeps the last eight, so the prompt reads the most recent
            // eight in chronological order, the source message included.
            var history = siblings
                .OrderBy(m => m.SentAt)
                .TakeLast(8)
                .ToList();

            var sb = new StringBuilder();
            foreach (var h in history)
            {
                // Outgoing messages are labelled "Wir". Others use the display name, or the
                // address when that is null.
                var who = h.Direction == MessageDirection.Out ? "Wir" : (h.FromDisplay ?? h.FromAddress);
                // The timestamp is converted to local time and printed with the current culture's
                // short "g" pattern.
                sb.AppendLine($"[{h.SentAt.ToLocalTime():g}] {who}:");
                // Each history body is cut to 500 characters to bound the prompt size.
                sb.AppendLine(Truncate(AiPromptBuilder.PlainBody(h.BodyHtml, h.BodyText), 500));
                sb.AppendLine();
            }
            // Trim drops the blank line appended after the last entry.
            threadContext = sb.ToString().Trim();
        }

        return new SuggestionContext(source?.Id, subject, sender, incoming, threadContext, attachments);
    }

    /// <summary>
    /// Stellt vor der KI-Antwort sicher, dass der Mailtext der Quell-Mail bzw. des Threads
    /// geladen ist, damit das Modell den echten Inhalt sieht. Fehler blockieren den
    /// Vorschlag nicht (die KI bekommt dann evtl. nur die Vorschau).
    /// </summary>
    private async Task EnsureBodiesAsync(ReplySuggestRequest request, CancellationToken cancellationToken)
    {
        // Nothing to load without a loader or without any id.
        if (_bodyLoader is null || (request.ThreadId is null && request.SourceMessageId is null)) return;
        try
        {
            var threadId = request.ThreadId;
            // With only a message id, it stops when the message is missing or its body is already
            // loaded; otherwise it uses that message's thread. A given ThreadId is passed on
            // without checking BodyLoaded.
            if (threadId is null && request.SourceMessageId is { } mid)
            {
                await using var db = _dbFactory();
                var msg = await db.Messages.AsNoTracking().FirstOrDefaultAsync(m => m.Id == mid, cancellationToken).ConfigureAwait(false);
                if (msg is null || msg.BodyLoaded) return;
                threadId = msg.ThreadId;
            }
            // threadId is non-null here: it comes either from the request or from the message
            // looked up above.
            await _bodyLoader.EnsureBodiesAsync(threadId!.Value, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and propagates; every other error is only
            // logged, and the suggestion continues with the stored text.
            AppLog.Warning("E-Mail", "KI-Antwort: Mailtext konnte nicht nachgeladen werden: " + ex.Message);
        }
    }

    /// <summary>
    /// Attachments are sorted by file name, ignoring case, for a stable prompt order. Each one gets
    /// an excerpt attempt from AttachmentTextExcerpt.TryRead.
    /// </summary>
    private static async Task<List<AiAttachmentInfo>> LoadAttachmentsAsync(VelrorixDbContext db, Guid messageId, CancellationToken cancellationToken)
    {
        var rows = await db.Attachments
            .AsNoTracking()
            .Where(a => a.MessageId == messageId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return rows
            .OrderBy(a => a.FileName, StringComparer.OrdinalIgnoreCase)
            .Select(a => new AiAttachmentInfo
            {
                FileName = a.FileName,
                Mime = a.Mime,
                Size = a.Size,
                TextExcerpt = AttachmentTextExcerpt.TryRead(a.FileName, a.Mime, a.Size, a.LocalPathOrBlobRef)
            })
            .ToList();
    }

    private static string FormatSender(MessageEntity m)
    {
        // A blank display name, or one equal to the address ignoring case, yields the address
        // alone.
        if (string.IsNullOrWhiteSpace(m.FromDisplay) || string.Equals(m.FromDisplay, m.FromAddress, StringComparison.OrdinalIgnoreCase))
        {
            return m.FromAddress;
        }

        // A display name D with a blank address gives D; with an address A it gives "D <A>".
        return string.IsNullOrWhiteSpace(m.FromAddress) ? m.FromDisplay : $"{m.FromDisplay} <{m.FromAddress}>";
    }

    /// <summary>
    /// Null or empty input gives an empty string. Longer text keeps max-1 characters plus "…"; for
    /// example, 600 characters with max 500 become 499 plus the ellipsis, 500 in total.
    /// </summary>
    private static string Truncate(string value, int max)
        => string.IsNullOrEmpty(value) || value.Length <= max ? value ?? string.Empty : value[..(max - 1)] + "…";
}
