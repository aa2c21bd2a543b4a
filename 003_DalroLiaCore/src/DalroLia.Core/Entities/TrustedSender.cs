using System;

namespace DalroLia.Core.Entities;

/// <summary>
/// An explicitly trusted sender or domain for inline image loading (local setting):
/// email domain (normalized, no "@"), Teams
/// tenant id, or Teams AAD user id (stable within a tenant).
/// </summary>
public sealed class TrustedSender
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Normalized value, empty until set. A domain carries no "@"; Kind says how the value is read.
    /// </summary>
    public string Value { get; set; } = string.Empty;
    public TrustedSenderKind Kind { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
