/*
 * Stores AI suggestions and turns accepted ones into style samples. Each method creates its own
 * database context from the factory and disposes it before returning, so no context is shared
 * between calls. RecordSuggestionAsync saves a suggestion row. DecideAsync later looks that row up
 * by id and, on acceptance, adds a StyleSample for the channel. GetRecentAcceptedTextsAsync
 * returns the newest of those samples.
 */
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Ai;

/// <summary>
/// KI-Vorschläge als <see cref="AiSuggestion"/>-Zeilen; angenommene Texte werden <see cref="StyleSample"/>s,
/// aus denen die nächsten Vorschläge ihre Stilbeispiele holen.
/// </summary>
public sealed class LearningStore : ILearningStore
{
    private readonly Func<VelrorixDbContext> _dbFactory;

    public LearningStore(Func<VelrorixDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<IReadOnlyList<string>> GetRecentAcceptedTextsAsync(
        string channel, int maxSamples, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // Only the channel filter runs in the database; all samples of the channel are loaded
        // before sorting and Take run in memory.
        var samples = await db.StyleSamples.AsNoTracking()
            .Where(s => s.Channel == channel)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Math.Max turns a negative maxSamples into 0, which gives an empty list.
        return samples.OrderByDescending(s => s.CreatedAt)
            .Take(Math.Max(0, maxSamples))
            .Select(s => s.AcceptedText)
            .ToList();
    }

    public async Task<AiSuggestion> RecordSuggestionAsync(
        Guid? sourceMessageId, AiSuggestResult result, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var row = new AiSuggestion
        {
            MessageId = sourceMessageId,
            Provider = result.Provider,
            Model = result.Model,
            SuggestedText = result.SuggestedText,
            PromptHash = result.PromptHash,
            IsDemo = result.IsDemo,
        };
        db.AiSuggestions.Add(row);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return row;
    }

    public async Task<ReplyDecisionResult> DecideAsync(Guid suggestionId, SuggestionStatus intendedStatus,
        string? editedText, string channel, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // An unknown id throws InvalidOperationException, so a decision can only follow a recorded
        // suggestion.
        var suggestion = await db.AiSuggestions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == suggestionId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("KI-Vorschlag nicht gefunden.");

        var status = intendedStatus;
        var finalText = suggestion.SuggestedText;
        // Only accepted decisions write anything. Rejected and Discarded return the intended
        // status and the original text without saving.
        if (status is SuggestionStatus.Accepted or SuggestionStatus.AcceptedWithEdits)
        {
            // The caller's choice between Accepted and AcceptedWithEdits is replaced by a
            // comparison of trimmed texts. AcceptedWithEdits with text equal to the suggestion
            // after trimming becomes Accepted and keeps the original text.
            var edited = !string.IsNullOrWhiteSpace(editedText)
                         && !string.Equals(editedText.Trim(), suggestion.SuggestedText.Trim(), StringComparison.Ordinal);
            status = edited ? SuggestionStatus.AcceptedWithEdits : SuggestionStatus.Accepted;
            finalText = edited ? editedText!.Trim() : suggestion.SuggestedText;
            db.StyleSamples.Add(new StyleSample
            {
                Channel = channel,
                AcceptedText = finalText,
                SourceSuggestionId = suggestion.Id,
                EditDeltaSummary = edited ? "vom Nutzer bearbeitet" : null,
            });
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        return new ReplyDecisionResult { Status = status, FinalText = finalText };
    }
}
