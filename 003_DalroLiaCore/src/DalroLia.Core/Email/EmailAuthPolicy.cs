/*
 * Static rules that decide whether a mail account is Microsoft-hosted and whether it signs in by
 * Microsoft OAuth or by password. Host checks compare a trimmed host, with a trailing dot dropped,
 * case-insensitively against a fixed list. Account checks combine that with the provider. The
 * class also holds the scopes, redirect URI, client id fallback and tenant defaults for OAuth
 * sign-in.
 */
using System.Linq;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Authentifizierungsregeln für IMAP/SMTP-Konten.</summary>
public static class EmailAuthPolicy
{
    public static readonly IReadOnlyList<string> MicrosoftMailScopes =
    [
        "https://outlook.office.com/IMAP.AccessAsUser.All",
        "https://outlook.office.com/SMTP.Send",
    ];

    public const string MicrosoftRedirectUri = "http://localhost";

    /// <summary>
    /// Returned by EffectiveClientId when no client id is configured.
    /// </summary>
    public const string DefaultMicrosoftClientId = "00000000-0000-0000-0000-000000000000";

    public const string DefaultTenant = "common";

    private static readonly string[] MicrosoftHosts =
    [
        "outlook.office365.com",
        "outlook.office.com",
        "smtp.office365.com",
        "smtp-mail.outlook.com",
        "imap-mail.outlook.com",
    ];

    private static readonly string[] ConsumerDomains =
    [
        "outlook.com",
        "hotmail.com",
        "live.com",
        "msn.com",
        "outlook.de",
        "hotmail.de",
        "live.de",
        "outlook.at",
        "live.at",
    ];

    /// <summary>
    /// Null or blank gives false. Surrounding spaces, letter case and one trailing dot do not
    /// affect the match.
    /// </summary>
    public static bool IsMicrosoftHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        var normalized = host.Trim().TrimEnd('.');
        return MicrosoftHosts.Any(m => string.Equals(normalized, m, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Ms365 counts regardless of hosts; for other providers either host is enough.
    /// </summary>
    public static bool IsMicrosoftAccount(AccountProvider provider, string? imapHost, string? smtpHost = null) =>
        provider == AccountProvider.Ms365
        || IsMicrosoftHost(imapHost)
        || IsMicrosoftHost(smtpHost);

    public static EmailAuthMode DefaultMode(
        AccountProvider provider,
        string? imapHost,
        string? smtpHost = null) =>
        IsMicrosoftAccount(provider, imapHost, smtpHost)
            ? EmailAuthMode.MicrosoftOAuth
            : EmailAuthMode.Password;

    /// <summary>
    /// Needs an OAuth kind and a Microsoft host; CurrentMode below reports OAuth for the kind
    /// alone.
    /// </summary>
    public static bool UsesMicrosoftOAuth(EmailAccountCredentials credentials)
    {
        var isOAuthKind = credentials.Kind
            is EmailCredentialKind.OAuthPending
            or EmailCredentialKind.OAuth;
        return isOAuthKind
            && (IsMicrosoftHost(credentials.ImapHost) || IsMicrosoftHost(credentials.SmtpHost));
    }

    /// <summary>
    /// True for password credentials pointed at a Microsoft IMAP or SMTP host.
    /// </summary>
    public static bool IsBlockedMicrosoftPassword(EmailAccountCredentials credentials) =>
        credentials.Kind == EmailCredentialKind.ImapPassword
        && (IsMicrosoftHost(credentials.ImapHost) || IsMicrosoftHost(credentials.SmtpHost));

    /// <summary>
    /// Null credentials count as Password.
    /// </summary>
    public static EmailAuthMode CurrentMode(EmailAccountCredentials? credentials) =>
        credentials?.Kind is EmailCredentialKind.OAuthPending or EmailCredentialKind.OAuth
            ? EmailAuthMode.MicrosoftOAuth
            : EmailAuthMode.Password;

    public static string EffectiveClientId(string? configuredClientId) =>
        string.IsNullOrWhiteSpace(configuredClientId)
            ? DefaultMicrosoftClientId
            : configuredClientId.Trim();

    /// <summary>Nie leerer Tenant: ohne Konfiguration gilt der Standard-Tenant.</summary>
    public static string ResolveTenant(string? configuredTenant, string? emailAddress)
    {
        if (!string.IsNullOrWhiteSpace(configuredTenant))
        {
            return configuredTenant.Trim();
        }

        return DefaultTenant;
    }

    /// <summary>
    /// The text after the last '@' decides. A null address, a missing '@' or a trailing '@' gives
    /// "organizations", and consumer domains give "consumers". Any other domain is returned
    /// lowercased, so "Sub.Domain" becomes "sub.domain".
    /// </summary>
    public static string DomainTenant(string emailAddress)
    {
        var at = emailAddress?.LastIndexOf('@') ?? -1;
        if (at < 0 || at == emailAddress!.Length - 1)
        {
            return "organizations";
        }

        var domain = emailAddress[(at + 1)..].Trim().ToLowerInvariant();
        return ConsumerDomains.Contains(domain, StringComparer.OrdinalIgnoreCase)
            || MailProviderDetection.IsMicrosoftConsumerDomain(domain)
            ? "consumers"
            : domain;
    }
}
