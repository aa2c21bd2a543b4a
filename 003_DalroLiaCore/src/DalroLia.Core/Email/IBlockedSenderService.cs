/*
 * Contract for the blocked-sender list: listing, blocking an address with an optional display
 * name, unblocking by address, and a yes/no check per address.
 */
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Gesperrte Absender.</summary>
public interface IBlockedSenderService
{
    Task<IReadOnlyList<BlockedSender>> ListAsync(CancellationToken cancellationToken = default);

    Task<BlockedSender> BlockAsync(string address, string? displayName, CancellationToken cancellationToken = default);

    Task UnblockAsync(string address, CancellationToken cancellationToken = default);

    Task<bool> IsBlockedAsync(string address, CancellationToken cancellationToken = default);
}
