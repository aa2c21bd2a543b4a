/*
 * Provides the Selleno Today dashboard: the connection is the normalized base address from plain
 * settings plus a token from the secret vault, the data comes from SellenoTodayClient, and each
 * successful fetch is written to a cache file. Current holds the last known state. PeekAsync fills
 * it from the cache without network access; RefreshAsync fetches and, when that fails, keeps the
 * previous or cached snapshot marked stale. StartBackground repeats RefreshAsync every 15 minutes.
 * Refreshes run one at a time behind a one-slot semaphore, and Updated fires after a refresh, a
 * successful save and a token removal.
 */
using System.Text.Json;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Selleno;
using DalroLia.Infrastructure.Secrets;
using DalroLia.Infrastructure.Selleno;

namespace DalroLia.App.Services;

/// <summary>
/// Selleno-Anbindung: Adresse (Einstellung <c>selleno.base_url</c>) und Token (Tresor <c>selleno.token</c>),
/// Abruf des Today-Stands mit <see cref="SellenoTodayClient"/>, letzter Stand als Datei für den Start ohne Netz,
/// und der Abruf im Hintergrund (nur die primäre Instanz).
/// </summary>
public sealed class SellenoSyncService
{
    /// <summary>
    /// Key of the plain setting; the token is read and written in the vault under TokenKey.
    /// </summary>
    public const string BaseUrlKey = "selleno.base_url";
    public const string TokenKey = "selleno.token";

    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    /// <summary>Der Today-Stand in snake_case, wie ihn die Schnittstelle liefert.</summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private readonly SettingsService _settings;
    private readonly ISecretVault _vault;
    private readonly SellenoTodayClient _client = new();
    /// <summary>
    /// Lets only one RefreshAsync run at a time, so background and manual refreshes do not
    /// interleave their fetches and writes to Current.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// 0 until StartBackground first runs, then 1; it is swapped atomically, so at most one
    /// background loop starts.
    /// </summary>
    private int _started;

    public SellenoSyncService(SettingsService settings, ISecretVault vault)
    {
        _settings = settings;
        _vault = vault;
    }

    /// <summary>Neuer Stand (abgerufen, gespeichert oder entfernt).</summary>
    public event EventHandler? Updated;

    /// <summary>Der zuletzt bekannte Stand.</summary>
    public SellenoDashboard Current { get; private set; } = new(false, false, null, null, null);

    private static string CachePath => Path.Combine(AppDataPaths.GetRoot(), "selleno", "today.json");

    /// <summary>Adresse (normalisiert, sonst die Standardadresse) und Token.</summary>
    public async Task<(string BaseUrl, string? Token)> GetConnectionAsync()
    {
        var stored = await _settings.GetPlainAsync(BaseUrlKey).ConfigureAwait(false);
        // An unset or invalid stored address falls back to DefaultBaseUrl; a blank token becomes
        // null, so callers only test for null.
        var baseUrl = SellenoLinks.TryNormalizeBase(stored, out var normalized, out _) ? normalized : SellenoLinks.DefaultBaseUrl;
        var token = await _vault.TryGetAsync(TokenKey).ConfigureAwait(false);
        return (baseUrl, string.IsNullOrWhiteSpace(token) ? null : token);
    }

    /// <summary>Was ohne Netz da ist: der gespeicherte letzte Stand.</summary>
    public async Task<SellenoDashboard> PeekAsync()
    {
        var (_, token) = await GetConnectionAsync().ConfigureAwait(false);
        if (token is null)
        {
            // Without a token, Current is reset to the disconnected state, even if it held data
            // before.
            return Current = new SellenoDashboard(false, false, null, null, null);
        }

        // The cache is read only while Current has no snapshot, so a fetched snapshot is never
        // replaced by older data. Cached data is flagged stale and keeps the time stored with it.
        if (Current.Snapshot is null && TryReadCache(out var snapshot, out var syncedAt))
        {
            Current = new SellenoDashboard(true, true, syncedAt, snapshot, null);
        }

        return Current;
    }

