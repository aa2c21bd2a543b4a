namespace DalroLia.Core.Data;

/// <summary>How <see cref="DatabaseBootstrap.EnsureCreatedResilientAsync"/> got the local store ready.</summary>
public enum LocalStoreBootstrapResult
{
    /// <summary>The store opened (or was created) and passed the integrity check.</summary>
    Ok,
    /// <summary>The store failed the integrity check; it was moved aside and a fresh one made.</summary>
    RecoveredCorruptDatabase,
    /// <summary>Opening the store threw; it was moved aside and a fresh one made.</summary>
    RecoveredAfterException,
}
