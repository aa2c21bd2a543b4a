using System;

namespace DalroLia.Core.Entities;

/// <summary>One connected mail account (IMAP/SMTP, Gmail or Microsoft 365).</summary>
public sealed class Account
{
    /// <summary>
    /// A fresh id is assigned on construction.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public AccountProvider Provider { get; set; }
    /// <summary>Mail address (or provider id) of the account.</summary>
    public string AddressOrId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>Key of the stored credentials in the secret store.</summary>
    public string SecretRef { get; set; } = string.Empty;
    public string? AutoBcc { get; set; }
    public string? SignatureText { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Nullable; null means no sync time is recorded.
    /// </summary>
    public DateTimeOffset? LastSyncAt { get; set; }
}
