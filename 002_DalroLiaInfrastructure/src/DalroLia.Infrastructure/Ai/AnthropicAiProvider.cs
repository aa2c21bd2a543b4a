/*
 * Turns a suggestion request into a single Anthropic Messages call and returns the first non-blank
 * text block as the suggested reply. The constructor sets up the passed HttpClient once, with base
 * address, JSON accept, key and API-version headers, so SuggestAsync only posts to a relative
 * path. SuggestAsync builds the prompt with AiPromptBuilder and sends it with a fixed system
 * instruction and a 1024-token cap. It throws InvalidOperationException on a non-success status, a
 * null body or a reply without text. The private nested classes only map the JSON field names.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using DalroLia.Core.Ai;

namespace DalroLia.Infrastructure.Ai;

/// <summary>
/// KI-Antwort-Provider auf Basis der Anthropic-Messages-API (<c>POST /v1/messages</c>). Der <see cref="HttpClient"/>
/// wird übergeben, Basis-Adresse und Header setzt der Provider selbst; der API-Key wird als <c>x-api-key</c> gesetzt.
/// Der Auswahl-Kontext wird über <see cref="AiPromptBuilder"/> zu einem Prompt verdichtet; geantwortet wird als reiner
/// Text (ohne Struktur-Schema).
/// </summary>
public sealed class AnthropicAiProvider : IAiProvider
{
    private readonly HttpClient _http;
    private readonly string _apiKey;
    private readonly string _model;

    public AnthropicAiProvider(HttpClient httpClient, string apiKey, string? model = null)
    {
        _http = httpClient;
        _apiKey = apiKey;
        // A null, empty or whitespace model name falls back to the built-in default model.
        _model = string.IsNullOrWhiteSpace(model) ? "claude-sonnet-4-5" : model;
        _http.BaseAddress = new Uri("https://api.anthropic.com/");
        _http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        // Each header is removed before it is added, so a client that already carries it ends up
        // with one value, not two.
        _http.DefaultRequestHeaders.Remove("x-api-key");
        _http.DefaultRequestHeaders.Add("x-api-key", _apiKey);
        _http.DefaultRequestHeaders.Remove("anthropic-version");
        _http.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
    }

    public AiProviderKind Kind => AiProviderKind.Anthropic;

    public string DisplayName => "Anthropic (Claude)";

    public async Task<AiSuggestResult> SuggestAsync(AiSuggestRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var prompt = AiPromptBuilder.BuildUserPrompt(request);
        var body = new MessagesRequest
        {
            Model = _model,
            MaxTokens = 1024,
            System = "Du bist ein Assistent für E-Mail-Antwortvorschläge. Antworte nur mit dem Nachrichtentext.",
            Messages = new List<MessagesItem> { new() { Role = "user", Content = prompt } },
        };
        // The relative path resolves against the BaseAddress set in the constructor, giving the
        // messages endpoint under the API root.
        using var response = await _http.PostAsJsonAsync("v1/messages", body, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that the error path can quote it.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The message carries the numeric status and at most 240 characters of the body, cut
            // by Truncate.
            throw new InvalidOperationException($"Anthropic-API {(int)response.StatusCode}: {Truncate(raw, 240)}");
        }
        var parsed = JsonSerializer.Deserialize<MessagesResponse>(raw)
            ?? throw new InvalidOperationException("Leere Anthropic-Antwort.");
        // Blocks of other types are skipped, matching "text" case-insensitively. The first text
        // block with non-whitespace content wins. A null content list, or no such block, ends in
        // the exception.
        var text = parsed.Content?
            .Where(c => string.Equals(c.Type, "text", StringComparison.OrdinalIgnoreCase))
            .Select(c => c.Text)
            .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)) ?? throw new InvalidOperationException("Keine Text-Antwort von Anthropic.");
        // The response's model name is preferred, with the configured one as fallback. PromptHash
        // is taken from the same prompt string that was sent.
        return new AiSuggestResult
        {
            Provider = "anthropic",
            Model = parsed.Model ?? _model,
            SuggestedText = text.Trim(),
            PromptHash = AiPromptBuilder.HashPrompt(prompt),
            IsDemo = false,
        };
    }

    /// <summary>
    /// For example, a 300-character body becomes its first 240 characters plus "…", while a body of
    /// 240 or fewer characters is returned unchanged.
    /// </summary>
    private static string Truncate(string value, int max)
        => value.Length > max ? value[..max] + "…" : value;

    private sealed class MessagesRequest
    {
        [JsonPropertyName("model")] public string Model { get; set; } = string.Empty;
        [JsonPropertyName("max_tokens")] public int MaxTokens { get; set; }
        [JsonPropertyName("system")] public string System { get; set; } = string.Empty;
        [JsonPropertyName("messages")] public List<MessagesItem> Messages { get; set; } = new();
    }

    private sealed class MessagesItem
    {
        [JsonPropertyName("role")] public string Role { get; set; } = string.Empty;
        [JsonPropertyName("content")] public string Content { get; set; } = string.Empty;
    }

    private sealed class MessagesResponse
    {
        [JsonPropertyName("model")] public string? Model { get; set; }
        [JsonPropertyName("content")] public List<ContentBlock>? Content { get; set; }
    }

    private sealed class ContentBlock
    {
        [JsonPropertyName("type")] public string? Type { get; set; }
        [JsonPropertyName("text")] public string? Text { get; set; }
    }
}
