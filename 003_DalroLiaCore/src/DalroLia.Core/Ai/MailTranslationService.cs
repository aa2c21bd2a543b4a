/*
 * Translates mail text by sending it to the resolved AI provider as a suggestion request whose
 * instruction asks for a translation, then returns the trimmed text without sending anything.
 * Blank input, a demo provider, or a demo or blank result yields null. Failures other than
 * cancellation are logged and also yield null.
 */
using System.Threading;
using System.Threading.Tasks;
using DalroLia.Core.Diagnostics;

namespace DalroLia.Core.Ai;

/// <summary>
/// Übersetzt einen Mailtext rein ausgabeseitig: der übersetzte Text wird nur zurückgegeben, nie gesendet.
/// Null, wenn keine KI eingerichtet ist oder die Übersetzung fehlschlägt.
/// </summary>
public sealed class MailTranslationService : IMailTranslationService
{
    private readonly IAiProviderResolver _resolver;

    public MailTranslationService(IAiProviderResolver resolver) => _resolver = resolver;

    public async Task<string> TranslateAsync(string text, string targetLanguageCode, CancellationToken cancellationToken = default)
    {
        var source = (text ?? string.Empty).Trim();
        if (source.Length == 0)
            return null;
        // An unknown or null code falls back to the first listed language, German.
        var language = MailLanguages.Find(targetLanguageCode) ?? MailLanguages.All[0];
        var provider = await _resolver.ResolveAsync(cancellationToken).ConfigureAwait(false);
        if (provider.Kind == AiProviderKind.Demo)
            return null;
        try
        {
            // Input is capped at 12000 characters, so a 15000-character text sends only its first
            // 12000.
            var result = await provider.SuggestAsync(new AiSuggestRequest
            {
                Channel = "email",
                Subject = "Übersetzung",
                IncomingText = source.Length <= 12000 ? source : source[..12000],
                UserInstruction = MailLanguages.TranslationInstruction(language.GermanName),
            }, cancellationToken).ConfigureAwait(false);
            if (result.IsDemo || string.IsNullOrWhiteSpace(result.SuggestedText))
                return null;
            AppLog.Info("E-Mail", $"Übersetzung nach {language.GermanName} erzeugt (nicht gesendet).");
            return result.SuggestedText.Trim();
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            // The filter above lets cancellation propagate; any other exception is logged with
            // only its message.
            AppLog.Warning("E-Mail", "Übersetzung fehlgeschlagen: " + ex.Message);
            return null;
        }
    }
}
