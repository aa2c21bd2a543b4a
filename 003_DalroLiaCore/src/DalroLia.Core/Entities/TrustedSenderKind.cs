namespace DalroLia.Core.Entities;

/// <summary>What a <see cref="TrustedSender"/> value is.</summary>
public enum TrustedSenderKind
{
    /// <summary>
    /// Domain is the zero value, so an unset Kind reads as Domain.
    /// </summary>
    Domain,
    Address,
}
