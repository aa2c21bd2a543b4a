using DalroLia.Core.Spelling;
using Xunit;

namespace DalroLia.Tests.Areas;

public sealed class SpellingTests
{
    /// <summary>Steht für den Groq-Dienst: korrigiert die bekannten Tippfehler des Satzes, sonst bleibt er gleich.</summary>
    private sealed class Proofreader(Func<string, string> correct) : ISpellCorrectionClient
    {
        public int Calls { get; private set; }
        public Task<bool> IsConfiguredAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
        public Task<string> CorrectAsync(string text, CancellationToken cancellationToken = default)
        {
            Calls++;
            return Task.FromResult(correct(text));
        }
    }

    private static Func<TimeSpan, CancellationToken, Task> NoWait => (_, _) => Task.CompletedTask;

    [Fact]
    public async Task Draft_GetsAWordDiff_AndTheEditsApplied()
    {
        const string draft = "Hallo Anna,\n\nich schike dir morgen die Unterlagn.\n\nViele Grüße";
        var client = new Proofreader(t => t.Replace("schike", "schicke").Replace("Unterlagn", "Unterlagen"));
        var spell = new SpellCorrectionCoordinator(client, delay: NoWait);

        var outcome = await spell.TextChangedAsync("body", draft, draft.IndexOf("Unterlagn", StringComparison.Ordinal));

        Assert.Equal(SpellCheckStatus.Suggestion, outcome.Status);
        var suggestion = outcome.Suggestion!;
        Assert.Equal(
            [(DiffKind.Removed, "schike"), (DiffKind.Added, "schicke"), (DiffKind.Removed, "Unterlagn"), (DiffKind.Added, "Unterlagen")],
            suggestion.Diff.Where(d => d.Kind != DiffKind.Same).Select(d => (d.Kind, d.Text.Trim())));

        var edited = SpellEdits.Apply(draft, SpellEdits.FromSuggestion(suggestion));
        Assert.Equal("Hallo Anna,\n\nich schicke dir morgen die Unterlagen.\n\nViele Grüße", edited);
        Assert.True(suggestion.TryApply(draft, out var applied, out _));
        Assert.Equal(edited, applied);

        // Derselbe Satz wird nicht noch einmal gefragt.
        Assert.Equal(SpellCheckStatus.Skipped, (await spell.TextChangedAsync("body", draft, draft.IndexOf("Unterlagn", StringComparison.Ordinal))).Status);
        Assert.Equal(1, client.Calls);
    }

    [Fact]
    public async Task NoChange_Failure_AndAChangedText()
    {
        const string text = "Das ist ein korrekter Satz ohne Fehler.";
        var same = new SpellCorrectionCoordinator(new Proofreader(t => t), delay: NoWait);
        Assert.Equal(SpellCheckStatus.NoChange, (await same.TextChangedAsync("body", text, 5)).Status);

        var failing = new SpellCorrectionCoordinator(new Proofreader(_ => throw new InvalidOperationException("Groq-API 401")), delay: NoWait);
        var failed = await failing.TextChangedAsync("body", text, 5);
        Assert.Equal((SpellCheckStatus.Failed, "Groq-API 401"), (failed.Status, failed.Error));

        var suggestion = (await new SpellCorrectionCoordinator(new Proofreader(t => t.Replace("korrekter", "richtiger")), delay: NoWait)
            .TextChangedAsync("subject", text, 5)).Suggestion!;
        Assert.False(suggestion.TryApply("Ganz anderer Text", out var unchanged, out _));
        Assert.Equal("Ganz anderer Text", unchanged);
    }
}
