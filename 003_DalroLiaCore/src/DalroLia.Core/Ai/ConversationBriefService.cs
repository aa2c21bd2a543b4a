/*
 * Builds, caches and returns a short summary of a long email thread, along with its deadlines and
 * open questions. TryGetAsync loads the thread's email messages and sorts them by send time. It
 * returns null when there are none, when ConversationBriefRules.IsLong rejects the count and total
 * plain-text length, or when the resolved provider is the demo kind. A fingerprint of message ids
 * and send times decides whether the stored brief is reused. Otherwise the newest messages go to
 * the provider, and the parsed reply is written to the thread's brief row.
 */
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Ai;

/// <summary>
/// Haelt die 3-Zeilen-Zusammenfassung einer langen E-Mail-Konversation. Einmal
/// erzeugt, steht sie still im Thread, bis neue Mails eintreffen.
/// </summary>
public sealed class ConversationBriefService : IConversationBriefService
{
    /// <summary>
    /// Each call creates its own context from this factory and disposes it at method end through
    /// await using.
    /// </summary>
    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly IAiProviderResolver _resolver;

    public ConversationBriefService(Func<VelrorixDbContext> dbFactory, IAiProviderResolver resolver)
    {
        _dbFactory = dbFactory;
        _resolver = resolver;
    }

    public async Task<ConversationBrief?> TryGetAsync(Guid threadId, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();

        var rows = await db.Messages.AsNoTracking()
            .Where(m => m.ThreadId == threadId && m.Channel == "email")
            .Select(m => new { m.Id, m.SentAt, m.FromDisplay, m.FromAddress, m.BodyText, m.BodyHtml })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Sorting runs in memory after loading. texts is built from this list, so both stay
        // index-aligned, which the transcript loop relies on.
        var ordered = rows.OrderBy(m => m.SentAt).ToList();
        if (ordered.Count == 0)
            return null;

        var texts = ordered.Select(m => AiPromptBuilder.PlainBody(m.BodyHtml, m.BodyText)).ToList();
        var total = texts.Sum(p => p.Length);
        if (!ConversationBriefRules.IsLong(ordered.Count, total))
            return null;

        var provider = await _resolver.ResolveAsync(cancellationToken).ConfigureAwait(false);
        if (provider.Kind == AiProviderKind.Demo)
            return null;

        // A cached row counts only when its stored fingerprint equals this one and its summary is
        // not blank.
        var fingerprint = ConversationBriefRules.Fingerprint(ordered.Select(m => (m.Id, m.SentAt)));

        // Read without tracking, only for the cache check. The write path reloads the row with
        // tracking.
        var cached = await db.ConversationBriefs.AsNoTracking()
            .FirstOrDefaultAsync(b => b.ThreadId == threadId, cancellationToken).ConfigureAwait(false);
        if (cached != null && cached.Fingerprint == fingerprint && !string.IsNullOrWhiteSpace(cached.Summary))
        {
            return new ConversationBrief(
                cached.Summary,
                ConversationBriefRules.DeadlinesFromJson(cached.DeadlinesJson),
                ConversationBriefRules.QuestionsFromJson(cached.QuestionsJson));
        }

        // Die letzten Nachrichten reichen: die Zusammenfassung soll den Stand
        // und die Fristen tragen, nicht jede Zeile der gesamten Konversation.
        var transcript = new System.Text.StringBuilder();
        // Takes at most the last twelve messages: with 20 messages i runs from 8 to 19, with 5
        // from 0 to 4.
        for (var i = Math.Max(0, ordered.Count - 12); i < ordered.Count; i++)
        {
            var sender = string.IsNullOrWhiteSpace(ordered[i].FromDisplay)
                ? ordered[i].FromAddress
                : ordered[i].FromDisplay;
            // Each body is cut to 1500 characters, so twelve entries plus sender names can exceed
            // the 12000-character cap below.
            transcript.Append(sender).Append(": ").AppendLine(Trim(texts[i], 1500));
        }

        AiSuggestResult result;
        try
        {
            // Over 12000 characters only the tail is sent, so the newest text survives; a
            // 15000-character transcript starts at index 3000.
            result = await provider.SuggestAsync(new AiSuggestRequest
            {
                Channel = "email",
                Subject = "Zusammenfassung",
                IncomingText = transcript.Length <= 12000 ? transcript.ToString() : transcript.ToString(transcript.Length - 12000, 12000),
                UserInstruction =
                    "Fasse die Konversation in genau drei kurzen deutschen Zeilen zusammen. " +
                    "Ziehe Fristen und offene Fragen heraus. Antworte ausschließlich in diesem " +
                    "Format, ohne Grußformel und ohne eine Mail zu schreiben:\n" +
                    "ZUSAMMENFASSUNG:\n(drei Zeilen)\n" +
                    "FRISTEN:\nJJJJ-MM-TT | kurze Beschreibung\nFRAGEN:\n- Frage\n" +
                    "Wenn nichts offen ist, schreibe unter FRISTEN: und FRAGEN: jeweils „—“."
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and propagates. Other provider failures are
            // only logged and yield no brief.
            AppLog.Warning("E-Mail", "Zusammenfassung nicht geladen: " + ex.Message);
            return null;
        }

        // A demo answer is neither parsed nor stored.
        if (result.IsDemo)
            return null;

        var parsed = ConversationBriefRules.Parse(result.SuggestedText);
        if (parsed is null)
        {
            AppLog.Warning("E-Mail", "Zusammenfassung der KI ließ sich nicht lesen.");
            return null;
        }

        // Reloaded with tracking so SaveChangesAsync persists the edits. A new entity is added
        // when the thread has no row yet.
        var entity = await db.ConversationBriefs
            .FirstOrDefaultAsync(b => b.ThreadId == threadId, cancellationToken).ConfigureAwait(false);
        if (entity is null)
        {
            entity = new ConversationBriefEntity { ThreadId = threadId };
            db.ConversationBriefs.Add(entity);
        }

        entity.Fingerprint = fingerprint;
        entity.Summary = parsed.Summary;
        entity.DeadlinesJson = ConversationBriefRules.DeadlinesToJson(parsed.Deadlines);
        entity.QuestionsJson = ConversationBriefRules.QuestionsToJson(parsed.Questions);
        // Reset on every regeneration, not only on first creation.
        entity.CreatedAt = DateTimeOffset.UtcNow;

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        AppLog.Info("E-Mail", "Zusammenfassung der Konversation gespeichert.");
        return parsed;
    }

    /// <summary>
    /// Cuts hard at max characters, without any marker.
    /// </summary>
    private static string Trim(string value, int max) => value.Length <= max ? value : value[..max];
}
