using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>What the manual account form collects for a new mailbox account.</summary>
public sealed class EmailAccountDraft
{
    public string DisplayName { get; set; } = string.Empty;
    public string EmailAddress { get; set; } = string.Empty;
    public AccountProvider Provider { get; set; } = AccountProvider.Imap;
    /// <summary>
    /// 993 is the standard port for IMAP over implicit TLS.
    /// </summary>
    public int ImapPort { get; set; } = 993;
    /// <summary>
    /// 587 is the standard SMTP submission port, used with STARTTLS.
    /// </summary>
    public int SmtpPort { get; set; } = 587;
    /// <summary>Optional "ungelesenKopie" address saved as the account default Bcc.</summary>
    public string? AutoBcc { get; set; }

    /// <summary>
    /// Password login unless the form switches to an OAuth kind; the OAuth fields only matter then.
    /// </summary>
    public EmailCredentialKind CredentialKind { get; set; } = EmailCredentialKind.ImapPassword;
    public string? ImapHost { get; set; }
    public string? SmtpHost { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? OAuthClientId { get; set; }
    public string? OAuthTenant { get; set; }
}

/// <summary>What <see cref="IEmailCredentialStore"/> keeps for one account; never shown back in full.</summary>
public sealed class EmailAccountCredentials
{
    public EmailCredentialKind Kind { get; set; }
    public string? Username { get; set; }   // mail login; usually the email address
    public string? Password { get; set; }   // password / app-password
    public string? ImapHost { get; set; }
    public int ImapPort { get; set; } = 993;
    /// <summary>
    /// The defaults pair implicit TLS with port 993 and STARTTLS with port 587; a changed port may
    /// need the matching flag changed too.
    /// </summary>
    public bool ImapUseSsl { get; set; } = true;
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; } = 587;
    public bool SmtpUseStartTls { get; set; } = true;
    // OAuth2 (Microsoft 365 / Gmail)
    public string? OAuthClientId { get; set; }
    public string? OAuthTenant { get; set; }
    /// <summary>
    /// Access and refresh tokens are stored alongside the rest so OAuth accounts can reconnect
    /// without a new sign-in.
    /// </summary>
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }

    /// <summary>Anmeldename für Server und Microsoft-Anmeldung (ohne Leerraum).</summary>
    public string Login => Username?.Trim() ?? string.Empty;
}
