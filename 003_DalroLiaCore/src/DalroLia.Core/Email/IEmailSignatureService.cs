namespace DalroLia.Core.Email;

/// <summary>Signaturen: global und je Konto.</summary>
public interface IEmailSignatureService
{
    Task<string?> GetGlobalAsync(CancellationToken cancellationToken = default);

    Task SetGlobalAsync(string? text, CancellationToken cancellationToken = default);

    Task<string?> GetAccountAsync(Guid accountId, CancellationToken cancellationToken = default);

    Task SetAccountAsync(Guid accountId, string? text, CancellationToken cancellationToken = default);

    /// <summary>Die Signatur, die für das Konto gilt (eigene, sonst die globale).</summary>
    Task<string?> ResolveForAccountAsync(Guid accountId, CancellationToken cancellationToken = default);
}
