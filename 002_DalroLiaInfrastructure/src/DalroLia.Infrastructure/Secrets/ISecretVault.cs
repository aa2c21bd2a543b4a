namespace DalroLia.Infrastructure.Secrets;

/// <summary>Geheimnisse (Passwörter, API-Schlüssel, Token-Caches) je Schlüssel, geschützt abgelegt.</summary>
public interface ISecretVault
{
    Task SaveAsync(string key, string plaintext, CancellationToken cancellationToken = default);

    /// <summary>
    /// A null result means no value is stored under this key.
    /// </summary>
    Task<string?> TryGetAsync(string key, CancellationToken cancellationToken = default);

    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
