/*
 * Builds the model instruction for a three-part conversation brief, decides when a thread is long
 * enough to need one, and turns the model's reply into summary lines, deadlines and open
 * questions. Parse removes a code fence, cuts the reply into its headed sections with a regex and
 * drops placeholder lines. The deadlines and questions are then turned into JSON strings and read
 * back from them. Fingerprint gives a change signature for a thread, and WakeAt picks the reminder
 * time for a deadline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalroLia.Core.Ai;

public static partial class ConversationBriefRules
{
    /// Konversation ab dieser Nachrichtenzahl oder dieser Textlänge erhält eine Kurzfassung.
    public const int LongMessageCount = 3;
    public const int LongPlainLength = 2000;

    public const string Instruction =
        "Fasse die Konversation in genau drei kurzen deutschen Zeilen zusammen. " +
        "Ziehe Fristen und offene Fragen heraus. Antworte ausschließlich in diesem Format, " +
        "ohne Grußformel und ohne eine Mail zu schreiben:\n" +
        "ZUSAMMENFASSUNG:\n(drei Zeilen)\nFRISTEN:\nJJJJ-MM-TT | kurze Beschreibung\n" +
        "FRAGEN:\n- Frage\nWenn nichts offen ist, schreibe unter FRISTEN: und FRAGEN: jeweils „—“.";

    public static bool IsLong(int messageCount, int plainLength)
    {
        // Either limit is enough on its own: three short messages qualify, and so does one message
        // of 2000 characters.
        return messageCount >= LongMessageCount || plainLength >= LongPlainLength;
    }

    /// Änderungs-Signatur der Thread-Nachrichten.
    public static string Fingerprint(IEnumerable<(Guid Id, DateTimeOffset SentAt)> messages)
    {
        // Sorting by SentAt makes the last id the newest message, whatever the input order. The
        // result is the count plus that id, such as "4:" followed by 32 hex digits, or "0:none"
        // for an empty thread. Message text is not part of the signature.
        var list = messages.OrderBy(m => m.SentAt).ToList();
        var last = list.Count == 0 ? "none" : list[^1].Id.ToString("N");
        return $"{list.Count}:{last}";
    }

    /// Zerlegt die Konversations-Antwort. Unbrauchbare Antworten → null.
    public static ConversationBrief? Parse(string? raw)
    {
        var text = Unwrap(raw);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Take(3) runs before the filter, so a placeholder among the first three lines is dropped
        // and not replaced by a fourth line. A reply with no summary is rejected even if it has
        // deadlines or questions.
        var summaryLines = Section(text, "ZUSAMMENFASSUNG").Take(3).Where(IsContent).ToList();
        if (summaryLines.Count == 0)
        {
            return null;
        }

        // A line with no recognised date still becomes a deadline, with a null time.
        var deadlines = Section(text, "FRISTEN").Where(IsContent).Select(ParseDeadline).ToList();
        var questions = Section(text, "FRAGEN").Where(IsContent).Select(CleanQuestion).Where(q => q.Length > 0).ToList();

        return new ConversationBrief(string.Join("\n", summaryLines), deadlines, questions);
    }

    public static string DeadlinesToJson(IReadOnlyList<BriefDeadline> deadlines)
    {
        // The time is written as local wall-clock time, without seconds or offset. A missing time
        // stays null in the JSON.
        var payload = deadlines.Select(d => new DeadlineDto(
            d.Text,
            d.LocalAt?.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture)));
        return JsonSerializer.Serialize(payload);
    }

    public static string QuestionsToJson(IReadOnlyList<string> questions)
    {
        return JsonSerializer.Serialize(questions);
    }

    public static IReadOnlyList<BriefDeadline> DeadlinesFromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<BriefDeadline>();
        }

        try
        {
            // A JSON null gives an empty list. Malformed JSON or a non-array value is caught
            // below.
            var items = JsonSerializer.Deserialize<List<DeadlineDto>>(json!) ?? new();
            return items.Select(d => new BriefDeadline(
                d.Text ?? string.Empty,
                DateTime.TryParse(d.At, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
                    ? at
                    : null)).ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<BriefDeadline>();
        }
    }

    public static IReadOnlyList<string> QuestionsFromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<string>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<string>>(json!) ?? new();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    /// Wann an eine Frist erinnert wird: zum Zeitpunkt der Frist, sofern dieser
    /// mehr als eine Minute in der Zukunft liegt, sonst am nächsten Tag um 08:00.
    public static DateTimeOffset WakeAt(BriefDeadline deadline, DateTimeOffset now)
    {
        if (deadline.LocalAt is { } at)
        {
            // The stored time is read as wall-clock time in the offset of now. A deadline at 14:00
            // checked at 13:59:30 is not more than a minute ahead, so it falls through to the next
            // morning.
            var stamped = new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Unspecified), now.Offset);
            if (stamped > now.AddMinutes(1))
            {
                return stamped;
            }
        }

        // now.Date is the calendar date in now's own offset, so the fallback is 08:00 on the
        // following local day.
        return new DateTimeOffset(now.Date.AddDays(1).AddHours(8), now.Offset);
    }

    /// "DATUM | Beschreibung" oder nur DATUM. Nur erkannte Datumswerte zählen;
    /// übrige Reste landen im Langtext.
    private static BriefDeadline ParseDeadline(string line)
    {
        var parts = line.Split('|', 2);
        var first = parts[0].Trim();
        var rest = parts.Length == 2 ? parts[1].Trim() : string.Empty;

        // If the part before the bar is a date, the part after it becomes the text. A bare date
        // uses its own string as the text.
        if (TryDate(first, out var at))
        {
            return new BriefDeadline(rest.Length == 0 ? first : rest, at);
        }

        // The reversed order "description | date" is also accepted.
        if (parts.Length == 2 && TryDate(rest, out var at2))
        {
            return new BriefDeadline(first, at2);
        }

        // With no recognised date on either side, the whole original line is kept as the text.
        return new BriefDeadline(line, null);
    }

    private static bool TryDate(string text, out DateTime local)
    {
        string[] formats = [
            "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm",
            "dd.MM.yyyy", "dd.MM.yyyy HH:mm", "d.M.yyyy", "d.M.yyyy HH:mm",
        ];

        if (DateTime.TryParseExact(text.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
        {
            // Date-only values are set to 08:00. An explicit 00:00 is moved to 08:00 as well,
            // since the two cannot be told apart.
            local = at.TimeOfDay == TimeSpan.Zero ? at.Date.AddHours(8) : at;
            return true;
        }

        local = default;
        return false;
    }

    private static string CleanQuestion(string line)
    {
        // Only leading bullet marks are removed. A question made only of bullets ends up empty and
        // is filtered out by the caller.
        return line.Trim().TrimStart('-', '*', '•').Trim();
    }

    private static bool IsContent(string line)
    {
        // "keine" and lines made only of dashes count as empty markers, which covers the "—" the
        // instruction asks for.
        var value = line.Trim().Trim('-', '—', '*', '•').Trim();
        return value.Length > 0
            && !value.Equals("keine", StringComparison.OrdinalIgnoreCase)
            && value != "-" && value != "—" && value != "–";
    }

    /// Zeilen unter einem "NAME:"-Abschnitt bis zum nächsten Abschnitt.
    private static List<string> Section(string text, string header)
    {
        // Multiline anchors headers to the start of a line, so a header word inside a sentence
        // does not split sections. A section ends where the next recognised header starts. Only
        // the first matching header is used.
        var markers = HeaderRegex().Matches(text)
            .Select(m => (Name: m.Groups[1].Value, Start: m.Index, ValueStart: m.Index + m.Length))
            .ToList();

        for (var index = 0; index < markers.Count; index++)
        {
            if (!markers[index].Name.Equals(header, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var end = index + 1 < markers.Count ? markers[index + 1].Start : text.Length;
            var body = text[markers[index].ValueStart..end];
            return body.Replace("\r\n", "\n", StringComparison.Ordinal)
                .Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .ToList();
        }

        return new List<string>();
    }

    /// Entfernt versehentliche Codeblock-Umrahmung durch Modelle.
    private static string Unwrap(string? raw)
    {
        var value = (raw ?? string.Empty).Trim();
        if (value.StartsWith("```", StringComparison.Ordinal))
        {
            // Removes the opening fence line, including any language tag after it, and then
            // everything from the last fence on.
            var first = value.IndexOf('\n');
            if (first >= 0)
            {
                value = value[(first + 1)..];
            }

            var last = value.LastIndexOf("```", StringComparison.Ordinal);
            if (last >= 0)
            {
                value = value[..last];
            }
        }

        return value.Trim();
    }

    [GeneratedRegex(@"^(ZUSAMMENFASSUNG|FRISTEN|FRAGEN)\s*:", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex HeaderRegex();

    private sealed record DeadlineDto(string Text, string? At);
}
