namespace DalroLia.Core.Email;

/// <summary>Welcher Anbieter hinter einer Mail-Domain steht.</summary>
public enum MailProviderKind
{
    Unknown,
    Imap,
    Microsoft,
    Google,
}

/// <summary>Server-Voreinstellung eines großen Anbieters.</summary>
public sealed record MailServerPreset(string ImapHost, int ImapPort, string SmtpHost, int SmtpPort)
{
    public static readonly MailServerPreset Microsoft = new("outlook.office365.com", 993, "smtp.office365.com", 587);

    public static readonly MailServerPreset Gmail = new("imap.gmail.com", 993, "smtp.gmail.com", 587);
}

/// <summary>Anbieter-Erkennung aus der Adresse, ohne Netz: bekannte Domains von Microsoft und Google.</summary>
public static class MailProviderDetection
{
    private static readonly string[] GoogleDomains = ["gmail.com", "googlemail.com"];

    private static readonly string[] MicrosoftConsumerNames = ["outlook", "hotmail", "live", "msn", "windowslive", "passport"];

    /// <summary>Die Domain einer vollständig getippten Adresse (klein geschrieben), sonst <c>null</c>.</summary>
    public static string? Domain(string? address)
    {
        var value = address?.Trim() ?? string.Empty;
        var at = value.LastIndexOf('@');
        if (at <= 0)
        {
            return null;
        }

        var domain = value[(at + 1)..].Trim().TrimEnd('.').ToLowerInvariant();
        var labels = domain.Split('.');
        return labels.Length >= 2 && labels.All(l => l.Length > 0 && l.All(c => char.IsLetterOrDigit(c) || c == '-'))
               && labels[^1].Length >= 2
            ? domain
            : null;
    }

    public static MailProviderKind FromKnownDomain(string? address)
    {
        var domain = Domain(address);
        if (domain is null)
        {
            return MailProviderKind.Unknown;
        }

        if (GoogleDomains.Contains(domain))
        {
            return MailProviderKind.Google;
        }

        return IsMicrosoftConsumerDomain(domain) ? MailProviderKind.Microsoft : MailProviderKind.Unknown;
    }

    /// <summary>outlook.*, hotmail.*, live.*, msn.* usw. mit einer Länderendung („hotmail.co.uk“, „live.de“).</summary>
    public static bool IsMicrosoftConsumerDomain(string domain)
    {
        var labels = (domain ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant().Split('.');
        if (labels.Length is < 2 or > 3 || !MicrosoftConsumerNames.Contains(labels[0]))
        {
            return false;
        }

        // Nur die Endung darf folgen: „com“, „de“ oder „co.uk“, „com.br“.
        return labels.Skip(1).All(l => l.Length is >= 2 and <= 3 && l.All(char.IsLetter));
    }
}
