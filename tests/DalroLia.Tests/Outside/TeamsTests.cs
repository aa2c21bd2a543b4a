/*
 * Exercises TeamsChatService over a Graph chat client wired to an in-process Graph handler and a
 * temporary store, with accounts and credentials coming from the e-mail account service. Each test
 * adds a Microsoft account for the first user, creates or syncs a chat on the Graph side, then
 * checks the service's local view against what reached Graph. The cases cover paging of older
 * messages and unread counts; sending with files, replies, edits, reactions and deletes; group
 * chat creation with attachment downloads; and per-account reporting of expired tokens,
 * throttling, refused quotes and missing file consent.
 */
using DalroLia.Core.Chat;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using DalroLia.Core.Teams;
using DalroLia.Infrastructure.Email;
using DalroLia.Stubs;
using Xunit;

namespace DalroLia.Tests.Outside;

/// <summary>Teams chats over Microsoft Graph (stand-in), joined as App.xaml.cs joins them.</summary>
public sealed class TeamsTests : IDisposable
{
    private readonly OutsideStore _store = new();
    private readonly GraphStandIn _graph = new();
    private readonly string _anna;
    private readonly string _ben;
    private readonly string _cleo;
    private readonly EmailAccountService _accounts;
    private readonly TeamsChatService _teams;

    public TeamsTests()
    {
        // The first user grants chat and file scopes including reading all files, the second lacks
        // the read-all scope and the third grants none; the returned ids are later compared with
        // chat members and reaction authors.
        _anna = _graph.AddUser("Anna Berg", "anna@contoso.test", "User.Read", "Chat.ReadWrite", "Files.ReadWrite", "Files.Read.All");
        _ben = _graph.AddUser("Ben Kurz", "ben@contoso.test", "User.Read", "Chat.ReadWrite", "Files.ReadWrite");
        _cleo = _graph.AddUser("Cleo Roth", "cleo@contoso.test");
        // Credentials and accounts share the store's secrets and database, and one
        // Microsoft365AccountSource feeds both the Graph client and the chat service, so both see
        // the same accounts.
        var credentials = new EmailCredentialStore(_store.Secrets, _store.Db);
        _accounts = new EmailAccountService(_store.Db, credentials);
        var m365 = new Microsoft365AccountSource(_accounts, credentials);
        _teams = new TeamsChatService(_store.Db,
            new MicrosoftGraphChatClient(new GraphChatApi(new HttpClient(_graph)), new GraphSignIn(_graph), m365), m365);
    }

    public void Dispose() => _store.Dispose();

    /// <summary>
    /// Adds the first user's account, opens a one-on-one chat on the Graph side, posts each text as
    /// an HTML paragraph from the partner, then syncs. It expects no issues and exactly one local
    /// chat, and returns the account, the local chat id and the Graph chat id.
    /// </summary>
    private async Task<(Account Account, Guid ChatId, string ExternalId)> ChatWithBenAsync(params string[] fromBen)
    {
        var account = await GraphMailTests.AddMicrosoftAccountAsync(_accounts, "anna@contoso.test", "Anna Berg");
        var external = _graph.CreateChat("oneOnOne", null, _anna, _ben);
        foreach (var text in fromBen) _graph.PostAs(_ben, external, $"<p>{text}</p>");
        Assert.Empty((await _teams.SyncAsync()).Issues);
        return (account, Assert.Single(await _teams.ListChatsAsync()).Id, external);
    }

