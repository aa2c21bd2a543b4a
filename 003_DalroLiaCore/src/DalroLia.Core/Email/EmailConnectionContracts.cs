namespace DalroLia.Core.Email;

/// <summary>Zugriffstoken für IMAP/SMTP per XOAUTH2 (Microsoft-Konten).</summary>
public interface IEmailOAuthTokenProvider
{
    Task<string> GetAccessTokenAsync(
        EmailAccountCredentials credentials, bool interactive, CancellationToken cancellationToken = default);
}

/// <summary>Prüft die Anmeldung an IMAP und SMTP, bevor ein Konto gespeichert wird.</summary>
public interface IEmailConnectionTester
{
    Task<EmailConnectionTestResult> TestAsync(
        EmailAccountCredentials credentials, CancellationToken cancellationToken = default);
}

/// <summary>Erkennt den Mail-Anbieter einer Domain (Microsoft 365, Google oder eigener Server).</summary>
public interface IMailDomainProbe
{
    Task<MailProviderKind> ProbeAsync(string domain, CancellationToken cancellationToken = default);
}
