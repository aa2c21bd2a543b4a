/*
 * Produces one reply suggestion per call by sending a single chat-completions request. The user
 * prompt comes from AiPromptBuilder and is paired with a fixed system instruction. The body is
 * posted as JSON with a bearer key, and the first non-blank choice becomes an AiSuggestResult.
 * HTTP errors, an empty body and a missing text are all raised as InvalidOperationException.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using DalroLia.Core.Ai;

namespace DalroLia.Infrastructure.Ai;

/// <summary>
/// KI-Antwort-Provider über eine OpenAI-kompatible Chat-Completions-API (<c>POST {base}/chat/completions</c>),
/// etwa xAI (Grok) oder OpenAI selbst. Der API-Key geht als Bearer-Token mit.
/// </summary>
public sealed class OpenAiCompatibleAiProvider : IAiProvider
{
    private readonly HttpClient _http;
    private readonly string _apiKey;
    private readonly Uri _endpoint;
    private readonly string _model;
    private readonly string _providerId;

    public OpenAiCompatibleAiProvider(HttpClient httpClient, string? apiKey, string baseUrl, string model,
        AiProviderKind kind, string? displayName, string? providerId)
    {
        _http = httpClient;
        // A null key becomes an empty string, and the Authorization header is still sent.
        _apiKey = apiKey ?? string.Empty;
        _endpoint = new Uri(baseUrl.TrimEnd('/') + "/chat/completions");
        _model = model;
        Kind = kind;
        DisplayName = displayName ?? "OpenAI-kompatibel";
        _providerId = providerId ?? "openai_compatible";
    }

    public AiProviderKind Kind { get; }

    public string DisplayName { get; }

    public async Task<AiSuggestResult> SuggestAsync(AiSuggestRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var prompt = AiPromptBuilder.BuildUserPrompt(request);
        var body = new ChatRequest
        {
            Model = _model,
            Messages =
            [
                new() { Role = "system", Content = "Du bist ein Assistent für E-Mail-Antwortvorschläge. Antworte nur mit dem Nachrichtentext." },
                new() { Role = "user", Content = prompt },
            ],
        };
        using var message = new HttpRequestMessage(HttpMethod.Post, _endpoint) { Content = JsonContent.Create(body) };
        // The header is set on each request message, so the shared HttpClient's default headers
        // stay untouched.
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        using var response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that an error message can quote it.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Server error text longer than 240 characters is cut to 240 characters plus an
            // ellipsis.
            throw new InvalidOperationException(
                $"{DisplayName}-API {(int)response.StatusCode}: {(raw.Length > 240 ? raw[..240] + "…" : raw)}");
        }

        var parsed = JsonSerializer.Deserialize<ChatResponse>(raw)
            ?? throw new InvalidOperationException($"Leere Antwort von {DisplayName}.");
        // Takes the first choice whose message content is not blank. Missing choices or only blank
        // contents raise an error.
        var text = parsed.Choices?.Select(c => c.Message?.Content).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t))
            ?? throw new InvalidOperationException($"Keine Text-Antwort von {DisplayName}.");
        // The model name reported by the server is preferred over the configured one. The hash is
        // computed over the same prompt text that was sent.
        return new AiSuggestResult
        {
            Provider = _providerId,
            Model = parsed.Model ?? _model,
            SuggestedText = text.Trim(),
            PromptHash = AiPromptBuilder.HashPrompt(prompt),
            IsDemo = false,
        };
    }

    /// <summary>
    /// JSON shapes of the request and response, reduced to the fields read or written here.
    /// </summary>
    private sealed class ChatRequest
    {
        [JsonPropertyName("model")] public string Model { get; set; } = string.Empty;
        [JsonPropertyName("messages")] public List<ChatMessage> Messages { get; set; } = new();
    }

    private sealed class ChatMessage
    {
        [JsonPropertyName("role")] public string Role { get; set; } = string.Empty;
        [JsonPropertyName("content")] public string? Content { get; set; }
    }

    private sealed class ChatResponse
    {
        [JsonPropertyName("model")] public string? Model { get; set; }
        [JsonPropertyName("choices")] public List<ChatChoice>? Choices { get; set; }
    }

    private sealed class ChatChoice
    {
        [JsonPropertyName("message")] public ChatMessage? Message { get; set; }
    }
}
