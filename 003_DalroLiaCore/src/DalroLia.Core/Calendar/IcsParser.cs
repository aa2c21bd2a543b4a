/*
 * Turns iCalendar text into ParsedCalendarEvent rows without any external library. Parse first
 * joins folded continuation lines, then walks the lines as a small state machine. A dictionary
 * collects the properties of the current VEVENT while any nested components such as alarms are
 * skipped, and at END:VEVENT TryBuild converts the dictionary into an event. DTSTART and DTEND
 * keep their parameters packed as "params|value" so that TryParseDateTime can read the VALUE=DATE
 * and TZID options later. Events without a usable start are dropped silently.
 */
namespace DalroLia.Core.Calendar;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>Minimal iCalendar (.ics) parser — enough for contract/event imports without Ical.Net.</summary>
public static class IcsParser
{
    /// <summary>
    /// A line break followed by a space or tab marks a folded continuation; removing both joins the
    /// pieces back into a single logical line.
    /// </summary>
    private static readonly Regex Unfold = new(@"\r?\n[ \t]", RegexOptions.Compiled);

    /// <summary>Parse VEVENT blocks from an ICS string into internal calendar rows.</summary>
    public static IReadOnlyList<ParsedCalendarEvent> Parse(string icsContent)
    {
        if (string.IsNullOrWhiteSpace(icsContent))
            return Array.Empty<ParsedCalendarEvent>();

        // Normalising every line ending to \n first means the unfold pattern and the split only
        // have to deal with a single separator.
        var normalized = icsContent.Replace("\r\n", "\n").Replace("\r", "\n");
        var unfolded = Unfold.Replace(normalized, string.Empty);
        // Splitting happens after unfolding, so trimming here cannot damage folded content, and
        // blank lines disappear.
        var lines = unfolded.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var results = new List<ParsedCalendarEvent>();
        // Null means the parser is outside any VEVENT; property lines seen in that state are
        // ignored.
        Dictionary<string, string>? current = null;
        // Counts how many BEGIN blocks are currently open inside the event, so properties of
        // VALARM and similar components do not overwrite the event's own properties.
        var nestedDepth = 0;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Equals("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase))
            {
                // A second BEGIN:VEVENT before an END discards the unfinished event.
                current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                nestedDepth = 0;
                continue;
            }

            if (line.Equals("END:VEVENT", StringComparison.OrdinalIgnoreCase))
            {
                // An event that TryBuild rejects, for example one without a DTSTART, is dropped
                // without any error.
                if (current is not null && TryBuild(current, out var parsed))
                    results.Add(parsed);
                current = null;
                continue;
            }

            if (current is null)
                continue;

            // Skip properties of nested components such as VALARM.
            if (line.StartsWith("BEGIN:", StringComparison.OrdinalIgnoreCase))
            {
                nestedDepth++;
                continue;
            }

            if (line.StartsWith("END:", StringComparison.OrdinalIgnoreCase))
            {
                // The guard keeps the depth from going below zero when an END has no matching
                // BEGIN.
                if (nestedDepth > 0)
                    nestedDepth--;
                continue;
            }

            if (nestedDepth > 0)
                continue;

            // Property may include params: DTSTART;TZID=Europe/Vienna:value
            var colon = line.IndexOf(':');
            // Lines with no colon, or with a colon in the first position, have no property name
            // and are skipped.
            if (colon <= 0)
                continue;

            var keyPart = line[..colon];
            var value = Unescape(line[(colon + 1)..]);
            var semicolon = keyPart.IndexOf(';');
            var key = semicolon >= 0 ? keyPart[..semicolon] : keyPart;
            var parameters = semicolon >= 0 ? keyPart[(semicolon + 1)..] : string.Empty;

            if (key.Equals("DTSTART", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("DTEND", StringComparison.OrdinalIgnoreCase))
            {
                // Parameters are kept for start and end only, for example
                // "TZID=Europe/Vienna|value"; all other properties drop their parameters.
                current[key] = string.IsNullOrEmpty(parameters) ? value : parameters + "|" + value;
            }
            else
            {
                // If a property appears more than once, the last value wins.
                current[key] = value;
            }
        }

        return results;
    }

    /// <summary>
    /// Reads the file as UTF-8 and parses it in a single pass.
    /// </summary>
    public static IReadOnlyList<ParsedCalendarEvent> ParseFile(string path) =>
        Parse(System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8));

