// Stands in for the AI providers' HTTP APIs, each in its own wire format:
//   Anthropic:  POST /v1/messages (x-api-key, anthropic-version), GET /v1/models
//   OpenAI-compatible (xAI https://api.x.ai/v1, Groq https://api.groq.com/openai/v1, OpenAI and others):
//               POST {base}/chat/completions (Bearer), GET {base}/models
// A language model can't be had: the reply is computed from the request without one. The user prompt that
// AiPromptBuilder writes ("Betreff:", "Absender:", "Eingegangene Nachricht:", "Anweisung:") is read, and
//   - a conversation brief (the instruction asks for ZUSAMMENFASSUNG/FRISTEN/FRAGEN) lists the first lines,
//     the dates found with their sentence, and the sentences that end in a question mark;
//   - a Mappe card (the instruction asks for a JSON object) is read out of the text: title from the first line,
//     category from key words, dates, booking reference and price by pattern;
//   - a translation ("Übersetze den folgenden Text nach X") is the text marked with the target language;
//   - spell correction (Groq's proofreader system prompt) applies the corrections the test set and fixes spacing
//     and sentence capitals;
//   - anything else is a reply to the incoming message that names its subject and first line.
// Keys are checked against ApiKey when one is set; FailNext answers the next call with an error status in the
// provider's error format.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DalroLia.Stubs;

public sealed partial class AiStandIn : StandInHandler
{
    private HttpStatusCode? _failNext;

    /// <summary>The key the provider accepts; null accepts any non-empty key.</summary>
    public string? ApiKey { get; set; }

    /// <summary>The model ids GET /models lists.</summary>
    public List<string> Models { get; } = new();

    /// <summary>Word corrections the proofreader applies (wrong → right, whole words).</summary>
    public Dictionary<string, string> Corrections { get; } = new(StringComparer.Ordinal);

    /// <summary>The user prompts received, oldest first.</summary>
    public IReadOnlyList<string> Prompts => Locked(() => _prompts.ToList());

    private readonly List<string> _prompts = new();

    /// <summary>The next request is answered with this status in the provider's error format.</summary>
    public void FailNext(HttpStatusCode status) => Locked(() => _failNext = status);

    protected override HttpResponseMessage Handle(HttpRequestMessage request, byte[] body)
    {
        var path = request.RequestUri!.AbsolutePath.TrimEnd('/');
        var anthropic = request.Headers.Contains("x-api-key") || path.EndsWith("/v1/messages", StringComparison.Ordinal);
        var key = anthropic ? Header(request, "x-api-key") : Bearer(request);
        // When ApiKey is null, any non-empty key passes. The real providers answer 401 to a key
        // they did not issue.
        if (string.IsNullOrWhiteSpace(key) || (ApiKey is not null && key != ApiKey))
            return Failure(anthropic, HttpStatusCode.Unauthorized);
        if (_failNext is { } status)
        {
            _failNext = null;
            return Failure(anthropic, status);
        }

        var method = request.Method.Method;
        if (method == "GET" && path.EndsWith("/models", StringComparison.Ordinal))
            return anthropic ? AnthropicModels() : OpenAiModels();
        if (method == "POST" && anthropic && path.EndsWith("/v1/messages", StringComparison.Ordinal))
            return AnthropicMessage(request, ParseJson(body));
        if (method == "POST" && !anthropic && path.EndsWith("/chat/completions", StringComparison.Ordinal))
            return ChatCompletion(ParseJson(body));
        return Failure(anthropic, HttpStatusCode.NotFound);
    }

    // ------------------------------------------------------------------ Anthropic

