/*
 * Entity storing a per-account, per-channel sync position as an opaque string, plus the time it
 * was last updated.
 */
using System;

namespace DalroLia.Core.Entities;

public sealed class SyncCursor
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid AccountId { get; set; }
    public Account? Account { get; set; }
    public string Channel { get; set; } = string.Empty;
    public string CursorOrWatermark { get; set; } = string.Empty;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
