namespace DalroLia.Core.Entities;

/// <summary>Kind of mail account.</summary>
public enum AccountProvider
{
    /// <summary>
    /// Declaration order fixes the values 0, 1 and 2. Imap is the default.
    /// </summary>
    Imap,
    Gmail,
    Ms365,
}
