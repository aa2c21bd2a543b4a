/*
 * Runs GroqSpellCorrectionClient behind SpellCorrectionCoordinator against an HTTP handler that
 * answers with scripted word corrections and records prompts and requests. The coordinator is
 * built with a zero delay and a no-op delegate, so TextChangedAsync answers at once. One test
 * expects a corrected sentence back as a suggestion and no second prompt for unchanged text; the
 * other expects a failure message and no request when no key is stored.
 */
using DalroLia.Core.Spelling;
using DalroLia.Infrastructure.Ai;
using DalroLia.Stubs;
using Xunit;

namespace DalroLia.Tests.Outside;

/// <summary>Spell correction of a draft through Groq (stand-in) and the coordinator the compose page drives.</summary>
public sealed class SpellCorrectionTests : IDisposable
{
    private readonly OutsideStore _store = new();
    private readonly AiStandIn _groq = new() { ApiKey = "gsk-test" };

    public void Dispose() => _store.Dispose();

    /// <summary>
    /// The model lookup always yields the same model name, so no settings are read to choose one.
    /// </summary>
    private SpellCorrectionCoordinator Coordinator() => new(
        new GroqSpellCorrectionClient(_store.Secrets, new HttpClient(_groq), modelLookup: _ => Task.FromResult<string?>("llama-3.3-70b-versatile")),
        TimeSpan.Zero, (_, _) => Task.CompletedTask);

    [Fact]
    public async Task Draft_IsCorrectedIntoASuggestion_AndTheSameSentenceIsNotAskedAgain()
    {
        await _store.Secrets.SaveAsync("ai.groq.api_key", "gsk-test");
        _groq.Corrections["Treffn"] = "Treffen";
        var coordinator = Coordinator();
        // The sentence follows a salutation line and contains a misspelled word, a space before
        // the comma and a double space after it.
        const string draft = "Hallo Ben,\n\ndas Treffn ist morgen ,  bitte sei pünktlich.";

        var outcome = await coordinator.TextChangedAsync("body", draft, draft.Length);

        Assert.Equal(SpellCheckStatus.Suggestion, outcome.Status);
        // Beyond the scripted word fix, the suggestion capitalises the first word and tidies the
        // comma spacing; Start points at the sentence's first word, past the salutation.
        Assert.Equal("Das Treffen ist morgen, bitte sei pünktlich.", outcome.Suggestion!.Corrected);
        Assert.Equal(draft.IndexOf("das", StringComparison.Ordinal), outcome.Suggestion.Start);
        // Unchanged text is skipped, and Prompts holds one entry, so the coordinator does not ask
        // again about a sentence it has already checked.
        Assert.Equal(SpellCheckStatus.Skipped, (await coordinator.TextChangedAsync("body", draft, draft.Length)).Status);
        Assert.Single(_groq.Prompts);
    }

    [Fact]
    public async Task WithoutAKey_NothingIsSent_AndTheReasonIsShown()
    {
        const string draft = "Das ist ein Satz mit Fehlern.";

        var outcome = await Coordinator().TextChangedAsync("body", draft, draft.Length);

        // No key is saved in this test's store, so the coordinator fails with a readable reason
        // and the empty Requests shows the refusal happens before any HTTP call.
        Assert.Equal((SpellCheckStatus.Failed, "Kein Groq-API-Key gespeichert."), (outcome.Status, outcome.Error));
        Assert.Empty(_groq.Requests);
    }
}
