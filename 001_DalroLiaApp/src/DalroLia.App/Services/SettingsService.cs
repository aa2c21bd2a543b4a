using DalroLia.Core.Data;
using DalroLia.Core.Entities;
using DalroLia.Infrastructure.Secrets;
using Microsoft.EntityFrameworkCore;

namespace DalroLia.App.Services;

/// <summary>
/// App-Einstellungen: Klartextwerte in der Tabelle Settings, Geheimnisse (API-Schlüssel, Token) im
/// <see cref="ISecretVault"/> unter ihrem Schlüssel.
/// </summary>
public sealed class SettingsService
{
    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly ISecretVault _vault;

    public SettingsService(Func<VelrorixDbContext> dbFactory, ISecretVault vault)
    {
        _dbFactory = dbFactory;
        _vault = vault;
    }

    /// <summary>Klartextwert einer Einstellung; null, wenn sie nie gespeichert wurde.</summary>
    public async Task<string?> GetPlainAsync(string key, CancellationToken ct = default)
    {
        await using var db = _dbFactory();
        return await db.Settings.AsNoTracking()
            .Where(s => s.Key == key)
            .Select(s => s.ValueEncryptedOrPlain)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>Speichert einen Klartextwert (legt die Zeile an oder überschreibt sie).</summary>
    public async Task SavePlainAsync(string key, string value)
    {
        await using var db = _dbFactory();
        var existing = await db.Settings.FindAsync(key).ConfigureAwait(false);
        if (existing is null)
        {
            db.Settings.Add(new Setting { Key = key, ValueEncryptedOrPlain = value, UpdatedAt = DateTimeOffset.UtcNow });
        }
        else
        {
            existing.ValueEncryptedOrPlain = value;
            existing.UpdatedAt = DateTimeOffset.UtcNow;
        }

        await db.SaveChangesAsync().ConfigureAwait(false);
    }

    /// <summary>Entfernt eine Klartexteinstellung; fehlt sie, passiert nichts.</summary>
    public async Task DeletePlainAsync(string key)
    {
        await using var db = _dbFactory();
        await db.Settings.Where(s => s.Key == key).ExecuteDeleteAsync().ConfigureAwait(false);
    }

    /// <summary>True, wenn im Tresor ein nicht leeres Geheimnis unter diesem Schlüssel liegt.</summary>
    public async Task<bool> HasKeyAsync(string secretKey, CancellationToken ct = default) =>
        !string.IsNullOrWhiteSpace(await _vault.TryGetAsync(secretKey, ct).ConfigureAwait(false));

    /// <summary>Löscht ein Geheimnis aus dem Tresor.</summary>
    public Task DeleteSecretAsync(string key) => _vault.DeleteAsync(key);
}
