/*
 * Starts an unsubscribe for one stored message and keeps a record of it. The message and its
 * thread are loaded, and the List-Unsubscribe headers are parsed to choose a method and a target.
 * An attempt row is saved as Attempted, and the message and thread are flagged as newsletters
 * before any request is made. A one-click POST goes through the injected HTTP client and records
 * its outcome; for the HTTP GET and mailto methods the target is handed back for the caller to
 * open. Every call creates and disposes its own context from the factory.
 */
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>
/// RFC 8058: der One-Click-Unsubscribe-POST.
/// </summary>
public sealed class EmailUnsubscribeService(
    Func<VelrorixDbContext> dbFactory,
    IUnsubscribeHttpClient http) : IEmailUnsubscribeService
{
    /// <summary>
    /// Form body that RFC 8058 sets for the one-click POST request.
    /// </summary>
    public const string OneClickBody = "List-Unsubscribe=One-Click";

    public async Task<UnsubscribeResult> UnsubscribeAsync(
        Guid messageId,
        CancellationToken cancellationToken = default)
    {
        // Each call gets its own context, which is disposed when the method returns, so no tracked
        // state carries over between calls.
        await using var db = dbFactory();
        var message = await db.Messages
            .Include(m => m.Thread)
            .FirstOrDefaultAsync(m => m.Id == messageId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Nachricht nicht gefunden.");

        // Throws when neither the header nor a preferred method is found, before anything is
        // written to the database.
        var parsed = ListUnsubscribeParser.Parse(message.ListUnsubscribeHeader, message.ListUnsubscribePostHeader);
        if (!parsed.HasUnsubscribe || parsed.PreferredMethod is null)
        {
            throw new InvalidOperationException("Keine Abbestell-Header (List-Unsubscribe) vorhanden.");
        }

        var method = parsed.PreferredMethod.Value;
        // For each named method the matching URI is taken as present. Any other value tries the
        // HTTP URL first, then the mailto URI, and falls back to an empty string.
        string target = method switch
        {
            UnsubscribeMethod.OneClickPost => parsed.HttpUrl!,
            UnsubscribeMethod.HttpGet => parsed.HttpUrl!,
            UnsubscribeMethod.Mailto => parsed.MailtoUri!,
            _ => parsed.HttpUrl ?? parsed.MailtoUri ?? string.Empty
        };

        var attempt = new UnsubscribeAttempt
        {
            MessageId = message.Id,
            ThreadId = message.ThreadId,
            AccountId = message.Thread.AccountId,
            Method = method.ToString(),
            Status = UnsubscribeAttemptStatus.Attempted,
            TargetUri = target,
            Detail = "Gestartet",
            CreatedAt = DateTimeOffset.UtcNow
        };
        // The attempt and the newsletter flags are saved before the network call. The attempt then
        // has its Id and stays on record even if the request fails, and the newsletter flag is
        // kept whatever the outcome.
        db.UnsubscribeAttempts.Add(attempt);
        message.IsNewsletter = true;
        message.Thread.IsNewsletter = true;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            switch (method)
            {
                case UnsubscribeMethod.OneClickPost:
                    var (accepted, detail) = await http.PostOneClickAsync(target, cancellationToken)
                        .ConfigureAwait(false);
                    // A rejected one-click is stored as Failed, but the result still returns the
                    // target as LaunchUri so the user can finish in the browser.
                    attempt.Status = accepted ? UnsubscribeAttemptStatus.Succeeded : UnsubscribeAttemptStatus.Failed;
                    attempt.Detail = detail;
                    attempt.CompletedAt = DateTimeOffset.UtcNow;
                    await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                    return new UnsubscribeResult
                    {
                        Status = attempt.Status,
                        Method = method,
                        Message = accepted
                            ? "Erfolgreich abbestellt (One-Click)."
                            : $"One-Click abgelehnt ({detail}). Die Abbestell-Seite wird im Browser geöffnet.",
                        LaunchUri = accepted ? null : target,
                        AttemptId = attempt.Id
                    };

                case UnsubscribeMethod.HttpGet:
                    // The app cannot see the outcome of a browser or mail unsubscribe, so the
                    // status stays Attempted. CompletedAt only marks the handoff to the caller.
                    attempt.Status = UnsubscribeAttemptStatus.Attempted;
                    attempt.Detail = "HTTP-Abbestellen im Browser öffnen";
                    attempt.CompletedAt = DateTimeOffset.UtcNow;
                    await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                    return new UnsubscribeResult
                    {
                        Status = UnsubscribeAttemptStatus.Attempted,
                        Method = method,
                        Message = "Abbestellen-Link wird im Browser geöffnet.",
                        LaunchUri = target,
                        AttemptId = attempt.Id
                    };

                // Covers Mailto and any other method value.
                default:
                    attempt.Status = UnsubscribeAttemptStatus.Attempted;
                    attempt.Detail = "Mailto-Abbestellen öffnen";
                    attempt.CompletedAt = DateTimeOffset.UtcNow;
                    await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                    return new UnsubscribeResult
                    {
                        Status = UnsubscribeAttemptStatus.Attempted,
                        Method = method,
                        Message = "Abbestellen per E-Mail wird vorbereitet.",
                        LaunchUri = target,
                        AttemptId = attempt.Id
                    };
            }
        }
        catch (Exception ex)
        {
            // An exception from the POST or from an earlier save is stored on the attempt as
            // Failed with its message, and no LaunchUri is returned.
            attempt.Status = UnsubscribeAttemptStatus.Failed;
            attempt.Detail = ex.Message;
            attempt.CompletedAt = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new UnsubscribeResult
            {
                Status = UnsubscribeAttemptStatus.Failed,
                Method = method,
                Message = $"Abbestellen fehlgeschlagen: {ex.Message}",
                AttemptId = attempt.Id
            };
        }
    }

    public async Task<UnsubscribeAttempt?> GetLatestAttemptAsync(
        Guid messageId,
        CancellationToken cancellationToken = default)
    {
        await using var db = dbFactory();
        // Loads all attempts for the message without tracking. The newest is picked in memory;
        // null is returned when there are none.
        var attempts = await db.UnsubscribeAttempts
            .AsNoTracking()
            .Where(a => a.MessageId == messageId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return attempts.OrderByDescending(a => a.CreatedAt).FirstOrDefault();
    }
}
