namespace DalroLia.Core.Entities;

/// <summary>What an <see cref="AutomationRule"/> does with a matching mail.</summary>
public enum AutomationAction
{
    /// <summary>
    /// Values follow declaration order. AutoReply (0) is the Action of a rule that never had one
    /// set.
    /// </summary>
    AutoReply,
    Forward,
    MarkRead,
    Flag,
    Archive,
    Trash,
    AiDraft,
    FileInvoice,
    ContactForm,
}
