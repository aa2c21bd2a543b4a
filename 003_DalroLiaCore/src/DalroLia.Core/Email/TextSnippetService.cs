/*
 * Stores text snippets that are looked up by a token, and lists and deletes them. Each call
 * creates its own database context from the factory and disposes it when the call ends. SaveAsync
 * validates and normalizes the token and body, and rejects a token that a different snippet
 * already uses. It then inserts the snippet, or copies its fields onto the stored row with the
 * same Id. ListAsync sorts in memory, and DeleteAsync deletes by Id inside the database.
 */
using System.CodeDom.Compiler;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Verwaltet Textbausteine, die über ein Kürzel eingefügt werden.</summary>
public sealed class TextSnippetService : ITextSnippetService
{
    private readonly Func<VelrorixDbContext> _dbFactory;

    public TextSnippetService(Func<VelrorixDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<IReadOnlyList<TextSnippet>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var rows = await db.TextSnippets.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        // The sort runs in memory after loading, so the order does not depend on the database
        // collation; "/abc" comes before "/Bcd".
        return rows.OrderBy(s => s.Token, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<TextSnippet> SaveAsync(TextSnippet snippet, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snippet);

        // The normalized token replaces the input further down, so the duplicate check and the
        // stored value both use the normalized form.
        if (!SnippetExpander.TryNormalizeToken(snippet.Token, out var token))
        {
            throw new ArgumentException(
                "Das Kürzel muss mit / beginnen und darf nur Buchstaben, Ziffern, - und _ enthalten.",
                nameof(snippet));
        }

        if (string.IsNullOrWhiteSpace(snippet.Body))
        {
            throw new ArgumentException("Der Textbaustein braucht einen Text.", nameof(snippet));
        }

        snippet.Token = token;
        // Line endings are stored as "\n" only, so "a\r\nb" becomes "a\nb".
        snippet.Body = snippet.Body.Replace("\r\n", "\n", StringComparison.Ordinal);
        snippet.UpdatedAt = DateTimeOffset.UtcNow;

        await using var db = _dbFactory();

        // Leaving out the snippet's own Id lets an existing snippet be saved again under its
        // unchanged token without being treated as a duplicate.
        var duplicate = await db.TextSnippets
            .FirstOrDefaultAsync(s => s.Token == token && s.Id != snippet.Id, cancellationToken)
            .ConfigureAwait(false);
        if (duplicate is not null)
        {
            throw new InvalidOperationException($"Das Kürzel {token} gibt es schon.");
        }

        var tracked = await db.TextSnippets.FirstOrDefaultAsync(s => s.Id == snippet.Id, cancellationToken)
            .ConfigureAwait(false);

        if (tracked is null)
        {
            db.TextSnippets.Add(snippet);
        }
        else
        {
            tracked.Token = snippet.Token;
            tracked.Body = snippet.Body;
            tracked.UpdatedAt = snippet.UpdatedAt;
            // The caller's object is not attached; the tracked row is updated and returned
            // instead.
            snippet = tracked;
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        AppLog.Info("E-Mail", $"Textbaustein {token} gespeichert.");
        return snippet;
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // ExecuteDeleteAsync deletes without loading the row first; an unknown id deletes nothing
        // and does not throw.
        await db.TextSnippets.Where(s => s.Id == id).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }
}
