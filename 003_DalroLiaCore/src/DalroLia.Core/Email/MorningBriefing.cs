namespace DalroLia.Core.Email;

/// <summary>
/// One line of the morning briefing: what the user found while away, in which
/// section, and optionally what it opens and when it happened.
/// </summary>
public sealed record BriefingLine(string Section, string Title, string Detail, BriefingOpen? Open = null, DateTimeOffset? At = null);

/// <summary>One gathered fact with its time and what it opens.</summary>
public sealed record BriefingFact(string Title, string Detail, DateTimeOffset? At = null, BriefingOpen? Open = null);

/// <summary>
/// Everything the briefing is composed from — gathered from its stores, so
/// the composition is a pure function instead of a screen that happens to have
/// computed it.
/// </summary>
public sealed class BriefingFacts
{
    public IReadOnlyList<BriefingFact> DueSnoozes { get; init; } = Array.Empty<BriefingFact>();
    public IReadOnlyList<BriefingFact> Scheduled { get; init; } = Array.Empty<BriefingFact>();
    public IReadOnlyList<BriefingFact> VipUnread { get; init; } = Array.Empty<BriefingFact>();
    public IReadOnlyList<BriefingFact> AwaitingReply { get; init; } = Array.Empty<BriefingFact>();
    public IReadOnlyList<BriefingFact> Held { get; init; } = Array.Empty<BriefingFact>();
}

/// <summary>
/// Composition of the morning briefing: what the application found while
/// the user was away, gathered from the stores that already hold it.
/// </summary>
public static class MorningBriefing
{
    public const string Snoozes = "Wiedervorlagen";
    public const string Scheduled = "Geplante Mails";
    public const string Vip = "Ungelesen von VIP";
    public const string Chats = "Antwort offen";
    public const string Held = "Über Nacht gesammelt";

    public const string AreaTeams = "Teams";
    public const string AreaMail = "E-Mails";
    public const string AreaCalendar = "Kalender";

    /// <summary>
    /// Maps a line to its app area. Checks run in order, so the open-reply section or a teams link
    /// wins over a mail section. Null means the line belongs to no area.
    /// </summary>
    public static string? Area(BriefingLine line)
    {
        if (line.Section == Chats || string.Equals(line.Open?.Kind, "teams", StringComparison.Ordinal))
            return AreaTeams;
        if (line.Section is Snoozes or Vip or Scheduled || string.Equals(line.Open?.Kind, "mail", StringComparison.Ordinal))
            return AreaMail;
        // Calendar matching ignores case, unlike the teams and mail checks above.
        if (string.Equals(line.Section, AreaCalendar, StringComparison.OrdinalIgnoreCase)
            || string.Equals(line.Open?.Kind, "calendar", StringComparison.OrdinalIgnoreCase))
            return AreaCalendar;
        return null; // no module
    }

    /// <summary>
    /// Compares local calendar dates only, so anything due later today still counts. At 08:00, a
    /// time of 23:00 today is current and 00:30 tomorrow is not.
    /// </summary>
    public static bool IsCurrent(DateTimeOffset at, DateTimeOffset now)
        => at.LocalDateTime.Date <= now.LocalDateTime.Date;

    /// <summary>
    /// Order is the briefing's reading order: snoozes first (they were set by the user
    /// and their time has come), then scheduled mail, then VIP senders, then open
    /// Teams questions, then whatever quiet hours held back.
    /// </summary>
    public static IReadOnlyList<BriefingLine> Compose(BriefingFacts facts, DateTimeOffset now)
    {
        var lines = new List<BriefingLine>();
        // Facts without a time are dropped. The rest run earliest first, and the fact's own Detail
        // is replaced by its local time in the current culture's short format.
        foreach (var s in facts.DueSnoozes.Where(s => s.At is { } at && IsCurrent(at, now)).OrderBy(s => s.At))
            lines.Add(new BriefingLine(Snoozes, s.Title, s.At!.Value.LocalDateTime.ToString("g"), s.Open, s.At));
        foreach (var s in facts.Scheduled.Where(s => s.At is { } at && IsCurrent(at, now)).OrderBy(s => s.At))
            lines.Add(new BriefingLine(Scheduled, s.Title, s.At!.Value.LocalDateTime.ToString("g"), s.Open, s.At));
        // VIP and held facts are taken as given, with no time filter and no reordering.
        foreach (var v in facts.VipUnread)
            lines.Add(new BriefingLine(Vip, v.Title, v.Detail, v.Open, v.At));
        // No currentness filter here: an unanswered question stays open whatever its age.
        // Only entries without a title are dropped.
        foreach (var open in facts.AwaitingReply.Where(t => !string.IsNullOrWhiteSpace(t.Title)))
            lines.Add(new BriefingLine(Chats, open.Title.Trim(), open.Detail, open.Open, open.At));
        foreach (var h in facts.Held)
            lines.Add(new BriefingLine(Held, h.Title, h.Detail, h.Open, h.At));
        // Nothing is deduplicated across sections. An empty list means there is nothing to show.
        return lines;
    }

    public static bool IsEmpty(IReadOnlyList<BriefingLine> lines) => lines.Count == 0;
}
