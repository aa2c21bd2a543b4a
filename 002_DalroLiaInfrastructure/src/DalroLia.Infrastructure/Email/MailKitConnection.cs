/*
 * Builds connected and authenticated MailKit IMAP and SMTP clients from stored account
 * credentials. Ports fall back to defaults when they are not positive, and the TLS mode is derived
 * from the port and the account's flags. Login uses XOAUTH2 when an access token is present and
 * the account qualifies; otherwise it uses the login and password. The connection tester calls
 * WithOAuthTokenAsync before connecting so that OAuth accounts carry a fresh token. Any failure
 * during connect or login disposes the client and is rethrown as a MailServerException with a
 * readable message, except cancellation, which passes through unchanged.
 */
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using DalroLia.Core.Email;

namespace DalroLia.Infrastructure.Email;

/// <summary>
/// Baut angemeldete IMAP- und SMTP-Verbindungen aus den Kontodaten: Host, Port und Verschlüsselung des Kontos,
/// Passwort oder XOAUTH2-Token. Fehler kommen als <see cref="MailServerException"/> mit lesbarer Meldung.
/// </summary>
public static class MailKitConnection
{
    /// <summary>
    /// 60 seconds, used as MailKit's per-operation timeout in milliseconds.
    /// </summary>
    private const int TimeoutMs = 60_000;

    /// <summary>
    /// Zero or a negative port falls back to the implicit-TLS IMAP port 993.
    /// </summary>
    public static int EffectiveImapPort(int port) => port > 0 ? port : 993;

    /// <summary>
    /// Zero or a negative port falls back to the submission port 587.
    /// </summary>
    public static int EffectiveSmtpPort(int port) => port > 0 ? port : 587;

    /// <summary>Microsoft-OAuth-Konten bekommen ein frisches Zugriffstoken; alle anderen bleiben, wie sie sind.</summary>
    public static async Task<EmailAccountCredentials> WithOAuthTokenAsync(
        EmailAccountCredentials credentials, IEmailOAuthTokenProvider? tokens, bool allowInteractive,
        CancellationToken cancellationToken)
    {
        // Without a token provider, even Microsoft OAuth accounts keep the token they already
        // carry.
        if (tokens is null || !EmailAuthPolicy.UsesMicrosoftOAuth(credentials))
        {
            return credentials;
        }

        var token = await tokens.GetAccessTokenAsync(credentials, allowInteractive, cancellationToken).ConfigureAwait(false);
        // Builds a copy instead of changing the caller's object. Only the listed properties are
        // copied, and AccessToken is replaced. A property added to EmailAccountCredentials is lost
        // here unless it is also added to this list.
        return new EmailAccountCredentials
        {
            Kind = credentials.Kind,
            Username = credentials.Username,
            Password = credentials.Password,
            ImapHost = credentials.ImapHost,
            ImapPort = credentials.ImapPort,
            ImapUseSsl = credentials.ImapUseSsl,
            SmtpHost = credentials.SmtpHost,
            SmtpPort = credentials.SmtpPort,
            SmtpUseStartTls = credentials.SmtpUseStartTls,
            OAuthClientId = credentials.OAuthClientId,
            OAuthTenant = credentials.OAuthTenant,
            AccessToken = token,
            RefreshToken = credentials.RefreshToken,
        };
    }

    public static async Task<ImapClient> ConnectImapAsync(
        EmailAccountCredentials credentials, CancellationToken cancellationToken)
    {
        var host = RequireHost(credentials.ImapHost, "IMAP");
        var port = EffectiveImapPort(credentials.ImapPort);
        // With SSL on, port 143 uses STARTTLS and any other port uses implicit TLS; for example,
        // 993 gives SslOnConnect. With SSL off, TLS is used only if the server offers it.
        var options = credentials.ImapUseSsl
            ? (port == 143 ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect)
            : SecureSocketOptions.StartTlsWhenAvailable;
        var client = new ImapClient { Timeout = TimeoutMs };
        await ConnectAndAuthenticateAsync(client, "IMAP", host, port, options, credentials, cancellationToken)
            .ConfigureAwait(false);
        return client;
    }

    public static async Task<SmtpClient> ConnectSmtpAsync(
        EmailAccountCredentials credentials, CancellationToken cancellationToken)
    {
        var host = RequireHost(credentials.SmtpHost, "SMTP");
        var port = EffectiveSmtpPort(credentials.SmtpPort);
        // Port 465 always uses implicit TLS whatever the flag says. Otherwise the flag chooses
        // between required STARTTLS and STARTTLS only when offered; for example, 587 with the flag
        // set gives StartTls.
        var options = port == 465 ? SecureSocketOptions.SslOnConnect
            : credentials.SmtpUseStartTls ? SecureSocketOptions.StartTls
            : SecureSocketOptions.StartTlsWhenAvailable;
        var client = new SmtpClient { Timeout = TimeoutMs };
        await ConnectAndAuthenticateAsync(client, "SMTP", host, port, options, credentials, cancellationToken)
            .ConfigureAwait(false);
        return client;
    }

    private static async Task ConnectAndAuthenticateAsync(
        MailService client, string protocol, string host, int port, SecureSocketOptions options,
        EmailAccountCredentials credentials, CancellationToken cancellationToken)
    {
        try
        {
            await client.ConnectAsync(host, port, options, cancellationToken).ConfigureAwait(false);
            if (UsesToken(credentials))
            {
                await client.AuthenticateAsync(new SaslMechanismOAuth2(credentials.Login, credentials.AccessToken!),
                    cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await client.AuthenticateAsync(credentials.Login, credentials.Password ?? string.Empty, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // The client is disposed before rethrowing, so callers only ever receive fully
            // authenticated clients.
            client.Dispose();
            if (ex is OperationCanceledException)
            {
                throw;
            }

            throw new MailServerException(Describe(ex, protocol, host, port, credentials.Login), ex);
        }
    }

    /// <summary>
    /// A token is used only if it is non-blank and the account is either Microsoft OAuth by policy
    /// or of the OAuth kind. A token on any other account is ignored in favour of the password.
    /// </summary>
    private static bool UsesToken(EmailAccountCredentials credentials)
        => !string.IsNullOrWhiteSpace(credentials.AccessToken)
           && (EmailAuthPolicy.UsesMicrosoftOAuth(credentials) || credentials.Kind == EmailCredentialKind.OAuth);

    /// <summary>
    /// A blank host fails before any socket is opened. The host is trimmed.
    /// </summary>
    private static string RequireHost(string? host, string protocol)
        => string.IsNullOrWhiteSpace(host)
            ? throw new MailServerException($"{protocol}: Server fehlt — bitte unter Konto bearbeiten eintragen.")
            : host.Trim();

    /// <summary>
    /// The more specific exception types are matched first. Anything unrecognized gets the generic
    /// text with host, port and inner message.
    /// </summary>
    private static string Describe(Exception ex, string protocol, string host, int port, string login) => ex switch
    {
        AuthenticationException => $"{protocol}: Anmeldung als {login} abgelehnt — Benutzername oder Passwort prüfen.",
        SslHandshakeException => $"{protocol}: Verschlüsselte Verbindung zu {host}:{port} gescheitert — {ex.Message}",
        SocketException or IOException or TimeoutException =>
            $"{protocol}: Server {host}:{port} nicht erreichbar — {ex.Message}",
        NotSupportedException => $"{protocol}: {host}:{port} bietet keine passende Anmeldung an — {ex.Message}",
        _ => $"{protocol}-Fehler bei {host}:{port} — {ex.Message}",
    };
}
