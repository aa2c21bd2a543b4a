namespace DalroLia.Core.Spelling
{
    // Result of a spell check on the request text.
    public sealed record SpellCheckOutcome(SpellCheckStatus Status, SpellSuggestion Suggestion = null, string Error = null);
}
