namespace DalroLia.Core.Ai;

/// <summary>Die KI-Anbieter. <see cref="Demo"/> steht für „kein API-Key“: dann antwortet der <see cref="DemoAiProvider"/>.</summary>
public enum AiProviderKind
{
    Demo,
    Anthropic,
    Grok,
    OpenAiCompatible,
}

/// <summary>Ein KI-Anbieter, der aus dem Auswahl-Kontext einen Textvorschlag macht.</summary>
public interface IAiProvider
{
    AiProviderKind Kind { get; }

    string DisplayName { get; }

    Task<AiSuggestResult> SuggestAsync(AiSuggestRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Wählt den aktiven Anbieter nach Einstellung und gespeicherten Schlüsseln.</summary>
public interface IAiProviderResolver
{
    /// <summary>Die Anbieter, die genutzt werden können; <see cref="AiProviderKind.Demo"/> ist immer dabei.</summary>
    Task<IReadOnlyList<AiProviderKind>> ListAvailableAsync(CancellationToken cancellationToken = default);

    Task<IAiProvider> ResolveAsync(CancellationToken cancellationToken = default);
}

/// <summary>Der Kontext, aus dem ein Anbieter seinen Vorschlag macht.</summary>
public sealed class AiSuggestRequest
{
    public string Channel { get; init; } = "email";
    public string? Subject { get; init; }
    public string? Sender { get; init; }
    public string? IncomingText { get; init; }
    public string? ThreadContext { get; init; }
    public IReadOnlyList<AiAttachmentInfo> Attachments { get; init; } = Array.Empty<AiAttachmentInfo>();
    public IReadOnlyList<string> StyleSamples { get; init; } = Array.Empty<string>();
    public string? UserInstruction { get; init; }
}

/// <summary>Der Vorschlag eines Anbieters.</summary>
public sealed class AiSuggestResult
{
    public string Provider { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public string SuggestedText { get; init; } = string.Empty;
    public string PromptHash { get; init; } = string.Empty;
    public bool IsDemo { get; init; }
}

/// <summary>Ein Anhang der Quell-Mail, mit einem Textauszug, wenn er lesbar ist.</summary>
public sealed class AiAttachmentInfo
{
    public string FileName { get; init; } = string.Empty;
    public string? Mime { get; init; }
    public long Size { get; init; }
    public string? TextExcerpt { get; init; }
}
