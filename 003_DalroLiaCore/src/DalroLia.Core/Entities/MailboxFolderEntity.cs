using System;

namespace DalroLia.Core.Entities;

/// <summary>
/// A discovered IMAP folder of an account:
/// refreshed by the folder sync and browsable like the own folders.
/// </summary>
public sealed class MailboxFolderEntity
{
    /// <summary>
    /// The local row id. The server-side identity is FullName.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Not nullable: every folder belongs to one account.
    /// </summary>
    public Guid AccountId { get; set; }

    /// <summary>Server name (with its real hierarchy separator).</summary>
    public string FullName { get; set; } = string.Empty;

    /// <summary>Human-readable (possibly translated) name for the list.</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// RFC 6154 special use (<c>SpecialUse</c>) or 0 — a discovered Junk folder
    /// becomes a protected report target (Nicht-Spam meldet hierhin).
    /// </summary>
    public int Role { get; set; }
}
