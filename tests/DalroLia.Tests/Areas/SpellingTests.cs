using System.Net;
using DalroLia.Core.Spelling;
using DalroLia.Infrastructure.Ai;
using DalroLia.Infrastructure.Secrets;
using DalroLia.Stubs;
using Xunit;

namespace DalroLia.Tests.Areas;

public sealed class SpellingTests
{
    [Fact]
    public void Suggestion_GetsAWordDiff_AndTheEditsApplied()
    {
        const string draft = "Hallo Anna,\n\nIch schike dir morgen die Unterlagn.\n\nViele Grüße";
        const string original = "Ich schike dir morgen die Unterlagn.";
        const string corrected = "Ich schicke dir morgen die Unterlagen.";
        // The offset is found by an ordinal search of the draft, so the suggestion refers to the
        // sentence where it sits inside the full text, not to the sentence on its own.
        var suggestion = new SpellSuggestion("body", draft.IndexOf(original, StringComparison.Ordinal), original, corrected,
            WordDiff.Compute(original, corrected));

        // Only the Removed and Added segments are compared, trimmed, so whitespace at segment
        // edges does not matter. Each misspelt word gives a Removed then Added pair, in the order
        // the words occur.
        Assert.Equal(
            [(DiffKind.Removed, "schike"), (DiffKind.Added, "schicke"), (DiffKind.Removed, "Unterlagn"), (DiffKind.Added, "Unterlagen")],
            suggestion.Diff.Where(d => d.Kind != DiffKind.Same).Select(d => (d.Kind, d.Text.Trim())));

        // Only the sentence at the stored offset is replaced; the greeting and sign-off around it
        // stay as they were.
        var edited = SpellEdits.Apply(draft, SpellEdits.FromSuggestion(suggestion));
        Assert.Equal("Hallo Anna,\n\nIch schicke dir morgen die Unterlagen.\n\nViele Grüße", edited);
        // TryApply must give the same text as building the edits and applying them by hand.
        Assert.True(suggestion.TryApply(draft, out var applied, out _));
        Assert.Equal(edited, applied);

        // Hat der Benutzer den Satz inzwischen geändert, wird nichts ersetzt.
        Assert.False(suggestion.TryApply("Ganz anderer Text", out var unchanged, out _));
        // When TryApply fails, the out text is the input, unchanged.
        Assert.Equal("Ganz anderer Text", unchanged);
    }

    [Fact]
    public async Task NoChange_AndAFailingProvider()
    {
        using var store = await AreaStore.CreateAsync();
        var secrets = new DpapiSecretVault(Path.Combine(store.Folder, "secrets"));
        await secrets.SaveAsync("ai.groq.api_key", "gsk-test");
        var groq = new AiStandIn { ApiKey = "gsk-test" };
        // The coordinator gets a zero TimeSpan and a callback that completes at once; each check's
        // outcome is read from the awaited TextChangedAsync result.
        var spell = new SpellCorrectionCoordinator(new GroqSpellCorrectionClient(secrets, new HttpClient(groq)),
            TimeSpan.Zero, (_, _) => Task.CompletedTask);
        const string text = "Das ist ein korrekter Satz ohne Fehler.";

        Assert.Equal(SpellCheckStatus.NoChange, (await spell.TextChangedAsync("body", text, 5)).Status);

        groq.FailNext(HttpStatusCode.InternalServerError);
        var failed = await spell.TextChangedAsync("subject", text, 5);
        Assert.Equal(SpellCheckStatus.Failed, failed.Status);
        Assert.StartsWith("Groq-API 500", failed.Error);
    }
}