    [Fact]
    public async Task Sync_ShowsTheChatInTheAccountTree_OlderMessagesLoad_AndANewMessageArrivesUnreadUntilRead()
    {
        Assert.Equal(0, (await _teams.GetStatusAsync()).AccountCount);
        // Posting 55 messages makes the first sync exceed one page.
        var (account, chatId, external) = await ChatWithBenAsync(Enumerable.Range(1, 55).Select(i => $"Nachricht {i}").ToArray());

        var status = await _teams.GetStatusAsync();
        Assert.Equal((1, 1), (status.AccountCount, status.ChatCount));
        // The tree has one account node, and its single child is the chat, titled with the
        // partner's display name.
        var tree = Assert.Single(await _teams.GetAccountTreeAsync());
        Assert.Equal((ChatTreeNodeKind.Account, account.Id), (tree.Kind, tree.AccountId));
        Assert.Equal(("Ben Kurz", chatId), (Assert.Single(tree.Children).Title, tree.Children[0].ChatId));
        // Only the newest 50 are stored at first; the first older-page load adds the remaining 5,
        // a second adds none, and after that the oldest message comes first.
        Assert.Equal(50, (await _teams.GetChatAsync(chatId)).Messages.Count);
        Assert.Equal(5, await _teams.LoadOlderMessagesAsync(chatId));
        Assert.Equal(0, await _teams.LoadOlderMessagesAsync(chatId));
        Assert.Equal("Nachricht 1", (await _teams.GetChatAsync(chatId)).Messages[0].BodyText);

        // What TeamsPollingService does each minute: the next sync brings Ben's new message.
        _graph.PostAs(_ben, external, "<p>Bist du da?</p>");
        var polled = await _teams.SyncAsync();
        // The new message is reported as incoming with its sender and a plain-text snippet without
        // the HTML paragraph.
        Assert.Equal(("Ben Kurz", "Bist du da?"), (Assert.Single(polled.NewIncoming).From, polled.NewIncoming[0].Snippet));
        // The new message counts as unread until MarkChatReadAsync, then the count returns to
        // zero.
        Assert.Equal(1, Assert.Single(await _teams.ListChatsAsync()).UnreadCount);
        await _teams.MarkChatReadAsync(chatId);
        Assert.Equal(0, Assert.Single(await _teams.ListChatsAsync()).UnreadCount);
    }

    [Fact]
    public async Task SendWithAttachment_ReplyWithQuote_Edit_ReactAndUnreact_AndDelete_ReachGraph()
    {
        var (_, chatId, external) = await ChatWithBenAsync("Hast du den Bericht?");
        var question = Assert.Single((await _teams.GetChatAsync(chatId)).Messages);
        var file = Path.Combine(_store.Folder, "Bericht.pdf");
        File.WriteAllBytes(file, [1, 2, 3]);

        // The local file is uploaded and the sent message carries one reference attachment
        // pointing at it.
        var sent = await _teams.SendMessageAsync(chatId, "Hier ist er", files: [new TeamsLocalAttachment { FileName = "Bericht.pdf", LocalPath = file }]);
        Assert.Equal("Gesendet.", sent.Message);
        Assert.Equal(["reference"], _graph.Messages(external)[^1].AttachmentTypes);
        Assert.Contains("Bericht.pdf", _graph.UploadedFiles);

        // A reply carries a messageReference attachment to the quoted message; editing keeps that
        // attachment and marks the Graph message edited.
        var reply = await _teams.SendMessageAsync(chatId, "Ja, siehe oben", replyToMessageId: question.Id);
        await _teams.EditMessageAsync(reply.MessageId, "Ja, siehe oben!");
        var edited = _graph.Messages(external).Single(m => m.Id == reply.ExternalId);
        Assert.True(edited.Edited);
        Assert.Contains("siehe oben!", edited.Content);
        Assert.Equal(["messageReference"], edited.AttachmentTypes);

        // ToggleReactionAsync returns the message's reactions after the toggle: the first call
        // adds the user's own thumbs-up on Graph, the second removes it and leaves none.
        Assert.True(Assert.Single(await _teams.ToggleReactionAsync(question.Id, "👍")).Mine);
        Assert.Equal([("👍", _anna)], _graph.Messages(external)[0].Reactions);
        Assert.Empty(await _teams.ToggleReactionAsync(question.Id, "👍"));
        Assert.Empty(_graph.Messages(external)[0].Reactions);

        // Deleting marks the Graph message deleted and removes it from the local chat.
        await _teams.DeleteMessageAsync(sent.MessageId);
        Assert.True(_graph.Messages(external).Single(m => m.Id == sent.ExternalId).Deleted);
        Assert.DoesNotContain((await _teams.GetChatAsync(chatId)).Messages, m => m.Id == sent.MessageId);
    }

