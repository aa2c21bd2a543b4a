namespace DalroLia.Core.Email;

/// <summary>Wie ein Konto sich am Server anmeldet.</summary>
public enum EmailCredentialKind
{
    /// <summary>Keine echten Zugangsdaten: das Konto zeigt Demo-Daten.</summary>
    Demo,

    /// <summary>Benutzername und Passwort für IMAP/SMTP.</summary>
    ImapPassword,

    /// <summary>OAuth eingerichtet, aber noch nicht angemeldet (außer bei Microsoft: Demo-Daten).</summary>
    OAuthPending,

    /// <summary>OAuth-Anmeldung (Microsoft über MSAL, Gmail über ein Zugriffstoken).</summary>
    OAuth,
}

/// <summary>Die Anmeldeart, die die Kontomaske anbietet.</summary>
public enum EmailAuthMode
{
    Password,
    MicrosoftOAuth,
}
