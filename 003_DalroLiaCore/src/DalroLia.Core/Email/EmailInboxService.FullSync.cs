/*
 * Runs a full mail sync for one account. It loads the account, then either builds demo sample data
 * or fetches up to 50 recent messages over IMAP, depending on the stored credentials. It stores
 * the messages, then stamps the account's last sync time and its email sync cursor in one save.
 * Contact observations are recorded only after that save. Fetch failures other than cancellation
 * come back as an error result instead of an exception, leaving the sync time and cursor
 * unchanged.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

public sealed partial class EmailInboxService : IEmailInboxService
{
    public async Task<SyncResult> FullSyncAccountAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // A fresh context from the factory per call, disposed when the method returns.
        await using var db = _dbFactory();
        var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken).ConfigureAwait(false)
                      ?? throw new InvalidOperationException("Konto nicht gefunden.");

        // With no stored credentials, the account falls back to the Demo kind, so the sync still
        // produces sample data.
        var credentials = await _credentials.TryGetAsync(accountId, cancellationToken).ConfigureAwait(false)
                          ?? new EmailAccountCredentials { Kind = EmailCredentialKind.Demo };

        IReadOnlyList<FetchedEmailMessage> fetched;
        var observations = new List<ContactObservation>();
        string? mode = null;
        string? warning = null;

        if (UsesDemoData(credentials))
        {
            fetched = DemoEmailData.BuildSampleInbox(account.AddressOrId);
            mode = credentials.Kind == EmailCredentialKind.OAuthPending ? "oauth-pending-demo" : "demo";
            warning = credentials.Kind == EmailCredentialKind.OAuthPending
                ? "OAuth noch nicht abgeschlossen — Demo-Daten im Sync."
                : "Demo-Modus: Sync mit Beispieldaten ohne IMAP.";
        }
        else
        {
            try
            {
                fetched = await _syncTransport.FetchRecentAsync(
                    credentials,
                    account.AddressOrId,
                    maxMessages: 50,
                    cancellationToken).ConfigureAwait(false);
                // Both IMAP modes start with "imap", which the paging step below relies on.
                mode = EmailAuthPolicy.UsesMicrosoftOAuth(credentials) ? "imap-oauth" : "imap";
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return new SyncResult
                {
                    Mode = "error",
                    Error = ex.Message,
                    Warning = $"IMAP-Sync fehlgeschlagen: {ex.Message}"
                };
            }
        }

        // The observations list is passed in here and later handed to the contact index.
        var counts = await StoreFetchedAsync(
            db,
            account,
            fetched,
            cancellationToken,
            contacts: observations).ConfigureAwait(false);

        // Only real IMAP fetches raise the paging depth. For example, 50 fetched messages pass 50.
        if (mode.StartsWith("imap", StringComparison.Ordinal))
        {
            await RaisePagingDepthAsync(db, accountId, fetched.Count, null, cancellationToken).ConfigureAwait(false);
        }

        account.LastSyncAt = DateTimeOffset.UtcNow;
        var cursor = await db.SyncCursors
            .FirstOrDefaultAsync(c => c.AccountId == accountId && c.Channel == "email", cancellationToken)
            .ConfigureAwait(false);
        // The first sync creates the cursor and later syncs overwrite it; the watermark is a
        // round-trip "O" timestamp.
        if (cursor is null)
        {
            db.SyncCursors.Add(new SyncCursor
            {
                AccountId = accountId,
                Channel = "email",
                CursorOrWatermark = DateTimeOffset.UtcNow.ToString("O"),
                UpdatedAt = DateTimeOffset.UtcNow
            });
        }
        else
        {
            cursor.CursorOrWatermark = DateTimeOffset.UtcNow.ToString("O");
            cursor.UpdatedAt = DateTimeOffset.UtcNow;
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Contacts are recorded through a separate context from the factory, only after the main
        // save has succeeded.
        await ContactIndex.RecordAsync(_dbFactory, observations, cancellationToken).ConfigureAwait(false);

        return new SyncResult
        {
            ThreadsTouched = counts.ServerTotal,
            MessagesAdded = counts.Imported,
            Mode = mode,
            Warning = warning
        };
    }
}
