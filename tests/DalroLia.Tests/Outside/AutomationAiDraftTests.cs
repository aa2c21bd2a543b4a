using DalroLia.Core.Ai;
using DalroLia.Core.Automation;
using DalroLia.Core.Entities;
using DalroLia.Infrastructure.Ai;
using DalroLia.Stubs;
using DalroLia.Tests.Mail;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace DalroLia.Tests.Outside;

/// <summary>A rule that answers new mail with an AI draft (Anthropic stand-in), on the local mail server.</summary>
public sealed class AutomationAiDraftTests
{
    [Fact]
    public async Task NewMail_MatchingTheRule_GetsAnAiDraftKeptAsDraft()
    {
        await using var rig = new MailRig();
        var anthropic = new AiStandIn { ApiKey = "sk-ant-rule" };
        await rig.Vault.SaveAsync("ai.anthropic.api_key", "sk-ant-rule");
        var resolver = new AiProviderResolver(rig.Vault, rig.Db, () => new HttpClient(anthropic));
        var suggestions = new ReplySuggestionService(rig.Db, resolver, new LearningStore(rig.Db), new InboxMessageBodyLoader(rig.Inbox));
        var automation = new AutomationService(rig.Db, rig.Send, rig.Actions, rig.Inbox, rig.Drafts,
            aiDrafts: new AutomationAiDrafts(resolver, suggestions));
        var bob = await rig.AddAccountAsync();
        await automation.SaveRuleAsync(new AutomationRule
        {
            Name = "Anfragen beantworten", SubjectContains = "Anfrage", Action = AutomationAction.AiDraft,
            ActionArg = "Antworte freundlich und sage einen Termin zu.",
        });
        var tag = Guid.NewGuid().ToString("N")[..8];
        await MailRig.DeliverAsync(bob.AddressOrId, "Anfrage Workshop " + tag, "Haben Sie im Mai Zeit für einen Workshop?", from: "kunde@example.org");
        await MailRig.WaitOnServerAsync(bob.AddressOrId, "INBOX", tag);

        var synced = await rig.Inbox.SyncNewAsync(bob.Id);
        Assert.Equal(1, await automation.ProcessNewMailAsync(synced.Unread));

        Assert.Contains("Antworte freundlich und sage einen Termin zu.", Assert.Single(anthropic.Prompts));
        await using var db = rig.Db();
        var draft = await db.Drafts.SingleAsync();
        Assert.Equal("kunde@example.org", draft.ToAddresses);
        Assert.Contains("Haben Sie im Mai Zeit für einen Workshop?", draft.BodyText);
        Assert.Contains("Entwurf für kunde@example.org angelegt", Assert.Single(await automation.GetLogAsync()).Summary);
    }
}
