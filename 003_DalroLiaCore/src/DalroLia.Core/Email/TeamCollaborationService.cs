/*
 * Manages team members and per-conversation collaboration state (status, assignee, notes) through
 * EF Core contexts that the factory creates. Each public call opens its own context, reads or
 * writes, and disposes it. State rows are created lazily by EnsureStateAsync on the first write.
 * Assigning can first send the member a forwarded copy of the newest message. LoadListInfoAsync
 * and Badge combine state rows with the set of noted conversations into the short per-conversation
 * summary used by lists.
 */
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Automation;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DalroLia.Core.Email;

/// <summary>Teammitglieder sowie Zuweisung, Status und Notizen einer Konversation.</summary>
public sealed class TeamCollaborationService : ITeamCollaborationService
{
    /// <summary>
    /// Invoked once per operation and disposed by that operation, so no tracked entity outlives a
    /// call.
    /// </summary>
    private readonly Func<VelrorixDbContext> _dbFactory;
    /// <summary>
    /// Optional; without it, assigning with notify throws in NotifyAsync.
    /// </summary>
    private readonly IEmailSendService? _send;
    /// <summary>
    /// Optional; when absent, message bodies are not reloaded before forwarding.
    /// </summary>
    private readonly IEmailInboxService? _inbox;

    public TeamCollaborationService(Func<VelrorixDbContext> dbFactory, IEmailSendService? send = null, IEmailInboxService? inbox = null)
    {
        _dbFactory = dbFactory;
        _send = send;
        _inbox = inbox;
    }