    [Fact]
    public async Task ANewGroupChat_IsCreated_AndAFileAndAnInlineImageColleaguesPostThereAreDownloaded()
    {
        var account = await GraphMailTests.AddMicrosoftAccountAsync(_accounts, "anna@contoso.test", "Anna Berg");
        // Two member addresses and a topic yield a group chat whose members also include the
        // signed-in user.
        var chatId = await _teams.CreateChatAsync(new TeamsNewChatRequest
        {
            AccountId = account.Id, MemberAddresses = ["ben@contoso.test", "cleo@contoso.test"], Topic = "Projekt",
        });
        var created = Assert.Single(_graph.Chats);
        Assert.Equal(("group", "Projekt"), (created.ChatType, created.Topic));
        Assert.Equal(new[] { _anna, _ben, _cleo }.Order(), created.MemberIds.Order());

        // Ben, in his own Teams, shares a file into the chat.
        var benApi = new GraphChatApi(new HttpClient(_graph));
        var benToken = _graph.SignIn("ben@contoso.test", GraphScopes.WithFiles, interactive: false).Token!;
        var uploaded = await benApi.UploadFileAsync(benToken, "Plan.xlsx", new MemoryStream([7, 8, 9]), default);
        await benApi.SendMessageAsync(benToken, created.Id, $"Der Plan{TeamsHtml.AttachmentTag(uploaded.AttachmentId)}", true,
            [new GraphOutgoingAttachment { Id = uploaded.AttachmentId, Name = uploaded.Name, ContentUrl = uploaded.ShareUrl }], default);

        // The third user posts an inline image given as raw bytes.
        _graph.PostAs(_cleo, created.Id, "<p>Whiteboard</p>", [1, 2, 3, 4]);

        // After the refresh, the shared file keeps its name and the inline image gets a generated
        // one.
        await _teams.RefreshChatAsync(chatId);
        var attachments = (await _teams.GetChatAsync(chatId)).Messages.SelectMany(m => m.Attachments).ToList();
        Assert.Equal(["Plan.xlsx", "Bild 1.png"], attachments.Select(a => a.FileName));
        // EnsureAttachmentFileAsync returns a local path whose bytes match what each sender
        // posted.
        Assert.Equal([7, 8, 9], File.ReadAllBytes(await _teams.EnsureAttachmentFileAsync(attachments[0].Id)));
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(await _teams.EnsureAttachmentFileAsync(attachments[1].Id)));
    }

    [Fact]
    public async Task AnExpiredToken_AndThrottling_AreReportedPerAccount_ARefusedQuoteGoesAsText_AndAFileWithoutConsentIsLeftOut()
    {
        var (account, chatId, external) = await ChatWithBenAsync("Hallo");

        // Expired tokens turn the next sync into one sign-in issue for the account, and the status
        // keeps that issue until AuthorizeAsync signs in again, here without file scopes.
        _graph.ExpireTokens();
        var expired = Assert.Single((await _teams.SyncAsync()).Issues);
        Assert.Equal(GraphAuthFailure.SignInRequired, expired.Failure);
        Assert.Contains("expired", expired.Message);
        Assert.Equal(GraphAuthFailure.SignInRequired, Assert.Single((await _teams.GetStatusAsync()).Issues).Failure);
        await _teams.AuthorizeAsync(account.Id, includeFiles: false);
        Assert.Empty((await _teams.SyncAsync()).Issues);

        // One throttled response shows up on the next sync as an issue that mentions 429.
        _graph.Throttle(1);
        Assert.Contains("429", Assert.Single((await _teams.SyncAsync()).Issues).Message);

        // When Graph refuses message references, the reply goes out without attachments and quotes
        // the sender and text as an HTML blockquote at the start instead.
        _graph.RejectMessageReferences = true;
        var question = Assert.Single((await _teams.GetChatAsync(chatId)).Messages);
        var reply = await _teams.SendMessageAsync(chatId, "Hallo zurück", replyToMessageId: question.Id);
        var quotedAsText = _graph.Messages(external).Single(m => m.Id == reply.ExternalId);
        Assert.Empty(quotedAsText.AttachmentTypes);
        Assert.StartsWith("<blockquote><b>Ben Kurz</b><br>Hallo</blockquote>", quotedAsText.Content);

        // With file consent revoked, the message is still sent but the file is left out and
        // reported as a consent issue, and nothing is uploaded.
        _graph.RevokeConsent(_anna, "Files.ReadWrite");
        var file = Path.Combine(_store.Folder, "Foto.jpg");
        File.WriteAllBytes(file, [1]);
        var sent = await _teams.SendMessageAsync(chatId, "Foto folgt", files: [new TeamsLocalAttachment { FileName = "Foto.jpg", LocalPath = file }]);
        Assert.Equal(("Gesendet, ohne: Foto.jpg", GraphAuthFailure.ConsentRequired), (sent.Message, sent.AttachmentIssue!.Failure));
        Assert.Empty(_graph.Messages(external)[^1].AttachmentTypes);
        Assert.Empty(_graph.UploadedFiles);
    }
}
