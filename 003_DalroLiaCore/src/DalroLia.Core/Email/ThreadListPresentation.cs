/*
 * Turns where a thread sits on the server into what the mail list shows. ResolveListPresentation
 * picks a folder kind from the provider folder code, the server folder name and newsletter
 * signals. From that kind it derives filter keys and a display label for both the current folder
 * and the origin. The other static helpers stand alone: quick-tag labels, a one-line body preview,
 * recognition of provider system-folder names and a domain check on senders. None of them keep
 * state between calls.
 */
namespace DalroLia.Core.Email;

/// <summary>Ordnerart einer Listenzeile (aus der Serverablage des Threads).</summary>
public enum MailListFolderKind
{
    Inbox,
    Sent,
    Archive,
    Spam,
    Trash,
    Newsletter,
    Custom,
}

/// <summary>Kurzes Ordner-Etikett einer Listenzeile.</summary>
public enum MailQuickTag
{
    Inbox,
    Sent,
    Archive,
    Spam,
    Trash,
    Draft,
}

public static class MailTagPresentation
{
    public static string QuickTagFor(MailQuickTag tag) => tag switch
    {
        MailQuickTag.Sent => "Gesendet",
        MailQuickTag.Archive => "Archiv",
        MailQuickTag.Spam => "Spam",
        MailQuickTag.Trash => "Papierkorb",
        MailQuickTag.Draft => "Entwurf",
        _ => "Posteingang",
    };
}

/// <summary>Wo eine Konversation in der Liste steht und woher sie kam.</summary>
public sealed class RawPresentation
{
    public MailListFolderKind FolderKind { get; init; }
    public string? FolderFilterKey { get; init; }
    public string FolderDisplayLabel { get; init; } = string.Empty;
    public MailListFolderKind OriginKind { get; init; }
    public string? OriginFolderFilterKey { get; init; }
    public string? PreferredOutboundFolderKey { get; init; }
}

/// <summary>Leitet die Ordnerdarstellung einer Listenzeile aus der Serverablage ab.</summary>
public static class EmailServerMailboxPresenter
{
    /// <param name="providerFolder">0 Posteingang, 1 Gesendet, 2 Archiv, 3 Spam, 4 Papierkorb.</param>
    public static RawPresentation ResolveListPresentation(
        string? firstParticipant,
        byte providerFolder,
        string? serverFolderFullName,
        string labels,
        bool isNewsletter,
        string? listUnsubscribeHeader,
        string? listUnsubscribePostHeader,
        bool serverHadOutbound)
    {
        // A thread counts as custom only when the provider code is 0 and it sits in a named server
        // folder that is not the inbox, so codes above 4 never become custom.
        var custom = providerFolder == 0
            && !string.IsNullOrWhiteSpace(serverFolderFullName)
            && !MailFolderMapping.IsInbox(serverFolderFullName);
        // Order matters: provider codes 1 to 4 win over everything, and a custom folder wins over
        // newsletter signals. The unsubscribe headers are parsed only when isNewsletter is false.
        // Example: code 0 in a non-inbox folder "Projects" gives Custom even for a newsletter.
        var kind = providerFolder switch
        {
            1 => MailListFolderKind.Sent,
            2 => MailListFolderKind.Archive,
            3 => MailListFolderKind.Spam,
            4 => MailListFolderKind.Trash,
            _ when custom => MailListFolderKind.Custom,
            _ when isNewsletter || ListUnsubscribeParser.Parse(listUnsubscribeHeader, listUnsubscribePostHeader).HasUnsubscribe
                => MailListFolderKind.Newsletter,
            _ => MailListFolderKind.Inbox,
        };
        // The spam key comes from the folder mapping for the junk role, using the server folder
        // name or "Junk" when none is known; the Inbox key stays null.
        var key = FilterKeyFor(kind, serverFolderFullName);
        // Only an Inbox row with outbound mail is reported as coming from Sent. Example: code 0,
        // no folder name and serverHadOutbound true give kind Inbox with key null, but origin Sent
        // with origin key "sent".
        var origin = serverHadOutbound && kind == MailListFolderKind.Inbox ? MailListFolderKind.Sent : kind;
        return new RawPresentation
        {
            FolderKind = kind,
            FolderFilterKey = key,
            FolderDisplayLabel = DisplayLabelFor(kind, serverFolderFullName),
            OriginKind = origin,
            OriginFolderFilterKey = FilterKeyFor(origin, serverFolderFullName),
            PreferredOutboundFolderKey = serverHadOutbound ? "sent" : null,
        };
    }

