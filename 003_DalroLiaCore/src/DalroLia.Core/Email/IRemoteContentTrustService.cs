/*
 * Contract for decisions on loading remote content in messages. DecideAsync weighs a sender
 * address and a message key; AllowOnce is synchronous and keyed by message. Trusting an address or
 * domain returns a TrustedSender entry, which ListAsync lists and RemoveAsync removes by id.
 */
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Entscheidungen über das Nachladen externer Inhalte (vertraute Absender und Domains).</summary>
public interface IRemoteContentTrustService
{
    Task<RemoteContentDecision> DecideAsync(string senderAddress, string messageKey, CancellationToken cancellationToken = default);

    void AllowOnce(string messageKey);

    Task<TrustedSender> TrustAddressAsync(string address, CancellationToken cancellationToken = default);

    Task<TrustedSender> TrustDomainAsync(string domain, CancellationToken cancellationToken = default);

    /// <summary>
    /// The auto-load switch has its own getter and setter, separate from per-sender trust.
    /// </summary>
    Task<bool> IsAutoLoadEnabledAsync(CancellationToken cancellationToken = default);

    Task SetAutoLoadEnabledAsync(bool enabled, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TrustedSender>> ListAsync(CancellationToken cancellationToken = default);

    Task RemoveAsync(Guid id, CancellationToken cancellationToken = default);
}
