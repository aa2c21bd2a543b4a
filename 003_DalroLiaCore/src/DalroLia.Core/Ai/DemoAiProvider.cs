/*
 * Produces a German reply without calling any service. It greets the sender's first name, mentions
 * the subject and attachments, inserts the user's instruction, and closes with a fixed sign-off.
 * The result comes back as an already completed task.
 */
using System.Text;

namespace DalroLia.Core.Ai;

/// <summary>
/// Anbieter ohne API-Key: ein deterministischer Antwortvorschlag aus Absender, Betreff und Anweisung,
/// als Demo gekennzeichnet, damit ihn niemand für eine echte KI-Antwort hält.
/// </summary>
public sealed class DemoAiProvider : IAiProvider
{
    public AiProviderKind Kind => AiProviderKind.Demo;

    public string DisplayName => "Demo (kein API-Key)";

    public Task<AiSuggestResult> SuggestAsync(AiSuggestRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked once, before the text is built.
        cancellationToken.ThrowIfCancellationRequested();

        var name = FirstName(request.Sender);
        var text = new StringBuilder();
        // If no first name can be found, the greeting falls back to "Hallo,".
        text.AppendLine(name.Length == 0 ? "Hallo," : $"Hallo {name},").AppendLine();
        text.Append("vielen Dank für Ihre Nachricht");
        text.AppendLine(string.IsNullOrWhiteSpace(request.Subject) ? "." : $" zu „{request.Subject.Trim()}“.");
        if (request.Attachments.Count > 0)
        {
            // One attachment is named; two or more are only counted.
            text.AppendLine(request.Attachments.Count == 1
                ? $"Den Anhang „{request.Attachments[0].FileName}“ habe ich erhalten."
                : $"Die {request.Attachments.Count} Anhänge habe ich erhalten.");
        }
        if (!string.IsNullOrWhiteSpace(request.UserInstruction))
        {
            text.AppendLine().AppendLine(request.UserInstruction.Trim());
        }
        text.AppendLine().AppendLine("Ich melde mich dazu in Kürze.").AppendLine().Append("Viele Grüße");

        // The full prompt is built only for its hash, so demo results carry a PromptHash computed
        // the same way as other prompts.
        return Task.FromResult(new AiSuggestResult
        {
            Provider = "demo",
            Model = "demo",
            SuggestedText = text.ToString(),
            PromptHash = AiPromptBuilder.HashPrompt(AiPromptBuilder.BuildUserPrompt(request)),
            IsDemo = true,
        });
    }

    private static string FirstName(string? sender)
    {
        var value = (sender ?? string.Empty).Trim();
        var angle = value.IndexOf('<');
        if (angle > 0) value = value[..angle].Trim().Trim('"');
        else if (value.Contains('@')) return string.Empty;
        return value.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
    }
}