    /// <summary>
    /// Custom folders are titled from "imap:" plus the server name, while the Inbox has no filter
    /// key and so is titled from the fallback "inbox".
    /// </summary>
    public static string DisplayLabelFor(MailListFolderKind kind, string? serverFolderFullName) =>
        kind == MailListFolderKind.Custom && !string.IsNullOrWhiteSpace(serverFolderFullName)
            ? InboxFolderPlacement.DisplayTitle("imap:" + serverFolderFullName)
            : InboxFolderPlacement.DisplayTitle(FilterKeyFor(kind, serverFolderFullName) ?? "inbox");

    /// <summary>Der Ordnerschlüssel der Ordnersicht; <c>null</c> für den Posteingang (Platzierung nach Inhalt).</summary>
    private static string? FilterKeyFor(MailListFolderKind kind, string? serverFolderFullName) => kind switch
    {
        MailListFolderKind.Sent => "sent",
        MailListFolderKind.Archive => "archive",
        MailListFolderKind.Trash => "trash",
        MailListFolderKind.Newsletter => "newsletter",
        MailListFolderKind.Spam => MailFolderMapping.FolderKeyFor(MailFolderRole.Junk, serverFolderFullName ?? "Junk"),
        MailListFolderKind.Custom => "imap:" + serverFolderFullName,
        _ => null,
    };
}

/// <summary>Einzeilige Vorschau aus dem Mailinhalt.</summary>
public static class EmailSnippetBuilder
{
    /// <param name="source">So viele Zeichen des Inhalts fließen höchstens in die Vorschau ein.</param>
    public static string BuildFromBody(string? text, string? html, int source)
    {
        var body = !string.IsNullOrWhiteSpace(text) && !EmailHtml.LooksLikeCssLeak(text)
            ? text
            : EmailHtml.ToPlainText(html);
        // Cutting happens before whitespace is collapsed, so the limit counts raw characters and
        // the preview can come out shorter. Example: source 5 with "a  b\nc" keeps "a  b\n" and
        // yields "a b". A negative source makes the slice throw.
        if (body.Length > source)
        {
            body = body[..source];
        }

        // A null separator splits on any whitespace, so line breaks and runs of spaces become
        // single spaces.
        return string.Join(' ', body.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}

/// <summary>Systemordner der Konten nach den Namen der Anbieter.</summary>
public static class AccountSystemFolderResolver
{
    /// <summary>Gmail führt den Posteingang unter dem festen Namen „INBOX“.</summary>
    public static bool IsGmailInboxFullName(string fullName) =>
        string.Equals(fullName.Trim(), "INBOX", StringComparison.OrdinalIgnoreCase);

    /// <summary>Rolle eines Microsoft-365-Standardordners nach Well-known-Name oder (deutschem/englischem) Anzeigenamen.</summary>
    public static MailFolderRole? Ms365WellKnownRoleFor(string? name) =>
        name?.Trim().ToLowerInvariant() switch
        {
            "inbox" or "posteingang" => MailFolderRole.Inbox,
            "sentitems" or "sent items" or "gesendete elemente" => MailFolderRole.Sent,
            "drafts" or "entwürfe" => MailFolderRole.Drafts,
            "deleteditems" or "deleted items" or "gelöschte elemente" => MailFolderRole.Trash,
            "archive" or "archiv" => MailFolderRole.Archive,
            "junkemail" or "junk email" or "junk-e-mail" => MailFolderRole.Junk,
            _ => null,
        };
}

/// <summary>Erkennt Absender aus dem eigenen Velrorix-Postfach.</summary>
public static class DalroLiaEmailIdentityFilter
{
    /// <summary>Stammt der Absender (Anzeige oder Adresse) aus der eigenen Velrorix-Domain?</summary>
    public static bool MatchesPrimaryVelrorixMailbox(string from)
    {
        // When the sender does not parse as an address, the raw string is searched instead; the
        // last '@' splits off the domain, and text without '@' never matches.
        var address = MailAddresses.TryParse(from, out var parsed) ? parsed.Address : from;
        var at = address.LastIndexOf('@');
        if (at < 0)
        {
            return false;
        }

        // TrimEnd('>') strips the bracket left over from a raw "Name <user@host>" form. The domain
        // matches when it equals the fixed label, starts with it plus a dot, or ends with a dot
        // plus it. Example with label L: "mail.L" and "L.org" match, "xL.org" does not.
        var domain = address[(at + 1)..].Trim().TrimEnd('>').ToLowerInvariant();
        return domain == "velrorix" || domain.StartsWith("velrorix.", StringComparison.Ordinal)
            || domain.EndsWith(".velrorix", StringComparison.Ordinal);
    }
}