    public async Task<IReadOnlyList<TeamMember>> ListMembersAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var members = await db.TeamMembers.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        // Sorted in memory so the culture-aware, case-insensitive comparer applies, e.g. "anna"
        // sorts before "Bernd".
        return members.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public async Task<TeamMember> SaveMemberAsync(TeamMember member, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(member);
        // Normalizing happens before validation, so a name of only spaces becomes empty and is
        // rejected below.
        member.Name = member.Name.Trim();
        member.Address = MailAddresses.Normalize(member.Address);
        if (member.Name.Length == 0)
        {
            throw new ArgumentException("Name ist erforderlich.", nameof(member));
        }

        if (!MailAddresses.IsValidAddress(member.Address))
        {
            throw new ArgumentException("Bitte eine gültige E-Mail-Adresse angeben.", nameof(member));
        }

        await using var db = _dbFactory();
        // The existence check by Id chooses between Update and Add; a member whose Id is not
        // stored yet is inserted with that Id.
        if (await db.TeamMembers.AnyAsync(m => m.Id == member.Id, cancellationToken).ConfigureAwait(false))
        {
            db.TeamMembers.Update(member);
        }
        else
        {
            db.TeamMembers.Add(member);
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return member;
    }

    public async Task DeleteMemberAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // Deletes directly in the database without loading the entity; an unknown id deletes
        // nothing and does not throw.
        await db.TeamMembers.Where(m => m.Id == id).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<ThreadTeamInfo> GetAsync(Guid threadId, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // A missing state row means the conversation was never changed, and the defaults below
        // report it as Open and unassigned.
        var state = await db.ThreadTeamStates.AsNoTracking().FirstOrDefaultAsync(s => s.ThreadId == threadId, cancellationToken).ConfigureAwait(false);
        // Notes are sorted in memory by CreatedAt, oldest first.
        var notes = (await db.ThreadNotes.AsNoTracking().Where(n => n.ThreadId == threadId).ToListAsync(cancellationToken).ConfigureAwait(false))
            .OrderBy(n => n.CreatedAt).ToList();
        TeamMember? assigned = null;
        // The member is looked up separately; if it no longer exists, AssignedTo stays null while
        // AssignedToName still carries the stored name.
        if (state?.AssignedToId is { } memberId)
        {
            assigned = await db.TeamMembers.AsNoTracking().FirstOrDefaultAsync(m => m.Id == memberId, cancellationToken).ConfigureAwait(false);
        }

        return new ThreadTeamInfo
        {
            Status = state?.Status ?? TeamStatus.Open,
            AssignedTo = assigned,
            AssignedToName = state?.AssignedToName,
            Notes = notes,
        };
    }

    public async Task SetStatusAsync(Guid threadId, TeamStatus status, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // EnsureStateAsync returns a tracked row, either new or existing, so the save below
        // inserts or updates it.
        var state = await EnsureStateAsync(db, threadId, cancellationToken).ConfigureAwait(false);
        state.Status = status;
        state.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task AssignAsync(Guid threadId, Guid? memberId, bool notify, string comment, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // A given id that matches no member throws before anything changes; a null id means
        // unassign.
        var member = memberId is { } id
            ? await db.TeamMembers.AsNoTracking().FirstOrDefaultAsync(m => m.Id == id, cancellationToken).ConfigureAwait(false)
              ?? throw new InvalidOperationException("Teammitglied nicht gefunden.")
            : null;
        // Notification runs before the state is touched, so if sending throws, the exception
        // propagates and the assignment is not saved.
        if (member != null && notify)
        {
            await NotifyAsync(db, threadId, member, comment, cancellationToken).ConfigureAwait(false);
        }

        var state = await EnsureStateAsync(db, threadId, cancellationToken).ConfigureAwait(false);
        state.AssignedToId = member?.Id;
        state.AssignedToName = member?.Name;
        // Assigning moves an Open conversation to InProgress; Done stays Done, and unassigning
        // leaves the status as it is.
        if (member != null && state.Status == TeamStatus.Open)
        {
            state.Status = TeamStatus.InProgress;
        }

        state.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Sendet dem Teammitglied eine persönliche Nachricht – als weitergeleitete Mail an seine Adresse.</summary>
    private async Task NotifyAsync(VelrorixDbContext db, Guid threadId, TeamMember member, string? comment, CancellationToken ct)
    {
        if (_send == null)
        {
            throw new InvalidOperationException("Senden ist nicht verfügbar.");
        }

        var thread = await db.Threads.AsNoTracking().FirstOrDefaultAsync(t => t.Id == threadId, ct).ConfigureAwait(false)
                     ?? throw new InvalidOperationException("Konversation nicht gefunden.");
        var messages = await db.Messages.AsNoTracking().Where(m => m.ThreadId == threadId).ToListAsync(ct).ConfigureAwait(false);
        // Prefers the newest incoming message, falls back to the newest message of any direction,
        // and throws for a conversation without messages.
        var newest = messages.OrderByDescending(m => m.SentAt).FirstOrDefault(m => m.Direction == MessageDirection.In)
                     ?? messages.OrderByDescending(m => m.SentAt).FirstOrDefault()
                     ?? throw new InvalidOperationException("Die Konversation enthält keine Nachricht.");
        if (_inbox != null)
        {
            await _inbox.EnsureBodiesAsync(threadId, ct).ConfigureAwait(false); // Body für den Weiterleitungs-Text ggf. nachladen.
        }

        var first = AutomationTemplate.FirstName(member.Name);
        // A comment of "  bitte prüfen " appends "\n\nHinweis: bitte prüfen"; a null or
        // whitespace-only comment appends nothing.
        var body = $"Hallo {first},\n\nich habe dir diese Konversation zugewiesen." +
                   (string.IsNullOrWhiteSpace(comment) ? string.Empty : "\n\nHinweis: " + comment.Trim());
        await _send.SendAsync(new ComposeMessageRequest
        {
            AccountId = thread.AccountId,
            To = member.Address,
            Subject = "Zugewiesen: " + thread.SubjectOrTitle,
            BodyText = body,
            ForwardOfMessageId = newest.Id,
            AutoSubmitted = false,
        }, ct).ConfigureAwait(false);
    }

    public async Task<ThreadNote> AddNoteAsync(Guid threadId, string author, string text, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("Die Notiz ist leer.", nameof(text));
        }

        // Author and text are both trimmed; the text was checked above to contain more than
        // whitespace.
        var note = new ThreadNote { ThreadId = threadId, Author = author.Trim(), Text = text.Trim() };
        await using var db = _dbFactory();
        db.ThreadNotes.Add(note);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return note;
    }

    public async Task DeleteNoteAsync(Guid noteId, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // An unknown note id deletes nothing and does not throw.
        await db.ThreadNotes.Where(n => n.Id == noteId).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyDictionary<Guid, string>> GetBadgesAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        return await LoadBadgesAsync(db, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Kurzform je Konversation für die Liste.</summary>
    internal static async Task<IReadOnlyDictionary<Guid, string>> LoadBadgesAsync(VelrorixDbContext db, CancellationToken ct)
    {
        var info = await LoadListInfoAsync(db, ct).ConfigureAwait(false);
        // Only the badge text is kept; an entry kept solely for its assignee address maps to an
        // empty string here.
        return info.ToDictionary(p => p.Key, p => p.Value.Badge);
    }

    /// <summary>Status, Zuständiger und Kurzform je Konversation für den gesamten Bestand.</summary>
    internal static async Task<IReadOnlyDictionary<Guid, TeamListInfo>> LoadListInfoAsync(VelrorixDbContext db, CancellationToken ct)
    {
        var states = await db.ThreadTeamStates.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
        // Only distinct thread ids are fetched, giving the set of conversations with at least one
        // note.
        var noted = (await db.ThreadNotes.AsNoTracking().Select(n => n.ThreadId).Distinct().ToListAsync(ct).ConfigureAwait(false)).ToHashSet();
        // Mitgliederadresse je Zuweisung.
        var memberAddresses = (await db.TeamMembers.AsNoTracking().ToListAsync(ct).ConfigureAwait(false))
            .ToDictionary(m => m.Id, m => m.Address);
        var result = new Dictionary<Guid, TeamListInfo>();
        foreach (var state in states)
        {
            var badge = Badge(state.Status, state.AssignedToName, noted.Contains(state.ThreadId));
            // Empty when the conversation is unassigned or the assigned member no longer exists.
            var address = state.AssignedToId is { } id && memberAddresses.TryGetValue(id, out var match) ? match : string.Empty;
            // States with nothing to show are skipped, such as an Open, unassigned conversation
            // without notes.
            if (badge.Length > 0 || address.Length > 0)
            {
                result[state.ThreadId] = new TeamListInfo(badge, state.Status, address);
            }
        }

        // Conversations that have notes but no state row still get an entry, whose badge is just
        // "Notiz".
        foreach (var id in noted.Where(id => !result.ContainsKey(id)))
        {
            result[id] = new TeamListInfo(Badge(TeamStatus.Open, null, true), TeamStatus.Open, string.Empty);
        }

        return result;
    }

    /// <summary>Kurzform „In Arbeit · Hans · Notiz“ – leer, wenn nichts vorliegt.</summary>
    public static string Badge(TeamStatus status, string? assignee, bool hasNotes)
    {
        var parts = new List<string>();
        // Open adds no status word. Example: Done, null, true gives "Erledigt · Notiz"; Open,
        // null, false gives "".
        if (status == TeamStatus.InProgress)
        {
            parts.Add("In Arbeit");
        }
        else if (status == TeamStatus.Done)
        {
            parts.Add("Erledigt");
        }

        if (!string.IsNullOrWhiteSpace(assignee))
        {
            parts.Add(assignee.Trim());
        }

        if (hasNotes)
        {
            parts.Add("Notiz");
        }

        return string.Join(" · ", parts);
    }

    private static async Task<ThreadTeamState> EnsureStateAsync(VelrorixDbContext db, Guid threadId, CancellationToken ct)
    {
        // Tracked query, since callers modify the returned row and then save it.
        var state = await db.ThreadTeamStates.FirstOrDefaultAsync(s => s.ThreadId == threadId, ct).ConfigureAwait(false);
        if (state == null)
        {
            // The new row is only added to the context; the caller's SaveChangesAsync persists it.
            state = new ThreadTeamState { ThreadId = threadId };
            db.ThreadTeamStates.Add(state);
        }

        return state;
    }
}
