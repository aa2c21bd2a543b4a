/*
 * Checks account credentials end to end without storing anything. Demo accounts pass at once.
 * Other accounts get a fresh OAuth token where they qualify, then an IMAP login that opens the
 * inbox read-only and counts its messages, then an SMTP login. Any failure, except a cancellation
 * the caller requested, becomes a failed result carrying the exception message.
 */
using MailKit;
using DalroLia.Core.Email;

namespace DalroLia.Infrastructure.Email;

/// <summary>Verbindungstest vor dem Speichern: IMAP anmelden und den Posteingang öffnen, dann SMTP anmelden.</summary>
public sealed class MailKitEmailConnectionTester : IEmailConnectionTester
{
    private readonly IEmailOAuthTokenProvider? _tokens;

    /// <summary>
    /// Without a provider, OAuth accounts are tested with the token they already carry.
    /// </summary>
    public MailKitEmailConnectionTester(IEmailOAuthTokenProvider? tokens = null)
    {
        _tokens = tokens;
    }

    public async Task<EmailConnectionTestResult> TestAsync(
        EmailAccountCredentials credentials, CancellationToken cancellationToken = default)
    {
        if (MailKitEmailTransport.UsesDemo(credentials))
        {
            return new EmailConnectionTestResult
            {
                Ok = true, Mode = "demo", Summary = "Demo-Konto — keine Serververbindung nötig.",
            };
        }

        // The mode is decided from the original credentials before any network step, so a failed
        // result still reports it.
        var mode = EmailAuthPolicy.UsesMicrosoftOAuth(credentials) ? "oauth" : "password";
        try
        {
            // Passes true for interactive, so the token provider may prompt for sign-in.
            var effective = await MailKitConnection.WithOAuthTokenAsync(credentials, _tokens, true, cancellationToken)
                .ConfigureAwait(false);

            int count;
            using (var imap = await MailKitConnection.ConnectImapAsync(effective, cancellationToken).ConfigureAwait(false))
            {
                await imap.Inbox.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
                count = imap.Inbox.Count;
                // Disconnecting with quit set to true sends a logout before the using block
                // disposes the client.
                await imap.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
            }

            using (var smtp = await MailKitConnection.ConnectSmtpAsync(effective, cancellationToken).ConfigureAwait(false))
            {
                await smtp.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
            }

            return new EmailConnectionTestResult
            {
                Ok = true,
                Mode = mode,
                Summary = "Verbindung erfolgreich: IMAP und SMTP angemeldet.",
                Detail = $"IMAP {effective.ImapHost}:{MailKitConnection.EffectiveImapPort(effective.ImapPort)} — "
                         + $"Posteingang mit {count} Nachrichten; SMTP {effective.SmtpHost}:"
                         + MailKitConnection.EffectiveSmtpPort(effective.SmtpPort) + ".",
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // An OperationCanceledException is turned into a failed result only when the caller's
            // token was not cancelled. A requested cancellation propagates.
            return new EmailConnectionTestResult
            {
                Ok = false, Mode = mode, Summary = "Verbindungstest fehlgeschlagen.", Detail = ex.Message,
            };
        }
    }
}
