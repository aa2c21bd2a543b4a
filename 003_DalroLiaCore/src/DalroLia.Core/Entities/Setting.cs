using System;

namespace DalroLia.Core.Entities;

public sealed class Setting
{
    public string Key { get; set; } = string.Empty;
    /// <summary>Encrypted with Windows DPAPI when the value is a secret; plain otherwise.</summary>
    public string ValueEncryptedOrPlain { get; set; } = string.Empty;
    /// <summary>
    /// Set once at construction and not changed by this class when the value changes.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
