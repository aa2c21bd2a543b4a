using System;

namespace DalroLia.Core.Entities;

/// <summary>A file attached to a cached message.</summary>
public sealed class Attachment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Not nullable: every attachment belongs to one message.
    /// </summary>
    public Guid MessageId { get; set; }
    public MessageEntity? Message { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string Mime { get; set; } = string.Empty;
    /// <summary>
    /// A long, so sizes beyond the int range fit.
    /// </summary>
    public long Size { get; set; }
    /// <summary>Local cache path, or a reference to fetch the part from the server.</summary>
    public string? LocalPathOrBlobRef { get; set; }
}