    private static bool TryBuild(Dictionary<string, string> props, out ParsedCalendarEvent parsed)
    {
        parsed = null!;
        // Without a parseable DTSTART the event cannot be placed in time, so it is rejected.
        if (!props.TryGetValue("DTSTART", out var startRaw) || string.IsNullOrWhiteSpace(startRaw))
            return false;

        if (!TryParseDateTime(startRaw, out var start, out var allDay))
            return false;

        DateTimeOffset end;
        // A missing or unparseable DTEND gets a default length: one day for an all-day start, one
        // hour for a timed start.
        if (props.TryGetValue("DTEND", out var endRaw) && TryParseDateTime(endRaw, out var e, out _))
            end = e;
        else
            end = allDay ? start.AddDays(1) : start.AddHours(1);

        // The fallback id combines the start ticks with a random GUID, so it is unique within a
        // parse but differs each time the same file is parsed.
        var uid = props.TryGetValue("UID", out var rawUid) && !string.IsNullOrWhiteSpace(rawUid)
            ? rawUid.Trim()
            : $"ics-{start.UtcTicks}-{Guid.NewGuid():N}";

        var title = props.TryGetValue("SUMMARY", out var rawTitle) && !string.IsNullOrWhiteSpace(rawTitle)
            ? rawTitle.Trim()
            : "(Ohne Titel)";

        props.TryGetValue("DESCRIPTION", out var description);
        props.TryGetValue("LOCATION", out var location);

        // Both ends are stored in UTC; all-day dates are already at midnight with a zero offset,
        // so their date stays the same.
        parsed = new ParsedCalendarEvent
        {
            ExternalId = uid,
            Title = title,
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            Location = string.IsNullOrWhiteSpace(location) ? null : location.Trim(),
            StartUtc = start.ToUniversalTime(),
            EndUtc = end.ToUniversalTime(),
            IsAllDay = allDay
        };
        return true;
    }

    /// <summary>Supports value VALUE=DATE, TZID=… param, or trailing Z (UTC).</summary>
    private static bool TryParseDateTime(string raw, out DateTimeOffset dto, out bool isAllDay)
    {
        dto = default;
        isAllDay = false;

        // Encoded as "PARAM|value" from the collector above.
        var value = raw;
        string? tzId = null;
        // Only start and end values carry a pipe, which Parse added; a raw value without one has
        // no parameters.
        var pipe = raw.IndexOf('|');
        if (pipe >= 0)
        {
            var parameters = raw[..pipe];
            value = raw[(pipe + 1)..];
            foreach (var param in parameters.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                if (param.StartsWith("VALUE=DATE", StringComparison.OrdinalIgnoreCase))
                    isAllDay = true;
                else if (param.StartsWith("TZID=", StringComparison.OrdinalIgnoreCase))
                    tzId = param[5..].Trim('"');
            }
        }

        value = value.Trim();
        // Any eight-digit value is treated as a date and marked all-day, even without VALUE=DATE;
        // the result is midnight at a zero offset.
        if (value.Length == 8 && value.All(char.IsDigit))
        {
            isAllDay = true;
            if (DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date))
            {
                dto = new DateTimeOffset(date, TimeSpan.Zero);
                return true;
            }

            return false;
        }

        // The Z suffix marks UTC; the parse styles give a UTC DateTime, and SpecifyKind keeps that
        // kind explicit before it is wrapped in an offset of zero.
        if (value.EndsWith('Z') && DateTime.TryParseExact(value, new[] { "yyyyMMdd'T'HHmmss'Z'", "yyyyMMdd'T'HHmmssZ" },
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var utc))
        {
            dto = new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc));
            return true;
        }

        // A floating local time, with or without seconds, comes next; values in any other shape
        // return false.
        if (DateTime.TryParseExact(value, new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
        {
            // A resolvable TZID supplies the offset in effect for that local time; if the TZID is
            // missing or unknown, the device's local zone supplies it instead.
            if (!string.IsNullOrEmpty(tzId) && TryGetOffset(tzId, local, out var offset))
            {
                dto = new DateTimeOffset(local, offset);
                return true;
            }

            // Unknown zone: interpret as device-local.
            dto = new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
            return true;
        }

        return false;
    }

    /// <summary>
    /// FindSystemTimeZoneById throws for unknown or corrupt zones; both cases are turned into false
    /// so the caller can fall back to local time.
    /// </summary>
    private static bool TryGetOffset(string tzid, DateTime local, out TimeSpan offset)
    {
        offset = TimeSpan.Zero;
        try
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById(tzid);
            offset = zone.GetUtcOffset(local);
            return true;
        }
        catch (TimeZoneNotFoundException)
        {
            return false;
        }
        catch (InvalidTimeZoneException)
        {
            return false;
        }
    }

    /// <summary>
    /// The \n check ignores case, so \N also becomes a newline; escaped commas and semicolons are
    /// restored, and doubled backslashes are handled last.
    /// </summary>
    private static string Unescape(string value) =>
        value.Replace("\\n", "\n", StringComparison.OrdinalIgnoreCase)
             .Replace("\\,", ",")
             .Replace("\\;", ";")
             .Replace("\\\\", "\\");
}
