/*
 * Tests the Teams logic that needs no server. It keeps an observable chat list in sync in place,
 * and plans whether the open chat redraws and where it scrolls. It also decides whether a chat
 * needs a reply, and round-trips message metadata JSON. Row and Chat build list items and chat
 * details with fixed timestamps and ids, so only the fields a test changes differ between calls.
 */
using System.Collections.ObjectModel;
using DalroLia.Core.Entities;
using DalroLia.Core.Teams;
using Xunit;

namespace DalroLia.Tests.Areas;

public sealed class TeamsTests
{
    /// <summary>
    /// Every row gets the same LastMessageAt, so the order after a sync can come only from the
    /// order of the fresh list.
    /// </summary>
    private static TeamsChatListItem Row(Guid id, string title, string snippet, int unread = 0) =>
        new() { Id = id, Title = title, Snippet = snippet, UnreadCount = unread, LastMessageAt = DateTimeOffset.UnixEpoch };

    /// <summary>
    /// Message ids come from the index (i + 1 in the first field) and SentAt from the index in
    /// minutes. Two calls with the same messages therefore give equal content, which lets the view
    /// state see "nothing changed".
    /// </summary>
    private static TeamsChatDetail Chat(Guid id, params (string ExternalId, string Text)[] messages) => new()
    {
        Id = id,
        Title = "Projekt Nordwind",
        Messages = messages.Select((m, i) => new TeamsMessageViewModel
        {
            Id = new Guid(i + 1, 0, 0, new byte[8]),
            ExternalId = m.ExternalId,
            Direction = MessageDirection.In,
            BodyText = m.Text,
            SentAt = DateTimeOffset.UnixEpoch.AddMinutes(i),
        }).ToList(),
    };

    [Fact]
    public void ChatList_KeepsUnchangedRows_AndTheOpenChatRerendersOnlyOnVisibleChanges()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
        var rowA = Row(a, "Anna", "Hallo");
        var rowB = Row(b, "Team", "Morgen?");
        var list = new ObservableCollection<TeamsChatListItem> { rowA, rowB };

        // Neue Nachricht in B: B rückt nach oben, A bleibt dasselbe Objekt, C ist neu.
        var fresh = new List<TeamsChatListItem> { Row(b, "Team", "Ja, 10 Uhr", unread: 1), Row(a, "Anna", "Hallo"), Row(c, "Ben", "Danke") };
        // SyncChats returns true when it changed the collection, and it takes the fresh list's
        // order. A row whose Id already exists stays the same object, as the check on rowA shows.
        Assert.True(TeamsListSync.SyncChats(list, fresh));
        Assert.Equal([b, a, c], list.Select(r => r.Id));
        Assert.Same(rowA, list[1]);
        Assert.Equal("Ja, 10 Uhr", list[0].Snippet);
        // A second sync with the same data changes nothing and returns false.
        Assert.False(TeamsListSync.SyncChats(list, fresh));

        // Ein Chat fällt weg.
        Assert.True(TeamsListSync.SyncChats(list, [fresh[2]]));
        Assert.Equal([c], list.Select(r => r.Id));

        var view = new TeamsMessageViewState();
        var chat = Guid.NewGuid();
        // The first plan for a chat always redraws and scrolls to the bottom. The same messages
        // again give no redraw and keep the scroll place.
        Assert.Equal(new TeamsMessageRenderPlan(true, TeamsMessageScroll.Bottom), view.Plan(Chat(chat, ("m1", "Hi")), false, false));
        Assert.Equal(new TeamsMessageRenderPlan(false, TeamsMessageScroll.Keep), view.Plan(Chat(chat, ("m1", "Hi")), false, false));
        // Neue Nachricht, während weiter oben gelesen wird: neu zeichnen, Stelle halten.
        Assert.Equal(new TeamsMessageRenderPlan(true, TeamsMessageScroll.Keep), view.Plan(Chat(chat, ("m1", "Hi"), ("m2", "Neu")), false, false));
        // Changing only the text of m2 ("Neu" to "Neu!") counts as a visible change.
        // IsAtBottom(950, 980) must be true here, since the plan then scrolls to the bottom.
        Assert.Equal(new TeamsMessageRenderPlan(true, TeamsMessageScroll.Bottom), view.Plan(Chat(chat, ("m1", "Hi"), ("m2", "Neu!")), false, atBottom: TeamsMessageViewState.IsAtBottom(950, 980)));
    }

    [Fact]
    public void ReplyNeed_Mentions_AndChatKind()
    {
        // A one-on-one chat whose last message came from the other side needs a reply. A group
        // with four other people needs one only when the user was mentioned. When the last message
        // is the user's own, no reply is needed even with a mention.
        Assert.True(TeamsReplyNeed.NeedsReply(TeamsChatKind.OneOnOne, lastMessageFromOther: true, mentionedSinceOwnReply: false));
        Assert.False(TeamsReplyNeed.NeedsReply(TeamsChatKind.Group, true, false, otherParticipants: 4));
        Assert.True(TeamsReplyNeed.NeedsReply(TeamsChatKind.Group, true, true));
        Assert.False(TeamsReplyNeed.NeedsReply(TeamsChatKind.OneOnOne, false, true));
        // "@anna" after a space counts as a mention; the @ inside an e-mail address does not.
        Assert.True(TeamsReplyNeed.ContainsMention("Hallo @anna, kannst du?"));
        Assert.False(TeamsReplyNeed.ContainsMention("mail an anna@example.org"));
        // A participants array whose first entry is "#group" marks a group. OtherCount gives 2 for
        // the two names and does not count the marker.
        Assert.Equal(TeamsChatKind.Group, TeamsChatKind.FromParticipantsJson("[\"#group\",\"Anna\",\"Ben\"]"));
        Assert.Equal(2, TeamsChatKind.OtherCount("[\"#group\",\"Anna\",\"Ben\"]"));
    }

    [Fact]
    public void Meta_RoundTrips_AndABrokenBlobGivesEmptyMeta()
    {
        // Build writes the quote and reactions to JSON and Parse reads them back. With no quote
        // and no reactions, Build gives null rather than an empty object, and text that cannot be
        // parsed gives an empty meta instead of an exception.
        var json = TeamsMessageMeta.Build(new TeamsQuote("m1", "Anna", "Hallo"), [new TeamsReaction("👍", 2, true)]);
        var meta = TeamsMessageMeta.Parse(json);
        Assert.Equal("Anna", meta.Reply!.Sender);
        Assert.Equal(new TeamsReaction("👍", 2, true), Assert.Single(meta.Reactions));
        Assert.Null(TeamsMessageMeta.Build(null, []));
        Assert.True(TeamsMessageMeta.Parse("{kaputt").IsEmpty);
    }
}
