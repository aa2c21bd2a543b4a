using System.Net;
using DalroLia.Core.Ai;
using DalroLia.Core.Entities;
using DalroLia.Infrastructure.Ai;
using DalroLia.Stubs;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace DalroLia.Tests.Outside;

/// <summary>The AI helpers, joined as App.xaml.cs joins them, against the Anthropic stand-in.</summary>
public sealed class AiHelperTests : IDisposable
{
    private readonly OutsideStore _store = new();
    private readonly AiStandIn _anthropic = new() { ApiKey = "sk-ant-test" };
    private readonly AiProviderResolver _resolver;
    private readonly LearningStore _learning;
    private readonly ReplySuggestionService _suggestions;

    public AiHelperTests()
    {
        _store.Secrets.SaveAsync("ai.anthropic.api_key", "sk-ant-test").GetAwaiter().GetResult();
        _resolver = new AiProviderResolver(_store.Secrets, _store.Db, () => new HttpClient(_anthropic));
        _learning = new LearningStore(_store.Db);
        _suggestions = new ReplySuggestionService(_store.Db, _resolver, _learning);
    }

    public void Dispose() => _store.Dispose();

    [Fact]
    public async Task ReplySuggestion_IsKept_AndAKeptEditTeachesTheNextPrompt_ARejectedOneDoesNot()
    {
        var threadId = await AddThreadAsync(("Anna Berg", "Können wir das Treffen auf Donnerstag legen?"));

        var first = await _suggestions.GenerateAsync(new ReplySuggestRequest { ThreadId = threadId });
        Assert.False(first.IsDemo);
        Assert.Equal("anthropic", first.Provider);
        Assert.Contains("Treffen", first.SuggestedText);

        var kept = await _suggestions.DecideAsync(first.SuggestionId, SuggestionStatus.Accepted, "Donnerstag passt mir gut. Liebe Grüße");
        Assert.Equal(SuggestionStatus.AcceptedWithEdits, kept.Status);

        var second = await _suggestions.GenerateAsync(new ReplySuggestRequest { ThreadId = threadId });
        Assert.Contains("Donnerstag passt mir gut.", _anthropic.Prompts[^1]);
        Assert.Equal(SuggestionStatus.Rejected, (await _suggestions.DecideAsync(second.SuggestionId, SuggestionStatus.Rejected, null)).Status);

        await using var db = _store.Db();
        Assert.Equal(2, await db.AiSuggestions.CountAsync());
        Assert.Equal(["Donnerstag passt mir gut. Liebe Grüße"], await db.StyleSamples.Select(s => s.AcceptedText).ToListAsync());
    }

    [Fact]
    public async Task ConversationBrief_HoldsSummaryDeadlinesAndQuestions_AndIsKeptUntilNewMailArrives()
    {
        var threadId = await AddThreadAsync(
            ("Anna Berg", "Der Bericht ist am 2026-03-15 fällig."),
            ("Ben Kurz", "Ich schreibe die Einleitung."),
            ("Anna Berg", "Wer übernimmt die Zahlen?"));
        var briefs = new ConversationBriefService(_store.Db, _resolver);

        var brief = await briefs.TryGetAsync(threadId);

        Assert.NotNull(brief);
        Assert.Contains("Bericht", brief.Summary);
        Assert.Equal(new DateTime(2026, 3, 15, 8, 0, 0), Assert.Single(brief.Deadlines).LocalAt);
        Assert.Equal(["Wer übernimmt die Zahlen?"], brief.Questions);
        var asked = _anthropic.Prompts.Count;
        Assert.NotNull(await briefs.TryGetAsync(threadId));
        Assert.Equal(asked, _anthropic.Prompts.Count);
    }

    [Fact]
    public async Task Translation_ProviderListAndChoice_AndModelCatalog()
    {
        var translated = await new MailTranslationService(_resolver).TranslateAsync("Guten Morgen, bis bald.", "en");
        Assert.Equal("[Englisch] Guten Morgen, bis bald.", translated);

        Assert.Equal([AiProviderKind.Demo, AiProviderKind.Anthropic], await _resolver.ListAvailableAsync());

        _anthropic.Models.AddRange(["claude-sonnet-4-5", "claude-haiku-4-5"]);
        var catalog = new ModelCatalogService(_store.Secrets, _store.Db, () => new HttpClient(_anthropic));
        var refreshed = Assert.Single(await catalog.RefreshIfStaleAsync());
        Assert.True(refreshed.Success);
        Assert.Equal(["claude-sonnet-4-5", "claude-haiku-4-5"], await catalog.GetCachedAsync(ModelSource.Anthropic));
        Assert.Empty(await catalog.RefreshIfStaleAsync());

        // Choosing xAI sends the same work to its chat completions.
        var xai = new AiStandIn { ApiKey = "xai-test" };
        await _store.Secrets.SaveAsync("ai.xai.api_key", "xai-test");
        await _store.SetAsync("ai.preferred_provider", "grok");
        var chosen = new AiProviderResolver(_store.Secrets, _store.Db, () => new HttpClient(xai));
        Assert.Equal(AiProviderKind.Grok, (await chosen.ResolveAsync()).Kind);
        Assert.Equal("[Englisch] Danke!", await new MailTranslationService(chosen).TranslateAsync("Danke!", "en"));
        Assert.Equal(["POST /v1/chat/completions"], xai.Requests);
    }

    [Fact]
    public async Task ProviderErrors_FallBackToTheDemoSuggestion_AndAreReportedNotCached()
    {
        var threadId = await AddThreadAsync(("Anna Berg", "Kommst du morgen?"));

        _anthropic.FailNext(HttpStatusCode.TooManyRequests);
        var suggestion = await _suggestions.GenerateAsync(new ReplySuggestRequest { ThreadId = threadId });
        Assert.True(suggestion.IsDemo);
        Assert.Contains("429", suggestion.StatusNote);

        _anthropic.FailNext(HttpStatusCode.InternalServerError);
        Assert.Null(await new MailTranslationService(_resolver).TranslateAsync("Hallo", "en"));

        _anthropic.ApiKey = "sk-ant-other";
        var catalog = new ModelCatalogService(_store.Secrets, _store.Db, () => new HttpClient(_anthropic));
        var refused = await catalog.RefreshAsync(ModelSource.Anthropic);
        Assert.Equal((false, "HTTP 401"), (refused.Success, refused.Error));
        Assert.Empty(await catalog.GetCachedAsync(ModelSource.Anthropic));
    }

    private async Task<Guid> AddThreadAsync(params (string From, string Text)[] mails)
    {
        await using var db = _store.Db();
        var account = new Account { AddressOrId = "ich@example.org", Provider = AccountProvider.Imap };
        var thread = new ThreadEntity { Account = account, Channel = "email", SubjectOrTitle = "Projekt" };
        var at = DateTimeOffset.UtcNow.AddHours(-mails.Length);
        foreach (var (from, text) in mails)
        {
            db.Messages.Add(new MessageEntity
            {
                Thread = thread, Channel = "email", Direction = MessageDirection.In, Subject = "Projekt",
                FromDisplay = from, FromAddress = from.Split(' ')[0].ToLowerInvariant() + "@example.org",
                BodyText = text, SentAt = at = at.AddMinutes(5),
            });
        }
        await db.SaveChangesAsync();
        return thread.Id;
    }
}