    private HttpResponseMessage AnthropicMessage(HttpRequestMessage request, JsonNode? json)
    {
        if (Header(request, "anthropic-version") is null)
            return AnthropicError(HttpStatusCode.BadRequest, "invalid_request_error", "anthropic-version: header is required");
        var model = (string?)json?["model"];
        var messages = json?["messages"] as JsonArray;
        // Any non-empty model id is accepted, including one not in Models, and max_tokens is only
        // checked for presence. Anthropic answers an unknown model with a not_found_error and cuts
        // the reply at max_tokens; here the reply is never cut and stop_reason is always end_turn.
        if (string.IsNullOrWhiteSpace(model) || json?["max_tokens"] is null || messages is null || messages.Count == 0)
            return AnthropicError(HttpStatusCode.BadRequest, "invalid_request_error", "model, max_tokens and messages are required");
        var user = LastUserText(messages);
        var system = json?["system"] is JsonValue s ? (string?)s ?? string.Empty : string.Empty;
        var reply = Answer(system, user);
        return Json(HttpStatusCode.OK, new JsonObject
        {
            ["id"] = "msg_" + Guid.NewGuid().ToString("N")[..24],
            ["type"] = "message",
            ["role"] = "assistant",
            ["model"] = model,
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = reply }),
            ["stop_reason"] = "end_turn",
            ["stop_sequence"] = null,
            ["usage"] = new JsonObject { ["input_tokens"] = Tokens(system + user), ["output_tokens"] = Tokens(reply) },
        });
    }

    /// <summary>
    /// The whole list comes as one page with has_more false, and paging query parameters are
    /// ignored, unlike Anthropic's paged model list. Every entry has the same fixed created_at, and
    /// display_name is just the id.
    /// </summary>
    private HttpResponseMessage AnthropicModels() => Json(HttpStatusCode.OK, new JsonObject
    {
        ["data"] = new JsonArray(Models.Select(m => (JsonNode)new JsonObject
        {
            ["type"] = "model",
            ["id"] = m,
            ["display_name"] = m,
            ["created_at"] = "2025-01-01T00:00:00Z",
        }).ToArray()),
        ["has_more"] = false,
        ["first_id"] = Models.FirstOrDefault(),
        ["last_id"] = Models.LastOrDefault(),
    });

    private static HttpResponseMessage AnthropicError(HttpStatusCode status, string type, string message)
        => Json(status, new JsonObject
        {
            ["type"] = "error",
            ["error"] = new JsonObject { ["type"] = type, ["message"] = message },
        });

    // ------------------------------------------------------------------ OpenAI-compatible

    private HttpResponseMessage ChatCompletion(JsonNode? json)
    {
        var model = (string?)json?["model"];
        var messages = json?["messages"] as JsonArray;
        if (string.IsNullOrWhiteSpace(model) || messages is null || messages.Count == 0)
            return OpenAiError(HttpStatusCode.BadRequest, "invalid_request_error", "model and messages are required");
        var system = string.Join("\n", messages.Where(m => (string?)m?["role"] == "system").Select(m => (string?)m?["content"] ?? string.Empty));
        var user = LastUserText(messages);
        var reply = Answer(system, user);
        return Json(HttpStatusCode.OK, new JsonObject
        {
            ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N")[..24],
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = reply },
                ["finish_reason"] = "stop",
            }),
            ["usage"] = new JsonObject
            {
                ["prompt_tokens"] = Tokens(system + user),
                ["completion_tokens"] = Tokens(reply),
                ["total_tokens"] = Tokens(system + user) + Tokens(reply),
            },
        });
    }

    /// <summary>
    /// Every model gets the same fixed created time and owned_by value, where the real list reports
    /// each model's own.
    /// </summary>
    private HttpResponseMessage OpenAiModels() => Json(HttpStatusCode.OK, new JsonObject
    {
        ["object"] = "list",
        ["data"] = new JsonArray(Models.Select(m => (JsonNode)new JsonObject
        {
            ["id"] = m,
            ["object"] = "model",
            ["created"] = 1735689600,
            ["owned_by"] = "system",
        }).ToArray()),
    });

    private static HttpResponseMessage OpenAiError(HttpStatusCode status, string type, string message)
        => Json(status, new JsonObject
        {
            ["error"] = new JsonObject { ["message"] = message, ["type"] = type, ["param"] = null, ["code"] = null },
        });

    private static HttpResponseMessage Failure(bool anthropic, HttpStatusCode status)
    {
        var (type, message) = status switch
        {
            HttpStatusCode.Unauthorized => ("authentication_error", anthropic ? "invalid x-api-key" : "Incorrect API key provided."),
            HttpStatusCode.NotFound => ("not_found_error", "Not found."),
            HttpStatusCode.TooManyRequests => ("rate_limit_error", "Rate limit reached. Please try again later."),
            HttpStatusCode.BadRequest => ("invalid_request_error", "Invalid request."),
            (HttpStatusCode)529 => ("overloaded_error", "Overloaded"),
            _ => ("api_error", "Internal server error."),
        };
        var response = anthropic ? AnthropicError(status, type, message) : OpenAiError(status, type, message);
        if (status == HttpStatusCode.TooManyRequests)
            response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(1));
        return response;
    }

    private string LastUserText(JsonArray messages)
    {
        // Only the text of the last user message is read. Earlier turns, assistant messages and
        // non-text content blocks such as images are dropped, while a real model sees the whole
        // conversation.
        var content = messages.LastOrDefault(m => (string?)m?["role"] == "user")?["content"];
        var text = content switch
        {
            JsonValue value => (string?)value ?? string.Empty,
            JsonArray parts => string.Join("\n", parts.Where(p => (string?)p?["type"] == "text").Select(p => (string?)p?["text"] ?? string.Empty)),
            _ => string.Empty,
        };
        _prompts.Add(text);
        return text;
    }

    /// <summary>
    /// Token counts are a length estimate, not the provider's tokenizer count: a quarter of the
    /// characters, at least 1, so a 10-character text counts as 2 and an empty one as 1.
    /// </summary>
    private static int Tokens(string text) => Math.Max(1, text.Length / 4);

    // ------------------------------------------------------------------ the computed answer

    private string Answer(string system, string user)
    {
        if (system.Contains("proofreader", StringComparison.OrdinalIgnoreCase))
            return Proofread(user);

        var prompt = Prompt.Read(user);
        var instruction = prompt.Instruction;
        if (instruction.Contains("ZUSAMMENFASSUNG:", StringComparison.Ordinal))
            return Brief(prompt.Incoming);
        if (instruction.Contains("JSON-Objekt", StringComparison.Ordinal))
            return Card(prompt.Incoming);
        var translate = TranslateTo().Match(instruction);
        if (translate.Success)
            return $"[{translate.Groups[1].Value}] {prompt.Incoming}";
        return ReplyTo(prompt);
    }

    private string Proofread(string text)
    {
        var result = text;
        foreach (var (wrong, right) in Corrections)
            result = Regex.Replace(result, $@"\b{Regex.Escape(wrong)}\b", right.Replace("$", "$$"));
        result = DoubleSpaces().Replace(result, " ");
        result = SpaceBeforePunctuation().Replace(result, "$1");
        result = SentenceStart().Replace(result, m => m.Value.ToUpperInvariant());
        return result;
    }

    private static string Brief(string transcript)
    {
        var lines = transcript.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var sentences = Sentences().Matches(transcript).Select(m => m.Value.Trim()).Where(s => s.Length > 0).ToList();
        var summary = lines.Take(3).Select(l => l.Length <= 120 ? l : l[..120] + "…");
        var deadlines = sentences
            .SelectMany(s => Dates(s).Select(d => $"{d:yyyy-MM-dd} | {s.TrimEnd('.', '!')}"))
            .Distinct().ToList();
        var questions = sentences.Where(s => s.EndsWith('?')).Select(s => "- " + s.Split(": ", 2)[^1]).Distinct().ToList();
        var sb = new StringBuilder();
        sb.AppendLine("ZUSAMMENFASSUNG:");
        foreach (var line in summary) sb.AppendLine(line);
        sb.AppendLine("FRISTEN:");
        sb.AppendLine(deadlines.Count == 0 ? "—" : string.Join("\n", deadlines));
        sb.AppendLine("FRAGEN:");
        sb.Append(questions.Count == 0 ? "—" : string.Join("\n", questions));
        return sb.ToString();
    }

    private static string Card(string text)
    {
        var first = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? string.Empty;
        var lower = text.ToLowerInvariant();
        var category =
            lower.Contains("flug") || lower.Contains("flight") || lower.Contains("bahn") ? "flight"
            : lower.Contains("hotel") || lower.Contains("unterkunft") ? "hotel"
            : lower.Contains("mietwagen") || lower.Contains("car rental") ? "car"
            : lower.Contains("konzert") || lower.Contains("theater") || lower.Contains("kino") ? "event"
            : lower.Contains("schul") ? "school"
            : "other";
        var when = DateTimes(text).ToList();
        var reference = Reference().Match(text);
        var price = Price().Match(text);
        var card = new JsonObject
        {
            ["category"] = category,
            ["title"] = first.Length <= 60 ? first : first[..60],
            ["provider"] = string.Empty,
            ["when"] = when.ElementAtOrDefault(0) ?? string.Empty,
            ["end"] = when.ElementAtOrDefault(1) ?? string.Empty,
            ["place"] = string.Empty,
            ["reference"] = reference.Success ? reference.Groups[1].Value : string.Empty,
            ["people"] = string.Empty,
            ["price"] = price.Success ? price.Value.Trim() : string.Empty,
            ["payment"] = lower.Contains("bezahlt") ? "bezahlt" : string.Empty,
            ["contact"] = string.Empty,
            ["details"] = new JsonArray(),
            ["notes"] = string.Empty,
        };
        return card.ToJsonString();
    }

    private static string ReplyTo(Prompt prompt)
    {
        var name = prompt.Sender.Split('<')[0].Trim().Trim('"');
        var first = prompt.Incoming.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? string.Empty;
        var sb = new StringBuilder();
        sb.AppendLine(name.Length > 0 ? $"Hallo {name}," : "Hallo,");
        sb.AppendLine();
        sb.Append("vielen Dank für Ihre Nachricht");
        sb.AppendLine(prompt.Subject.Length > 0 ? $" zu „{prompt.Subject}“." : ".");
        if (first.Length > 0) sb.AppendLine($"Zu „{(first.Length <= 80 ? first : first[..80] + "…")}“ melde ich mich in Kürze.");
        sb.AppendLine();
        sb.Append("Viele Grüße");
        return sb.ToString();
    }

    /// <summary>Dates in a text (yyyy-MM-dd or d.M.yyyy).</summary>
    private static IEnumerable<DateTime> Dates(string text)
    {
        foreach (Match m in DatePattern().Matches(text))
        {
            if (DateTime.TryParseExact(m.Value, ["yyyy-MM-dd", "d.M.yyyy", "dd.MM.yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                yield return date;
        }
    }

    /// <summary>Dates with an optional time following them, as yyyy-MM-ddTHH:mm or yyyy-MM-dd.</summary>
    private static IEnumerable<string> DateTimes(string text)
    {
        foreach (Match m in DateTimePattern().Matches(text))
        {
            if (!DateTime.TryParseExact(m.Groups["d"].Value, ["yyyy-MM-dd", "d.M.yyyy", "dd.MM.yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                continue;
            yield return m.Groups["t"].Success
                ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T" + TimeSpan.Parse(m.Groups["t"].Value, CultureInfo.InvariantCulture).ToString(@"hh\:mm", CultureInfo.InvariantCulture)
                : date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The parts of AiPromptBuilder's user prompt.</summary>
    private sealed record Prompt(string Subject, string Sender, string Incoming, string Instruction)
    {
        private static readonly string[] Sections = ["Bisheriger Verlauf:", "Eingegangene Nachricht:", "Anhänge:", "Beispiele meines Schreibstils:", "Anweisung:"];

        public static Prompt Read(string text)
        {
            string subject = string.Empty, sender = string.Empty, current = string.Empty;
            var parts = new Dictionary<string, StringBuilder>();
            foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                if (current.Length == 0 && raw.StartsWith("Betreff: ", StringComparison.Ordinal)) subject = raw["Betreff: ".Length..].Trim();
                else if (current.Length == 0 && raw.StartsWith("Absender: ", StringComparison.Ordinal)) sender = raw["Absender: ".Length..].Trim();
                else if (Sections.Contains(raw.Trim())) parts[current = raw.Trim()] = new StringBuilder();
                else if (current.Length > 0) parts[current].AppendLine(raw);
            }
            string Part(string name) => parts.TryGetValue(name, out var sb) ? sb.ToString().Trim() : string.Empty;
            // A prompt not built by AiPromptBuilder is all incoming text.
            var incoming = parts.Count == 0 ? text.Trim() : Part("Eingegangene Nachricht:");
            return new Prompt(subject, sender, incoming, Part("Anweisung:"));
        }
    }

    [GeneratedRegex(@"Übersetze den folgenden Text nach ([^.\s]+)")]
    private static partial Regex TranslateTo();

    [GeneratedRegex(@"(?<=\S) {2,}")]
    private static partial Regex DoubleSpaces();

    [GeneratedRegex(@" +([,.;:!?])")]
    private static partial Regex SpaceBeforePunctuation();

    [GeneratedRegex(@"(?:^|(?<=[.!?]\s+))\p{Ll}", RegexOptions.Multiline)]
    private static partial Regex SentenceStart();

    [GeneratedRegex(@"(?:[^.!?\n]|[.!?](?=[^\s.!?]))+[.!?]*")]
    private static partial Regex Sentences();

    [GeneratedRegex(@"\b(?:\d{4}-\d{2}-\d{2}|\d{1,2}\.\d{1,2}\.\d{4})\b")]
    private static partial Regex DatePattern();

    [GeneratedRegex(@"(?<d>\b(?:\d{4}-\d{2}-\d{2}|\d{1,2}\.\d{1,2}\.\d{4}))(?:(?:T|,?\s+(?:um\s+)?)(?<t>\d{1,2}:\d{2})\b)?")]
    private static partial Regex DateTimePattern();

    [GeneratedRegex(@"(?:Buchungsnummer|Buchungs-Nr\.?|Reservierungsnummer|Ticketnummer|Booking reference|Confirmation number)\s*[:#]?\s*([A-Z0-9][A-Z0-9-]{3,})", RegexOptions.IgnoreCase)]
    private static partial Regex Reference();

    [GeneratedRegex(@"\d+(?:[.,]\d{2})?\s?(?:€|EUR)")]
    private static partial Regex Price();
}
