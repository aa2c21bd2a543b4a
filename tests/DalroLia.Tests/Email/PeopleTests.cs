/*
 * Checks the person timeline and team collaboration services against a temporary store. The
 * timeline gathers messages across accounts in which a person's address appears as sender or among
 * the recipients, newest first, together with trimmed notes stored under the normalized address.
 * The team service keeps members, a status, an assignee and notes per thread, with checks for the
 * lifecycle and for refused input.
 */
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using Xunit;

namespace DalroLia.Tests.Email;

/// <summary>The person timeline with notes, and team work on a thread.</summary>
public sealed class PeopleTests : IAsyncLifetime
{
    private readonly MailStore _store = new();

    public Task InitializeAsync() => _store.InitializeAsync();

    public Task DisposeAsync() => _store.DisposeAsync();

    [Fact]
    public async Task Timeline_ShowsEveryMailWithThePerson_NewestFirst_WithNotes()
    {
        var work = await _store.AddAccountAsync("ich@example.org");
        var home = await _store.AddAccountAsync("privat@example.org");
        var now = DateTimeOffset.UtcNow;
        // The person sent one mail two days ago to the work account. One day ago the home account
        // sent one to a list that names the person in mixed case. The third mail does not involve
        // the person.
        await _store.AddMailAsync(work, "Projektstart", "Anna Muster <anna@example.com>", at: now.AddDays(-2));
        await _store.AddMailAsync(home, "Grillen", "privat@example.org", "bernd@example.com; Anna@Example.com", MessageDirection.Out, now.AddDays(-1));
        await _store.AddMailAsync(work, "Andere Sache", "bernd@example.com", at: now);
        IPersonTimelineService people = new PersonTimelineService(_store.Db);

        // The note is given with a display name and padding and is stored trimmed under the bare
        // address. A whitespace-only note is not stored, so exactly one note remains.
        await people.AddNoteAsync("Anna <anna@example.com>", "  Mag lieber Telefon.  ");
        await people.AddNoteAsync("anna@example.com", " ");
        // The lookup ignores case. Address comes back lower-cased, and DisplayName comes from the
        // display name the person's incoming mail carried.
        var timeline = await people.LoadAsync("ANNA@example.com");

        Assert.Equal("anna@example.com", timeline.Address);
        Assert.Equal("Anna Muster", timeline.DisplayName);
        // Newest first, so the one-day-old mail precedes the two-day-old one, and each event keeps
        // its own account id.
        Assert.Equal(["Grillen", "Projektstart"], timeline.Events.Select(e => e.Title));
        Assert.Equal([home.Id, work.Id], timeline.Events.Select(e => e.AccountId!.Value));
        var note = Assert.Single(timeline.Notes);
        Assert.Equal("Mag lieber Telefon.", note.Text);

        await people.DeleteNoteAsync(note.Id);
        Assert.Empty((await people.LoadAsync("anna@example.com")).Notes);
    }

    [Fact]
    public async Task TeamWork_AssignsAMember_SetsStatus_AndKeepsNotes()
    {
        var account = await _store.AddAccountAsync();
        var mail = await _store.AddMailAsync(account, "Kundenanfrage", "kunde@example.com");
        ITeamCollaborationService team = new TeamCollaborationService(_store.Db);

        // The saved member comes back with its name trimmed and its address lower-cased.
        var member = await team.SaveMemberAsync(new TeamMember { Name = " Paul ", Address = "Paul@Example.org" });
        // A thread with no team record yet reports Open.
        Assert.Equal(TeamStatus.Open, (await team.GetAsync(mail.ThreadId)).Status);

        // Assigning a member moves the status from Open to InProgress.
        await team.AssignAsync(mail.ThreadId, member.Id, notify: false, comment: string.Empty);
        await team.AddNoteAsync(mail.ThreadId, "Ich", "Angebot bis Freitag");

        var info = await team.GetAsync(mail.ThreadId);
        Assert.Equal(TeamStatus.InProgress, info.Status);
        Assert.Equal("Paul", info.AssignedToName);
        Assert.Equal("paul@example.org", info.AssignedTo!.Address);
        Assert.Equal("Angebot bis Freitag", Assert.Single(info.Notes).Text);

        // The Done status is kept after the note and the assigned member are deleted, and the
        // member list ends up empty.
        await team.SetStatusAsync(mail.ThreadId, TeamStatus.Done);
        await team.DeleteNoteAsync(info.Notes[0].Id);
        await team.DeleteMemberAsync(member.Id);
        info = await team.GetAsync(mail.ThreadId);
        Assert.Equal(TeamStatus.Done, info.Status);
        Assert.Empty(info.Notes);
        Assert.Empty(await team.ListMembersAsync());
    }

    [Fact]
    public async Task TeamWork_RefusesAnInvalidMember_AndAnUnknownAssignee_AndAnEmptyNote()
    {
        var account = await _store.AddAccountAsync();
        var mail = await _store.AddMailAsync(account, "Anfrage", "kunde@example.com");
        var team = new TeamCollaborationService(_store.Db);

        // An address without '@' or a blank name throws ArgumentException. An unknown member id
        // throws InvalidOperationException, and a whitespace-only note throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => team.SaveMemberAsync(new TeamMember { Name = "Paul", Address = "kein-at" }));
        await Assert.ThrowsAsync<ArgumentException>(() => team.SaveMemberAsync(new TeamMember { Name = " ", Address = "p@example.org" }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => team.AssignAsync(mail.ThreadId, Guid.NewGuid(), false, string.Empty));
        await Assert.ThrowsAsync<ArgumentException>(() => team.AddNoteAsync(mail.ThreadId, "Ich", "  "));
    }
}
