/*
 * Builds one contact history for an address across all accounts. LoadAsync normalizes the address
 * and loads every mail and Teams message. It keeps the messages that involve the address and turns
 * at most 80 of them, newest first, into PersonEvent entries, returned with the notes stored for
 * that address. AddNoteAsync and DeleteNoteAsync write and remove those notes. Each call opens its
 * own context from the factory and disposes it when done, so calls share no database state.
 */
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>One step of the shared history (mail, Teams).</summary>
public sealed record PersonEvent(
    DateTimeOffset At,
    string Kind,
    string Title,
    string Detail,
    Guid? ThreadId,
    Guid? AccountId);

/// <summary>Contact history over ALL accounts (never per mailbox): every conversation with this
/// address, newest first, plus the internal notepad.</summary>
public sealed class PersonTimeline
{
    /// <summary>
    /// Holds the canonical form produced by LoadAsync, which is also the key used for PersonNote
    /// lookups.
    /// </summary>
    public string Address { get; init; } = string.Empty;

    /// <summary>Most recent display name, when known.</summary>
    public string DisplayName { get; init; } = string.Empty;

    public IReadOnlyList<PersonEvent> Events { get; init; } = Array.Empty<PersonEvent>();
    public IReadOnlyList<PersonNote> Notes { get; init; } = Array.Empty<PersonNote>();

    public bool WhatsAppOnlyInWeb { get; init; } = true;
}

public sealed class PersonTimelineService : IPersonTimelineService
{
    /// <summary>
    /// Called once per operation; the context it returns is disposed at the end of that method.
    /// </summary>
    private readonly Func<VelrorixDbContext> _dbFactory;

    public PersonTimelineService(Func<VelrorixDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<PersonTimeline> LoadAsync(string address, CancellationToken cancellationToken = default)
    {
        // MailAddresses.Normalize is used only when RemoteContentPolicy.NormalizeAddress returns
        // null; the result is the value every comparison and note lookup below uses.
        var canonical = RemoteContentPolicy.NormalizeAddress(address) ?? MailAddresses.Normalize(address);
        await using var db = _dbFactory();

        // Only the channel filter runs in the database, because Involves parses address lists in
        // memory. Thread is included because the title and AccountId are read from it.
        var rows = await db.Messages.AsNoTracking().Include(m => m.Thread)
            .Where(m => m.Channel == "email" || m.Channel == "teams")
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Keeps up to 800 involving rows, ordered newest first by SentAt.
        var recent = rows.Where(m => Involves(m, canonical)).OrderByDescending(m => m.SentAt).Take(800).ToList();

        var events = new List<PersonEvent>();
        string display = string.Empty;
        foreach (var message in recent)
        {
            if (!Involves(message, canonical))
            {
                continue;
            }

            // The name comes from the newest message the contact sent that has a non-blank
            // FromDisplay. Older messages cannot overwrite it, because display is no longer empty.
            if (display.Length == 0 && !string.IsNullOrWhiteSpace(message.FromDisplay)
                && string.Equals(RemoteContentPolicy.NormalizeAddress(message.FromAddress), canonical, StringComparison.Ordinal))
            {
                display = message.FromDisplay;
            }

            var kind = message.Channel == "teams" ? "teams" : "mail";
            // Teams rows always use the thread title. Mail uses its own subject and falls back to
            // the thread title when the subject is blank.
            var title = message.Channel == "teams"
                ? message.Thread.SubjectOrTitle
                : (string.IsNullOrWhiteSpace(message.Subject) ? message.Thread.SubjectOrTitle : message.Subject);

            events.Add(new PersonEvent(
                message.SentAt,
                kind,
                title,
                FirstLine(AiPromptBuilderBody(message)),
                message.ThreadId,
                message.Thread.AccountId));

            // Caps the timeline at the 80 newest events, even though up to 800 rows were selected.
            if (events.Count >= 80)
            {
                break;
            }
        }

        // Notes match the canonical address exactly and are sorted newest first in memory.
        var notes = await db.PersonNotes.AsNoTracking()
            .Where(n => n.Address == canonical)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        return new PersonTimeline
        {
            Address = canonical,
            DisplayName = display,
            Events = events,
            Notes = notes.OrderByDescending(n => n.CreatedAt).ToList(),
            WhatsAppOnlyInWeb = true,
        };
    }

    public async Task AddNoteAsync(string address, string text, CancellationToken cancellationToken = default)
    {
        var canonical = RemoteContentPolicy.NormalizeAddress(address) ?? MailAddresses.Normalize(address);
        // Null text becomes empty. A blank note, or an address that normalizes to empty, returns
        // without opening a context.
        var body = (text ?? string.Empty).Trim();
        if (canonical.Length == 0 || body.Length == 0)
        {
            return;
        }

        await using var db = _dbFactory();
        db.PersonNotes.Add(new PersonNote { Address = canonical, Text = body });
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        AppLog.Info("E-Mail", "Notiz zu " + canonical + " gespeichert.");
    }

    public async Task DeleteNoteAsync(Guid noteId, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // Deletes directly in the database without loading the row; an unknown id deletes nothing.
        await db.PersonNotes.Where(n => n.Id == noteId)
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    private static bool Involves(MessageEntity message, string canonical)
    {
        // An empty canonical address never matches any message.
        if (canonical.Length == 0)
        {
            return false;
        }

        // Teams rows only carry the author; any row from them involves the contact.
        if (message.Channel == "teams")
        {
            return string.Equals(RemoteContentPolicy.NormalizeAddress(message.FromAddress), canonical, StringComparison.Ordinal);
        }

        if (string.Equals(RemoteContentPolicy.NormalizeAddress(message.FromAddress), canonical, StringComparison.Ordinal))
        {
            return true;
        }

        // For mail, the contact counts when they are the sender or appear in To or Cc.
        return ContainsAddress(message.ToAddresses, canonical) || ContainsAddress(message.CcAddresses, canonical);
    }

    private static bool ContainsAddress(string list, string canonical)
    {
        if (string.IsNullOrWhiteSpace(list))
        {
            return false;
        }

        return list.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(part => string.Equals(RemoteContentPolicy.NormalizeAddress(part), canonical, StringComparison.Ordinal));
    }

    private static string AiPromptBuilderBody(MessageEntity message)
    {
        // The plain-text body is preferred; the HTML body is converted only when the text is
        // blank.
        var text = message.BodyText ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        if (!string.IsNullOrWhiteSpace(message.BodyHtml))
        {
            return EmailHtml.ToPlainText(message.BodyHtml);
        }

        return string.Empty;
    }

    private static string FirstLine(string text)
    {
        // CR and LF become spaces, so the body collapses to one line. A 500-character body is then
        // cut to its first 160 characters.
        var line = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return line.Length <= 160 ? line : line[..160];
    }
}
