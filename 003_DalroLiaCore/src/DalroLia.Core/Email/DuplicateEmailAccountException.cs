namespace DalroLia.Core.Email;

/// <summary>
/// Wird geworfen, wenn für ein Postfach ein zweites Konto angelegt werden soll,
/// obwohl es schon angelegt ist.
/// </summary>
public sealed class DuplicateEmailAccountException(Entities.Account existing)
    : System.InvalidOperationException($"Das Konto {existing.AddressOrId} ist bereits angelegt.")
{
    /// <summary>
    /// Id and address are captured at construction, so the caller can point to the existing
    /// account.
    /// </summary>
    public Guid ExistingAccountId { get; } = existing.Id;
    public string ExistingAddress { get; } = existing.AddressOrId;
}
