/*
 * Chooses the AI provider for a request. The preferred provider name is read from the settings
 * table, and API keys are read from the secret vault. If the preference is unusable, it falls back
 * through a fixed order of keyed providers and ends at the demo provider. Each settings read opens
 * and disposes its own database context. Each provider built gets a new HttpClient from the
 * factory.
 */
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Ai;
using DalroLia.Core.Data;
using DalroLia.Infrastructure.Secrets;

namespace DalroLia.Infrastructure.Ai;

public sealed class AiProviderResolver : IAiProviderResolver
{
    private readonly ISecretVault _vault;
    /// <summary>
    /// Invoked once per setting read. Each lookup therefore gets a fresh context, which
    /// GetPlainAsync disposes when it finishes.
    /// </summary>
    private readonly Func<VelrorixDbContext> _dbFactory;
    /// <summary>
    /// Invoked once per created provider, so providers never share a client. The default factory
    /// builds a client with a 60-second timeout.
    /// </summary>
    private readonly Func<HttpClient> _httpFactory;

    public AiProviderResolver(
        ISecretVault vault,
        Func<VelrorixDbContext> dbFactory,
        Func<HttpClient>? httpFactory = null)
    {
        _vault = vault;
        _dbFactory = dbFactory;
        _httpFactory = httpFactory ?? (() => new HttpClient { Timeout = TimeSpan.FromSeconds(60) });
    }

    /// <summary>
    /// Demo is always present and first. Each other kind is added only when its vault key is
    /// non-blank, in the order Anthropic, Grok, OpenAiCompatible. Only the presence of a key is
    /// checked, not whether it works.
    /// </summary>
    public async Task<IReadOnlyList<AiProviderKind>> ListAvailableAsync(CancellationToken cancellationToken = default)
    {
        var list = new List<AiProviderKind> { AiProviderKind.Demo };

        if (!string.IsNullOrWhiteSpace(await _vault.TryGetAsync("ai.anthropic.api_key", cancellationToken)))
        {
            list.Add(AiProviderKind.Anthropic);
        }

        if (!string.IsNullOrWhiteSpace(await _vault.TryGetAsync("ai.xai.api_key", cancellationToken)))
        {
            list.Add(AiProviderKind.Grok);
        }

        if (!string.IsNullOrWhiteSpace(await _vault.TryGetAsync("ai.openai_compatible.api_key", cancellationToken)))
        {
            list.Add(AiProviderKind.OpenAiCompatible);
        }

        return list;
    }

    /// <summary>
    /// An explicit demo preference wins without reading the vault. Next comes a preferred kind that
    /// has a key, then the first keyed kind in fixed order, then demo. Example: the preference is
    /// "claude" and only the xAI key is stored, so Anthropic is unavailable and the loop returns
    /// Grok.
    /// </summary>
    public async Task<IAiProvider> ResolveAsync(CancellationToken cancellationToken = default)
    {
        var preferred = await GetPlainAsync("ai.preferred_provider", cancellationToken).ConfigureAwait(false);
        var preferredKind = ParseKind(preferred);

        if (preferredKind == AiProviderKind.Demo)
        {
            return new DemoAiProvider();
        }

        var available = await ListAvailableAsync(cancellationToken).ConfigureAwait(false);

        // A null preference, whether unset or unrecognised, skips this step and falls through to
        // the fixed order.
        if (preferredKind is { } kind && available.Contains(kind))
        {
            return await CreateAsync(kind, cancellationToken).ConfigureAwait(false);
        }

        foreach (var candidate in new[] { AiProviderKind.Anthropic, AiProviderKind.Grok, AiProviderKind.OpenAiCompatible })
        {
            if (available.Contains(candidate))
            {
                return await CreateAsync(candidate, cancellationToken).ConfigureAwait(false);
            }
        }

        return new DemoAiProvider();
    }

    /// <summary>
    /// Key, model and base URL are read at creation, so changed settings take effect on the next
    /// resolve. For Grok and the generic kind, a missing model or base URL falls back to a built-in
    /// default. The Anthropic model is passed as read and may be null.
    /// </summary>
    private async Task<DalroLia.Core.Ai.IAiProvider> CreateAsync(
        AiProviderKind kind,
        CancellationToken cancellationToken)
    {
        return kind switch
        {
            AiProviderKind.Anthropic => new AnthropicAiProvider(
                _httpFactory(),
                await _vault.TryGetAsync("ai.anthropic.api_key", cancellationToken).ConfigureAwait(false),
                await GetPlainAsync("ai.anthropic.model", cancellationToken).ConfigureAwait(false)),

            AiProviderKind.Grok => new OpenAiCompatibleAiProvider(
                _httpFactory(),
                await _vault.TryGetAsync("ai.xai.api_key", cancellationToken).ConfigureAwait(false),
                "https://api.x.ai/v1",
                await GetPlainAsync("ai.xai.model", cancellationToken).ConfigureAwait(false) ?? "grok-2-latest",
                AiProviderKind.Grok,
                "xAI (Grok)",
                "xai"),

            AiProviderKind.OpenAiCompatible => new OpenAiCompatibleAiProvider(
                _httpFactory(),
                await _vault.TryGetAsync("ai.openai_compatible.api_key", cancellationToken).ConfigureAwait(false),
                await GetPlainAsync("ai.openai_compatible.base_url", cancellationToken).ConfigureAwait(false)
                    ?? "https://api.openai.com/v1",
                await GetPlainAsync("ai.openai_compatible.model", cancellationToken).ConfigureAwait(false)
                    ?? "gpt-4o-mini",
                AiProviderKind.OpenAiCompatible,
                null,
                null),

            _ => new DemoAiProvider()
        };
    }

    /// <summary>
    /// Returns the stored column value exactly as saved, or null when no row has this key. The read
    /// is untracked because the row is never modified.
    /// </summary>
    private async Task<string?> GetPlainAsync(string key, CancellationToken cancellationToken)
    {
        await using var db = _dbFactory();
        var row = await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == key, cancellationToken)
            .ConfigureAwait(false);
        return row?.ValueEncryptedOrPlain;
    }

    /// <summary>
    /// Matching ignores case and surrounding whitespace and accepts aliases. For example, " XAI "
    /// becomes "xai" and maps to Grok. Unknown text yields null rather than Demo, so it counts as
    /// no preference.
    /// </summary>
    private static AiProviderKind? ParseKind(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim().ToLowerInvariant() switch
        {
            "demo" => AiProviderKind.Demo,
            "anthropic" or "claude" => AiProviderKind.Anthropic,
            "grok" or "xai" => AiProviderKind.Grok,
            "openai" or "openai_compatible" or "openai-compatible" => AiProviderKind.OpenAiCompatible,
            _ => null
        };
    }
}
