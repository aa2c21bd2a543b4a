namespace DalroLia.Core.Entities;

/// <summary>Whether a message came in or was sent by us. Stored as INTEGER; incoming is 0.</summary>
public enum MessageDirection
{
    /// <summary>
    /// Renumbering would change the meaning of rows already stored.
    /// </summary>
    In = 0,
    Out = 1,
}
