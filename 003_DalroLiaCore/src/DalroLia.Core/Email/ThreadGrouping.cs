/*
 * Builds a local thread key for a message. It prefers the root Message-ID taken from References or
 * In-Reply-To. When neither has one, it falls back to the account plus the subject with its reply
 * and forward prefixes removed.
 */
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;

namespace DalroLia.Core.Email;

/// <summary>
/// Lokale Threads ohne Cloud. Die Hüllen Re:/AW:/Fwd: werden strikt
/// am Anfang entfernt — nie das ganze Wort in der Mitte einer Zeile.
/// </summary>
public static partial class ThreadGrouping
{
    public static string NormalizeSubject(string? subject)
    {
        if (string.IsNullOrWhiteSpace(subject))
        {
            return "(kein Betreff)";
        }

        var s = subject.Trim();
        // Passes repeat until one removes nothing; Replace can only shorten the string, so an
        // equal length means no change. Example: "Re: AW: Angebot" becomes "Angebot", and the next
        // pass stops.
        while (true)
        {
            var stripped = SubjectPrefixRegex().Replace(s, string.Empty).Trim();
            if (stripped.Length == s.Length)
            {
                break;
            }

            s = stripped;
        }

        // A subject made only of prefixes, such as "Re:", gets the placeholder.
        return string.IsNullOrWhiteSpace(s) ? "(kein Betreff)" : s;
    }

    public static string BuildLocalThreadKey(
        string accountAddress,
        string? inReplyTo,
        string? references,
        string? subject)
    {
        var root = ExtractRootMessageId(inReplyTo, references);
        if (!string.IsNullOrWhiteSpace(root))
        {
            // The key ignores the account, so mails from any account that share a root id end up
            // together.
            return "msgid:" + root.ToLowerInvariant();
        }

        var normalized = NormalizeSubject(subject).ToLowerInvariant();
        return "subj:" + accountAddress.ToLowerInvariant() + "|" + normalized;
    }

    public static string? ExtractRootMessageId(string? inReplyTo, string? references)
    {
        var chain = MessageIdRegex().Matches(references ?? string.Empty);
        if (chain.Count > 0)
        {
            // References wins over In-Reply-To, and its first bracketed id is taken as the root.
            return chain[0].Value.Trim('<', '>', ' ');
        }

        var reply = MessageIdRegex().Match(inReplyTo ?? string.Empty);
        return reply.Success ? reply.Value.Trim('<', '>', ' ') : null;
    }

    [GeneratedRegex(@"^(?:(?:re|aw|wg|fwd|fw)\s*:\s*)+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SubjectPrefixRegex();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex MessageIdRegex();
}
