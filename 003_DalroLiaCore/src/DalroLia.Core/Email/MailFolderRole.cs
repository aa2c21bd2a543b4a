namespace DalroLia.Core.Email;

/// <summary>Die Rolle eines Server-Ordners (SPECIAL-USE bzw. Well-known-Name); als Zahl in <c>MailboxFolders.Role</c> gespeichert.</summary>
public enum MailFolderRole
{
    None,
    Inbox,
    Sent,
    Drafts,
    Trash,
    Archive,
    Junk,
    Custom,
}

/// <summary>Server-Flags einer Nachricht, die die App setzt oder entfernt.</summary>
[Flags]
public enum MailFlags
{
    Seen = 1,
    Flagged = 2,
}
