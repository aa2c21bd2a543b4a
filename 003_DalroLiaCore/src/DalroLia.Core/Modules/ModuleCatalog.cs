/*
 * Decides which optional modules are active by combining a stored enabled flag with a
 * configuration probe, and raises an event when the set of active modules changes. Status reads
 * ask the store first; a missing flag falls back to the probe's default, and if that is also
 * missing or fails, the module counts as enabled. SetEnabledAsync writes the flag, then
 * RefreshAsync recomputes every status and compares the active set with the previous one. The
 * store keeps each flag as a settings row holding "1" or "0".
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;

namespace DalroLia.Core.Modules;

/// <summary>Fasst den aktuellen Aktivierungsstatus zusammen.</summary>
public sealed record ModuleStatus(OptionalModule Module, bool IsEnabled, bool IsConfigured)
{
    public bool IsActive => IsEnabled && IsConfigured;
}

/// <summary>Aktivierung von Zusatzfunktionen: Enabled-Flag gegen Konfiguration prüfen.</summary>
public sealed class ModuleActivationService : IModuleActivationService
{
    private readonly IModuleConfigurationProbe _probe;
    private readonly IModuleEnabledStore _store;
    /// <summary>
    /// One slot, so concurrent refreshes cannot interleave their read, compare and write of
    /// _lastActive.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set of modules found active by the previous refresh; null until the first refresh.
    /// </summary>
    private HashSet<OptionalModule>? _lastActive;

    public ModuleActivationService(IModuleConfigurationProbe probe, IModuleEnabledStore store)
    {
        _probe = probe;
        _store = store;
    }

    public event Action<IReadOnlyList<ModuleStatus>>? ActiveModulesChanged;

    public async Task<IReadOnlyList<ModuleStatus>> GetStatusesAsync(CancellationToken cancellationToken = default)
    {
        var result = new List<ModuleStatus>(OptionalModules.All.Count);
        foreach (var module in OptionalModules.All)
        {
            var enabled = await _store.GetEnabledAsync(module, cancellationToken).ConfigureAwait(false);
            var configured = false;
            try
            {
                // The probe's default is consulted only when the store returned no flag. If the
                // probe throws, enabled may stay null and configured stays false, so the module is
                // reported enabled but inactive.
                enabled ??= await _probe.IsEnabledByDefaultAsync(module, cancellationToken).ConfigureAwait(false);
                configured = await _probe.IsConfiguredAsync(module, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                DalroLia.Core.Diagnostics.AppLog.Warning("Einstellungen", $"Modulstatus {module} konnte nicht geprüft werden: {ex.Message}");
            }

            // A flag that is still unknown counts as enabled.
            result.Add(new ModuleStatus(module, enabled ?? true, configured));
        }

        return result;
    }

    public async Task<bool> IsActiveAsync(OptionalModule module, CancellationToken cancellationToken = default)
    {
        var statuses = await GetStatusesAsync(cancellationToken).ConfigureAwait(false);
        // Recomputes the status of every module, so each call queries the store and probe for all
        // of them.
        return statuses.First(s => s.Module == module).IsActive;
    }

    public async Task SetEnabledAsync(OptionalModule module, bool enabled, CancellationToken cancellationToken = default)
    {
        await _store.SetEnabledAsync(module, enabled, cancellationToken).ConfigureAwait(false);
        DalroLia.Core.Diagnostics.AppLog.Info("Einstellungen", $"Modul {module} {(enabled ? "aktiviert" : "deaktiviert")}.");
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Feuert <see cref="ActiveModulesChanged"/>, wenn sich die Menge der aktiven Module geändert hat.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<ModuleStatus> statuses;
        bool changed;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            statuses = await GetStatusesAsync(cancellationToken).ConfigureAwait(false);
            var active = statuses.Where(s => s.IsActive).Select(s => s.Module).ToHashSet();
            // The first refresh always counts as a change, so subscribers receive an initial list.
            changed = _lastActive is null || !_lastActive.SetEquals(active);
            _lastActive = active;
        }
        finally
        {
            _gate.Release();
        }

        // The event fires after the semaphore is released, so a handler that calls RefreshAsync
        // again waits for no lock held by this call.
        if (changed)
        {
            ActiveModulesChanged?.Invoke(statuses);
        }
    }
}

/// <summary>Persistiertes Enabled-Flag als Setting <c>module.&lt;id&gt;.enabled</c> (Klartext 0/1).</summary>
public sealed class DbModuleEnabledStore : IModuleEnabledStore
{
    private readonly Func<Data.VelrorixDbContext> _dbFactory;

    public DbModuleEnabledStore(Func<Data.VelrorixDbContext> dbFactory) => _dbFactory = dbFactory;

    public async Task<bool?> GetEnabledAsync(OptionalModule module, CancellationToken cancellationToken = default)
    {
        var key = OptionalModules.SettingKey(module);
        await using var db = _dbFactory();
        var row = await db.Settings.AsNoTracking()
            .Where(s => s.Key == key)
            .Select(s => s.ValueEncryptedOrPlain)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // Only the exact strings "1" and "0" are recognised. A missing row (null) or any other
        // text, such as "true", gives null, which makes the caller fall back to the probe's
        // default.
        return row switch
        {
            "1" => true,
            "0" => false,
            _ => null
        };
    }

    public async Task SetEnabledAsync(OptionalModule module, bool enabled, CancellationToken cancellationToken = default)
    {
        var key = OptionalModules.SettingKey(module);
        var value = enabled ? "1" : "0";
        await using var db = _dbFactory();
        // Looks up the row by its primary key. A missing row is inserted, an existing one is
        // updated, and both are saved by the same SaveChangesAsync call.
        var existing = await db.Settings.FindAsync([key], cancellationToken).ConfigureAwait(false);
        if (existing is null)
        {
            db.Settings.Add(new Entities.Setting { Key = key, ValueEncryptedOrPlain = value, UpdatedAt = DateTimeOffset.UtcNow });
        }
        else
        {
            existing.ValueEncryptedOrPlain = value;
            existing.UpdatedAt = DateTimeOffset.UtcNow;
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