    /// <summary>Ruft den Today-Stand ab; scheitert das, bleibt der letzte Stand als veraltet stehen.</summary>
    public async Task<SellenoDashboard> RefreshAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var (baseUrl, token) = await GetConnectionAsync().ConfigureAwait(false);
            if (token is null)
            {
                Current = new SellenoDashboard(false, false, null, null, null);
            }
            else
            {
                var (snapshot, problem) = await FetchAsync(baseUrl, token).ConfigureAwait(false);
                if (snapshot is not null)
                {
                    // A successful fetch is marked fresh and stamped with the current time.
                    Current = new SellenoDashboard(true, false, DateTimeOffset.Now, snapshot, null);
                }
                else
                {
                    // On failure the old snapshot and its time stay. If there is none yet, the
                    // cache file is tried, and if that fails too, the snapshot stays null. In
                    // every case the state is flagged stale and carries the problem text.
                    var cached = Current.Snapshot is null && TryReadCache(out var held, out var heldAt)
                        ? (held, (DateTimeOffset?)heldAt)
                        : (Current.Snapshot, Current.SyncedAt);
                    Current = new SellenoDashboard(true, true, cached.Item2, cached.Item1, problem);
                }
            }
        }
        finally
        {
            _gate.Release();
        }

        // Raised after the semaphore has been released, outside the locked section.
        Updated?.Invoke(this, EventArgs.Empty);
        return Current;
    }

    /// <summary>Ruft den Stand in Abständen ab; weitere Aufrufe tun nichts.</summary>
    public void StartBackground()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            // do/while refreshes once right away and then after each 15-minute tick. A failed
            // refresh is logged and the loop carries on.
            using var timer = new PeriodicTimer(Interval);
            do
            {
                try
                {
                    await RefreshAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    AppLog.Warning("Selleno", "Selleno-Abruf im Hintergrund fehlgeschlagen: " + ex.Message);
                }
            }
            while (await timer.WaitForNextTickAsync().ConfigureAwait(false));
        });
    }

    /// <summary>Was die Einstellungen zeigen: Adresse, ob ein Token liegt, letzter Abruf.</summary>
    public async Task<SellenoSettingsView> LoadSettingsAsync()
    {
        var baseUrl = await _settings.GetPlainAsync(BaseUrlKey).ConfigureAwait(false);
        var hasToken = await _settings.HasKeyAsync(TokenKey).ConfigureAwait(false);
        // The live sync time counts only for a fresh fetched snapshot; otherwise the cache file's
        // time is used, or null if there is no readable cache.
        DateTimeOffset? lastSync = Current.Snapshot is not null && !Current.Stale ? Current.SyncedAt
            : TryReadCache(out _, out var syncedAt) ? syncedAt : null;
        // Without a token, no sync time is reported.
        return new SellenoSettingsView(baseUrl, hasToken, hasToken ? lastSync : null);
    }

    /// <summary>
    /// Prüft Adresse und Token mit einem echten Abruf und speichert beide nur, wenn er gelingt. Ein leeres
    /// Tokenfeld prüft den gespeicherten Token.
    /// </summary>
    public async Task<SellenoTokenSaveResult> TestAndSaveAsync(string? baseUrl, string? token)
    {
        // An address that TryNormalizeBase rejects ends the test before the vault is read.
        if (!SellenoLinks.TryNormalizeBase(baseUrl, out var normalized, out _))
        {
            return new SellenoTokenSaveResult(false, "Nur eine https-Adresse, zum Beispiel https://www.selleno.com.", null, null);
        }

        var stored = await _vault.TryGetAsync(TokenKey).ConfigureAwait(false);
        // ResolveAccessToken picks between the typed token and the stored one; null means there is
        // none to test.
        var access = SellenoLinks.ResolveAccessToken(token, stored);
        if (access is null)
        {
            return new SellenoTokenSaveResult(false, "Bitte einen Token eingeben.", null, null);
        }

        // Nothing is saved unless this real fetch succeeds, so a failed test leaves the previous
        // address and token in place.
        var (snapshot, problem) = await FetchAsync(normalized, access).ConfigureAwait(false);
        if (snapshot is null)
        {
            return new SellenoTokenSaveResult(false, problem, null, null);
        }

        await _settings.SavePlainAsync(BaseUrlKey, normalized).ConfigureAwait(false);
        await _vault.SaveAsync(TokenKey, access).ConfigureAwait(false);
        var syncedAt = DateTimeOffset.Now;
        Current = new SellenoDashboard(true, false, syncedAt, snapshot, null);
        AppLog.Success("Selleno", "Selleno verbunden.");
        Updated?.Invoke(this, EventArgs.Empty);
        return new SellenoTokenSaveResult(true, "Verbindung geprüft und gespeichert.", snapshot, syncedAt);
    }

    /// <summary>Entfernt den Token und den gespeicherten Stand.</summary>
    public async Task RemoveTokenAsync()
    {
        // The token and the cache file are both removed, so PeekAsync cannot bring the old data
        // back.
        await _settings.DeleteSecretAsync(TokenKey).ConfigureAwait(false);
        if (File.Exists(CachePath))
        {
            File.Delete(CachePath);
        }

        Current = new SellenoDashboard(false, false, null, null, null);
        AppLog.Info("Selleno", "Selleno-Token entfernt.");
        Updated?.Invoke(this, EventArgs.Empty);
    }

    private async Task<(SellenoTodaySnapshot? Snapshot, string? Problem)> FetchAsync(string baseUrl, string token)
    {
        var result = await _client.GetAsync(SellenoLinks.TodayUri(baseUrl, null), token).ConfigureAwait(false);
        if (!result.Ok || result.Body is null)
        {
            // A failed response or an empty body is logged and returned as problem text.
            var problem = SellenoHttpText.Format(result, token);
            AppLog.Warning("Selleno", problem);
            return (null, problem);
        }

        try
        {
            // A body that deserializes to null counts as unreadable. Only a body that deserializes
            // is cached, stamped with the time of the fetch.
            var snapshot = JsonSerializer.Deserialize<SellenoTodaySnapshot>(result.Body, Json)
                ?? throw new JsonException("leer");
            SellenoTodayCache.Write(CachePath, result.Body, DateTimeOffset.Now);
            return (snapshot, null);
        }
        catch (JsonException ex)
        {
            AppLog.Warning("Selleno", "Today-Antwort nicht lesbar: " + ex.Message);
            return (null, "Die Antwort ist kein lesbares Today-JSON.");
        }
    }

    /// <summary>
    /// Returns false when the cache is missing or unreadable or its JSON does not deserialize;
    /// syncedAt comes from the cache file itself.
    /// </summary>
    private static bool TryReadCache(out SellenoTodaySnapshot? snapshot, out DateTimeOffset syncedAt)
    {
        snapshot = null;
        if (!SellenoTodayCache.TryRead(CachePath, out var json, out syncedAt))
        {
            return false;
        }

        try
        {
            snapshot = JsonSerializer.Deserialize<SellenoTodaySnapshot>(json, Json);
            return snapshot is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
