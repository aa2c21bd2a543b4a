namespace DalroLia.Core.Email;

/// <summary>
/// Welche Server-Ordner die App anlegen, umbenennen und löschen darf: der Posteingang und die
/// Sonderordner (Rolle oder üblicher Name) sind geschützt, neue Namen brauchen Inhalt und keine
/// Hierarchie- oder Platzhalterzeichen.
/// </summary>
public static class MailboxFolderPolicy
{
    private const int MaxNameLength = 200;
    private static readonly char[] ForbiddenNameChars = ['/', '\\', '*', '%', '"'];

    public static bool IsValidCreateName(string name)
    {
        var trimmed = name?.Trim() ?? string.Empty;
        return trimmed.Length > 0
               && trimmed.Length <= MaxNameLength
               && trimmed.IndexOfAny(ForbiddenNameChars) < 0
               && !trimmed.Any(char.IsControl)
               && !trimmed.StartsWith('.') && !trimmed.EndsWith('.')
               && !IsProtectedServerName(trimmed);
    }

    /// <summary>Ein Ordner mit Sonderrolle oder geschütztem Namen.</summary>
    public static bool IsProtected(MailFolderInfo folder)
        => folder.Role is not (MailFolderRole.None or MailFolderRole.Custom)
           || IsProtectedServerName(folder.FullName);

    /// <summary>Jeder Schlüssel außer „imap:…“ ist ein fester App-Ordner; ein Server-Ordner ist geschützt, wenn sein Name es ist.</summary>
    public static bool IsProtected(string folderKey)
        => !MailFolderMapping.IsServerFolderKey(folderKey) || IsProtectedServerName(folderKey["imap:".Length..]);

    /// <summary>Posteingang, Gmail-Systemordner und die üblichen Namen der Sonderordner.</summary>
    public static bool IsProtectedServerName(string fullName)
    {
        var trimmed = fullName?.Trim() ?? string.Empty;
        if (trimmed.Length == 0 || MailFolderMapping.IsInbox(trimmed)
            || trimmed.StartsWith("[Gmail]", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("[Google Mail]", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Courier/Cyrus führen die Sonderordner unter dem Posteingang („INBOX.Sent“, „INBOX/Trash“).
        var name = trimmed.Length > 6 && MailFolderMapping.IsInbox(trimmed[..5]) && trimmed[5] is '.' or '/'
            ? trimmed[6..]
            : trimmed;
        return MailFolderMapping.WellKnownNames.Values.Any(names =>
            names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)));
    }

    public static bool CanRename(string folderKey) => MailFolderMapping.IsServerFolderKey(folderKey) && !IsProtected(folderKey);

    public static bool CanDelete(string folderKey) => MailFolderMapping.IsServerFolderKey(folderKey) && !IsProtected(folderKey);
}
