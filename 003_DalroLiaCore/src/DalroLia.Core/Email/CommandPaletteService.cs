/*
 * Builds the command palette list from one fresh database context: email and Teams messages are
 * loaded into memory, reduced to one row per thread, then joined with book titles, settings
 * entries and a WhatsApp row.
 */
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Books;
using DalroLia.Core.Data;

namespace DalroLia.Core.Email;

public sealed class CommandPaletteService(Func<VelrorixDbContext> dbFactory) : ICommandPaletteService
{
    private readonly Func<VelrorixDbContext> _dbFactory = dbFactory;

    public async Task<IReadOnlyList<PaletteItem>> LoadAsync(CancellationToken cancellationToken = default)
    {
        // Each call creates and disposes its own context from the factory.
        await using var db = _dbFactory();

        var mailCandidates = await db.Messages.AsNoTracking()
            .Where(m => m.Channel == "email")
            .Select(m => new
            {
                m.ThreadId,
                m.Thread!.AccountId,
                m.Subject,
                m.Thread.SubjectOrTitle,
                m.FromDisplay,
                m.FromAddress,
                m.SentAt,
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Sorting newest-first before grouping makes First() the latest message of each thread, so
        // Take(300) keeps the 300 most recently active threads; a blank subject falls back to the
        // thread title.
        var mail = mailCandidates
            .OrderByDescending(m => m.SentAt)
            .GroupBy(m => m.ThreadId)
            .Select(g => g.First())
            .Take(300)
            .Select(m => (m.AccountId, m.ThreadId,
                Title: string.IsNullOrWhiteSpace(m.Subject) ? m.SubjectOrTitle : m.Subject,
                Meta: string.IsNullOrWhiteSpace(m.FromDisplay)
                    ? m.FromAddress
                    : $"{m.FromDisplay} {m.FromAddress}"));

        var threads = await db.Threads.AsNoTracking()
            .Where(t => t.Channel == "teams")
            .Select(t => new { t.Id, t.SubjectOrTitle })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var teamMessages = await db.Messages.AsNoTracking()
            .Where(m => m.Channel == "teams")
            .Select(m => new { m.ThreadId, m.FromDisplay, m.BodyText, m.SentAt })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var teams = threads.Select(t =>
        {
            // Scans every Teams message once per thread, so the cost grows with threads times
            // messages.
            var latest = teamMessages.Where(m => m.ThreadId == t.Id).OrderByDescending(m => m.SentAt).FirstOrDefault();
            var body = latest is null ? "" : $"{latest.FromDisplay} {latest.BodyText}";
            // The preview is cut to 180 characters, and a thread with no messages gets an empty
            // preview.
            return (t.Id, t.SubjectOrTitle, body.Length <= 180 ? body : body[..180]);
        });

        var books = LocalBookTitles.Read(null);
        // Rows appear as mail, Teams, books, settings, then WhatsApp last.
        return CommandPalette.MailItems(mail).Concat(CommandPalette.TeamsItems(teams)).Concat(CommandPalette.BookItems(books)).Concat(CommandPalette.Settings).Append(CommandPalette.WhatsAppRow).ToList();
    }
}
