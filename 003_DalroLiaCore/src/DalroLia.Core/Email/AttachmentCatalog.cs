using System;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;

namespace DalroLia.Core.Email;

/// <summary>
/// Loads the attachment overview rows:
/// cached attachments joined with their message, newest first, bounded at
/// <see cref="MaxRows"/>. Email only — no server query.
/// </summary>
public static class AttachmentCatalog
{
    /// <summary>
    /// The cap is applied after filtering and sorting, so a name search still returns up to 500
    /// matches. Every email attachment row is loaded first.
    /// </summary>
    public const int MaxRows = 500;

    /// <summary>Email attachment rows, optionally filtered by file name, newest first.</summary>
    public static async Task<IReadOnlyList<CachedAttachmentRow>> ListAsync(
        VelrorixDbContext db, string? nameQuery, CancellationToken cancellationToken = default)
    {
        // Email attachments only, filtered on the joined message's channel.
        var rows = await db.Attachments.AsNoTracking()
            .Where(a => a.Message.Channel == "email")
            .Select(a => new CachedAttachmentRow
            {
                AttachmentId = a.Id,
                MessageId = a.MessageId,
                ThreadId = a.Message.ThreadId,
                FileName = a.FileName,
                Mime = a.Mime,
                Size = a.Size,
                LocalPath = a.LocalPathOrBlobRef,
                Subject = a.Message.Subject,
                FromDisplay = a.Message.FromDisplay,
                SentAt = a.Message.SentAt
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Optional name fragment (case-insensitive) — the header "Suche" field.
        var query = nameQuery?.Trim();
        IEnumerable<CachedAttachmentRow> filtered = rows;
        // A null, empty or whitespace-only query applies no filter.
        if (!string.IsNullOrEmpty(query))
        {
            // Matching runs in memory on the loaded rows, as an ordinal case-insensitive substring
            // match on FileName only.
            filtered = rows.Where(r =>
                r.FileName.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        // Newest message first. Attachments of the same message are ordered by file name, ignoring
        // case, so the order stays the same between calls.
        return filtered
            .OrderByDescending(r => r.SentAt)
            .ThenBy(r => r.FileName, StringComparer.OrdinalIgnoreCase)
            .Take(MaxRows)
            .ToList();
    }
}
