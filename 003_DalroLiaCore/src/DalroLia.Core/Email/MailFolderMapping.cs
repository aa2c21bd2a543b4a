namespace DalroLia.Core.Email;

/// <summary>
/// Zuordnung zwischen Server-Ordnern (Rolle und voller Name) und den Ordner-Schlüsseln der App:
/// „inbox“, „sent“, „drafts“, „trash“, „archive“ für die Standardordner und „imap:&lt;voller Name&gt;“
/// für jeden anderen Server-Ordner.
/// </summary>
public static class MailFolderMapping
{
    private const string ServerPrefix = "imap:";

    /// <summary>Übliche Namen der Sonderordner (letzter Namensteil), für Server ohne SPECIAL-USE.</summary>
    internal static readonly IReadOnlyDictionary<MailFolderRole, string[]> WellKnownNames = new Dictionary<MailFolderRole, string[]>
    {
        [MailFolderRole.Sent] = ["Sent", "Sent Items", "Sent Messages", "Sent Mail", "Gesendet", "Gesendete Elemente", "Gesendete Objekte"],
        [MailFolderRole.Drafts] = ["Drafts", "Draft", "Entwürfe"],
        [MailFolderRole.Trash] = ["Trash", "Deleted Items", "Deleted Messages", "Bin", "Papierkorb", "Gelöschte Elemente", "Gelöschte Objekte"],
        [MailFolderRole.Archive] = ["Archive", "Archiv", "All Mail", "Alle Nachrichten"],
        [MailFolderRole.Junk] = ["Junk", "Junk E-mail", "Junk-E-Mail", "Junk Email", "Spam", "Bulk Mail"],
    };

    public static bool IsInbox(string? fullName)
        => string.Equals(fullName?.Trim(), "INBOX", StringComparison.OrdinalIgnoreCase);

    /// <summary>Schlüssel eines einzelnen Server-Ordners („imap:…“).</summary>
    public static bool IsServerFolderKey(string? folderKey)
        => folderKey is not null && folderKey.Length > ServerPrefix.Length
           && folderKey.StartsWith(ServerPrefix, StringComparison.Ordinal);

    /// <summary>Der letzte Teil eines vollen Ordnernamens (ohne Trennzeichen: der ganze Name).</summary>
    public static string DisplayName(string fullName, char separator)
    {
        var trimmed = fullName.TrimEnd(separator);
        var cut = trimmed.LastIndexOf(separator);
        var leaf = cut >= 0 ? trimmed[(cut + 1)..] : trimmed;
        return leaf.Length == 0 ? fullName : leaf;
    }

    /// <summary>
    /// Ordner-Schlüssel zu Rolle und vollem Namen: Standardrollen auf ihren festen Schlüssel, der Posteingang auch
    /// am Namen, sonst „imap:&lt;Name&gt;“; <c>null</c> ohne Rolle und Namen.
    /// </summary>
    public static string? FolderKeyFor(MailFolderRole role, string? fullName)
    {
        switch (role)
        {
            case MailFolderRole.Inbox: return "inbox";
            case MailFolderRole.Sent: return "sent";
            case MailFolderRole.Drafts: return "drafts";
            case MailFolderRole.Trash: return "trash";
            case MailFolderRole.Archive: return "archive";
        }

        if (string.IsNullOrWhiteSpace(fullName))
        {
            return null;
        }

        return IsInbox(fullName) ? "inbox" : ServerPrefix + fullName;
    }

    /// <summary>Ordner-Schlüssel eines Verschiebeziels; ein Ziel ohne Rolle und Namen ist der Posteingang.</summary>
    public static string FolderKeyFor(MailFolderTarget target)
        => FolderKeyFor(target.Role, target.FullName) ?? "inbox";

