/*
 * Builds an AI reply draft for a new mail, or returns null when no real draft is available. It
 * resolves the AI provider first and stops at the demo kind. Otherwise it passes the mail's
 * thread, message ID and subject, plus the caller's instruction, to the reply suggestion service.
 * It then rejects demo or blank results, so a non-null return is always trimmed suggestion text.
 */
using DalroLia.Core.Ai;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;

namespace DalroLia.Core.Automation
{
    /// <summary>Schreibt KI-Entwürfe über den normalen Vorschlag-Pfad.</summary>
    public sealed class AutomationAiDrafts : IAutomationAiDrafts
    {
        private readonly IAiProviderResolver _resolver;
        private readonly IReplySuggestionService _suggestions;

        public AutomationAiDrafts(IAiProviderResolver resolver, IReplySuggestionService suggestions)
        {
            _resolver = resolver;
            _suggestions = suggestions;
        }

        public async Task<string?> WriteAsync(
            NewMailInfo mail, string instruction, CancellationToken cancellationToken = default)
        {
            // Ohne echten Anbieter keine Demo-Antwort in ein Postfach.
            var provider = await _resolver.ResolveAsync(cancellationToken).ConfigureAwait(false);
            if (provider.Kind == AiProviderKind.Demo)
            {
                AppLog.Info("E-Mail", "KI-Entwurf übersprungen: kein API-Key.");
                return null;
            }

            var result = await _suggestions.GenerateAsync(new ReplySuggestRequest
            {
                ThreadId = mail.ThreadId,
                SourceMessageId = mail.MessageId,
                SubjectOverride = mail.Subject,
                UserInstruction = instruction,
            }, cancellationToken).ConfigureAwait(false);

            // The suggestion service is checked again because it can still report a demo result or
            // empty text. Callers get null in both cases, never an empty string.
            if (result.IsDemo || string.IsNullOrWhiteSpace(result.SuggestedText))
            {
                AppLog.Info("E-Mail", "KI-Entwurf übersprungen: kein echter Vorschlag.");
                return null;
            }

            return result.SuggestedText.Trim();
        }
    }
}
