/*
 * Keeps a per-service list of model ids, fetched from each AI service's model listing endpoint.
 * The list is stored as a JSON CacheEntry in the Settings table under "ai.models.cache." plus the
 * enum name. RefreshIfStaleAsync walks every ModelSource and skips services whose cache is younger
 * than MaxAge or that have no key in the vault. It calls RefreshAsync for the rest, which reads
 * the key, picks endpoint and auth headers, extracts ids with ParseModels and writes the cache.
 * Failures come back as ModelRefreshResult values, not exceptions, except for cancellation
 * requested through the caller's token. Each database or HTTP use takes a fresh instance from the
 * injected factories.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;

namespace DalroLia.Infrastructure.Ai;

/// <summary>Ergebnis einer Modell-Aktualisierung für <em>einen</em> Dienst (für die Einstellungen-Anzeige).</summary>
public sealed record ModelRefreshResult(ModelSource Source, bool Success, int Count, string? Error = null);

/// <summary>
/// Lädt die verfügbaren Modelle eines KI-Diensts von dessen <c>GET /models</c>-Endpunkt und legt sie (nach API-Schlüssel
/// je Dienst, nie vermischt) lokal ab (<see cref="Setting"/>, Präfix <c>ai.models.cache.*</c>).
/// Der API-Schlüssel bleibt im <see cref="Secrets.ISecretVault"/> und wird nie protokolliert.
/// </summary>
public sealed class ModelCatalogService
{
    /// <summary>Cache-Aufbewahrung: 24 Stunden.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    /// <summary>
    /// IsChatModel matches these as case-insensitive substrings anywhere in the id, so
    /// "whisper-large-v3" and any id containing "image" are both treated as non-chat.
    /// </summary>
    private static readonly string[] NonChatMarkers =
        { "whisper", "tts", "guard", "playai", "orpheus", "embed", "moderation", "dall-e", "image", "imagine",
          "audio", "realtime", "transcribe", "davinci", "babbage", "sora", "rerank" };

    private readonly Secrets.ISecretVault _vault;
    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly Func<HttpClient> _httpFactory;
    private readonly Func<DateTimeOffset> _now;

    public ModelCatalogService(
        Secrets.ISecretVault vault,
        Func<VelrorixDbContext> dbFactory,
        Func<HttpClient>? httpFactory = null,
        Func<DateTimeOffset>? now = null)
    {
        _vault = vault;
        _dbFactory = dbFactory;
        // The default factory creates a new client with a 15-second timeout for each refresh, and
        // RefreshAsync disposes it through its using declaration.
        _httpFactory = httpFactory ?? (() => new HttpClient { Timeout = TimeSpan.FromSeconds(15) });
        // The clock is injectable so cache age and FetchedAt can be controlled, e.g. in tests.
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Vault-Schlüssel des API-Schlüssels je Dienst (Secret-Trennung; niemals gemischt).</summary>
    public static string SecretKeyFor(ModelSource source) => source switch
    {
        ModelSource.Anthropic => "ai.anthropic.api_key",
        ModelSource.Xai => "ai.xai.api_key",
        ModelSource.OpenAiCompatible => "ai.openai_compatible.api_key",
        _ => "ai.groq.api_key",
    };

    /// <summary>Aktuell gecachte Modelle eines Diensts; niemals null – leere Liste, wenn nichts gecacht ist.</summary>
    public async Task<IReadOnlyList<string>> GetCachedAsync(ModelSource source, CancellationToken cancellationToken = default)
    {
        var cached = await ReadCacheAsync(source, cancellationToken).ConfigureAwait(false);
        // ReadCacheAsync yields null for a missing, blank or unparseable entry, which becomes an
        // empty list here.
        return cached?.Models ?? new List<string>();
    }

    /// <summary>Lädt für jeden konfigurierten Dienst erneut, dessen Cache älter als <see cref="MaxAge"/> ist. Fehler lokal gekapselt.</summary>
    public async Task<IReadOnlyList<ModelRefreshResult>> RefreshIfStaleAsync(CancellationToken cancellationToken = default)
    {
        var results = new List<ModelRefreshResult>();
        foreach (var source in Enum.GetValues<ModelSource>())
        {
            var cached = await ReadCacheAsync(source, cancellationToken).ConfigureAwait(false);
            // With MaxAge of 24 hours, a cache fetched 23 hours ago is skipped and one fetched 25
            // hours ago is refreshed. A missing or unreadable cache always counts as stale.
            if (cached is not null && _now() - cached.FetchedAt < MaxAge)
            {
                continue;
            }

            // A service without a stored key adds no entry to the results at all, unlike a direct
            // RefreshAsync call, which reports "Kein Key gespeichert."
            if (!await HasKeyAsync(source, cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            // Services are refreshed one after another, in enum order.
            results.Add(await RefreshAsync(source, cancellationToken).ConfigureAwait(false));
        }

        return results;
    }

    /// <summary>Ruft die Modellliste des Diensts ab und schreibt sie in den Cache.</summary>
    public async Task<ModelRefreshResult> RefreshAsync(ModelSource source, CancellationToken cancellationToken = default)
    {
        try
        {
            var key = await _vault.TryGetAsync(SecretKeyFor(source), cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(key))
            {
                return new ModelRefreshResult(source, false, 0, "Kein Key gespeichert.");
            }

            using var http = _httpFactory();
            using var request = new HttpRequestMessage(HttpMethod.Get, await EndpointAsync(source, cancellationToken).ConfigureAwait(false));
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // Anthropic takes the key in an x-api-key header plus a version header, and every
            // other service takes a Bearer token. In both cases the key is trimmed first.
            if (source == ModelSource.Anthropic)
            {
                request.Headers.Add("x-api-key", key.Trim());
                request.Headers.Add("anthropic-version", "2023-06-01");
            }
            else
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key.Trim());
            }

            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Only the status code is reported, and the response body is not passed on.
                return new ModelRefreshResult(source, false, 0, $"HTTP {(int)response.StatusCode}");
            }

            var models = ParseModels(source, body);
            // An empty list after filtering counts as failure, and the existing cache row is left
            // as it was.
            if (models.Count == 0)
            {
                return new ModelRefreshResult(source, false, 0, "Keine Modelle in der Antwort.");
            }

            await WriteCacheAsync(source, models, cancellationToken).ConfigureAwait(false);
            return new ModelRefreshResult(source, true, models.Count);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets an OperationCanceledException through only when the caller's token
            // is cancelled. A cancellation from something else, such as the client timeout, is
            // caught and reported like any other error, by the exception's type name only.
            return new ModelRefreshResult(source, false, 0, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Liest aus der JSON-Modell-Antwort die Modell-Kennungen (<c>data[].id</c>). Bei den nicht-Anthropic-Diensten
    /// werden bekannte Nicht-Chat-Modelle (whisper/tts/embedding/guard/image/…) ausgefiltert und die Liste sortiert;
    /// bei Groq stehen gpt-oss-Modelle vorn. Bei Anthropic wird die Liste so durchgelassen, wie sie von dessen API kommt.
    /// </summary>
    public static IReadOnlyList<string> ParseModels(ModelSource source, string json)
    {
        // Malformed JSON makes Parse throw; inside RefreshAsync that becomes a failed result named
        // after the exception.
        using var doc = JsonDocument.Parse(json);
        // A body without a "data" array yields an empty list, which RefreshAsync treats as
        // failure.
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        var models = new List<string>();
        foreach (var entry in data.EnumerateArray())
        {
            if (entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("id", out var idElement))
            {
                var id = idElement.GetString();
                // Null or empty ids are dropped and duplicates are removed by exact ordinal match.
                // The chat filter is skipped only for Anthropic.
                if (id is { Length: > 0 } && !models.Contains(id, StringComparer.Ordinal)
                    && (source == ModelSource.Anthropic || IsChatModel(id)))
                {
                    models.Add(id);
                }
            }
        }

        if (source != ModelSource.Anthropic)
        {
            // The sort ignores case.
            models.Sort(StringComparer.OrdinalIgnoreCase);
            if (source == ModelSource.Groq)
            {
                // OrderBy is stable, so alphabetical order holds within each group. For example,
                // ["gemma", "gpt-oss-120b", "llama"] becomes ["gpt-oss-120b", "gemma", "llama"].
                models = models.OrderBy(i => i.Contains("gpt-oss", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ToList();
            }
        }

        return models;
    }

    public static bool IsChatModel(string id) => !NonChatMarkers.Any(m => id.Contains(m, StringComparison.OrdinalIgnoreCase));

    /// <summary>Modell-Endpunkt eines Diensts; beim OpenAI-kompatiblen Dienst aus der hinterlegten Basis-Adresse abgeleitet.</summary>
    private async Task<Uri> EndpointAsync(ModelSource source, CancellationToken cancellationToken)
    {
        switch (source)
        {
            case ModelSource.Anthropic:
                // Mit großzügigem Limit, damit die Liste vollständig kommt.
                return new Uri("https://api.anthropic.com/v1/models?limit=1000");
            case ModelSource.Xai:
                return new Uri("https://api.x.ai/v1/models");
            case ModelSource.Groq:
                return new Uri("https://api.groq.com/openai/v1/models");
            default:
                // The OpenAI-compatible base comes from a plain setting, with a default when it is
                // blank. Trimming the slash and adding exactly one makes "models" append to the
                // last path segment instead of replacing it, so a base ending in /v1 resolves to
                // /v1/models.
                var baseUrl = await GetPlainAsync("ai.openai_compatible.base_url", cancellationToken).ConfigureAwait(false);
                var root = string.IsNullOrWhiteSpace(baseUrl) ? "https://api.openai.com/v1" : baseUrl.Trim().TrimEnd('/');
                return new Uri(new Uri(root + "/"), "models");
        }
    }

    private async Task<bool> HasKeyAsync(ModelSource source, CancellationToken cancellationToken)
    {
        var key = await _vault.TryGetAsync(SecretKeyFor(source), cancellationToken).ConfigureAwait(false);
        return !string.IsNullOrWhiteSpace(key);
    }

    private async Task<string?> GetPlainAsync(string key, CancellationToken cancellationToken)
    {
        await using var db = _dbFactory();
        // A read-only query with no change tracking. The stored value is returned as it is,
        // without decryption.
        var row = await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == key, cancellationToken).ConfigureAwait(false);
        return row?.ValueEncryptedOrPlain;
    }

    private async Task<CacheEntry?> ReadCacheAsync(ModelSource source, CancellationToken cancellationToken)
    {
        // The key uses the enum member name, e.g. "ai.models.cache.Groq".
        var json = await GetPlainAsync("ai.models.cache." + source, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<CacheEntry>(json);
        }
        catch (JsonException)
        {
            // A corrupt entry is treated like a missing one, so the next RefreshIfStaleAsync
            // fetches the list again.
            return null;
        }
    }

    private async Task WriteCacheAsync(ModelSource source, IReadOnlyList<string> models, CancellationToken cancellationToken)
    {
        var key = "ai.models.cache." + source;
        // FetchedAt is the timestamp RefreshIfStaleAsync later compares against MaxAge.
        var value = JsonSerializer.Serialize(new CacheEntry { FetchedAt = _now(), Models = models.ToList() });
        await using var db = _dbFactory();
        // Upsert: FindAsync looks the row up by its key value, and a new row is added only when
        // none exists.
        var row = await db.Settings.FindAsync(new object[] { key }, cancellationToken).ConfigureAwait(false);
        if (row is null)
        {
            db.Settings.Add(new Setting { Key = key, ValueEncryptedOrPlain = value, UpdatedAt = _now() });
        }
        else
        {
            row.ValueEncryptedOrPlain = value;
            row.UpdatedAt = _now();
        }

        // The insert or update is written with one SaveChangesAsync on this short-lived context,
        // which is disposed afterwards.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private sealed class CacheEntry
    {
        public DateTimeOffset FetchedAt { get; set; }
        public List<string> Models { get; set; } = new();
    }
}