    /// <summary>
    /// Das Serverziel eines Ordner-Schlüssels. Ansichten ohne eigenen Server-Ordner (Newsletter, Markiert,
    /// Blockiert) liegen im Posteingang.
    /// </summary>
    public static MailFolderTarget TargetFor(string? folderKey)
    {
        if (IsServerFolderKey(folderKey))
        {
            var fullName = folderKey![ServerPrefix.Length..];
            return IsInbox(fullName) ? MailFolderTarget.Inbox : MailFolderTarget.Named(fullName);
        }

        return folderKey switch
        {
            "sent" => MailFolderTarget.Sent,
            "drafts" => new MailFolderTarget(MailFolderRole.Drafts),
            "trash" => MailFolderTarget.Trash,
            "archive" => MailFolderTarget.Archive,
            _ => MailFolderTarget.Inbox,
        };
    }

    /// <summary>Löschen ist nur im Papierkorb endgültig; sonst wandert die Mail dorthin.</summary>
    public static bool DeleteIsPermanent(string? folderKey) => folderKey == "trash";

    /// <summary>Der Ordner mit dieser Rolle: zuerst über SPECIAL-USE, sonst über die üblichen Namen.</summary>
    public static MailFolderInfo? Resolve(IReadOnlyList<MailFolderInfo> folders, MailFolderRole role)
    {
        var byRole = folders.FirstOrDefault(f => f.Role == role);
        if (byRole is not null || !WellKnownNames.TryGetValue(role, out var names))
        {
            return byRole;
        }

        foreach (var name in names)
        {
            var match = folders.FirstOrDefault(f => f.Role is MailFolderRole.None or MailFolderRole.Custom
                && (string.Equals(Leaf(f.FullName), name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(f.DisplayName, name, StringComparison.OrdinalIgnoreCase)));
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>Name, unter dem ein fehlender Sonderordner angelegt wird.</summary>
    public static string DefaultName(MailFolderRole role) => role switch
    {
        MailFolderRole.Trash => "Trash",
        MailFolderRole.Archive => "Archive",
        MailFolderRole.Sent => "Sent",
        MailFolderRole.Drafts => "Drafts",
        MailFolderRole.Junk => "Junk",
        _ => role.ToString(),
    };

    /// <summary>
    /// Lokaler Ordner-Schlüssel einer abgeglichenen Nachricht: aus der Rolle des Anbieters, sonst aus dem
    /// Ordnernamen (Posteingang, übliche Namen der Sonderordner, sonst „imap:…“).
    /// </summary>
    public static string ToV1Folder(string fullName, MailFolderRole? role)
        => (role is { } known ? FolderKeyFor(known, fullName) : null)
           ?? FolderKeyFor(RoleOfName(fullName), fullName)
           ?? "inbox";

    /// <summary>Rolle zu einem Ordner-Schlüssel; Schlüssel ohne Sonderrolle ergeben <paramref name="fallback"/>.</summary>
    public static MailFolderRole ToProviderRole(string folderKey, MailFolderRole fallback)
    {
        var role = IsServerFolderKey(folderKey)
            ? RoleOfName(folderKey[ServerPrefix.Length..])
            : folderKey switch
            {
                "inbox" => MailFolderRole.Inbox,
                "sent" => MailFolderRole.Sent,
                "drafts" => MailFolderRole.Drafts,
                "trash" => MailFolderRole.Trash,
                "archive" => MailFolderRole.Archive,
                _ => MailFolderRole.None,
            };
        return role is MailFolderRole.None or MailFolderRole.Custom ? fallback : role;
    }

    private static MailFolderRole RoleOfName(string? fullName)
    {
        if (IsInbox(fullName))
        {
            return MailFolderRole.Inbox;
        }

        var leaf = Leaf(fullName ?? string.Empty);
        foreach (var (role, names) in WellKnownNames)
        {
            if (names.Any(n => string.Equals(n, leaf, StringComparison.OrdinalIgnoreCase)))
            {
                return role;
            }
        }

        return MailFolderRole.Custom;
    }

    private static string Leaf(string fullName)
    {
        var cut = fullName.TrimEnd('/', '.').LastIndexOfAny(new[] { '/', '.' });
        return cut >= 0 ? fullName[(cut + 1)..] : fullName;
    }
}
