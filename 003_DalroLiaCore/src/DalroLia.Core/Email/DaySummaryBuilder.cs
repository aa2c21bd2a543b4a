namespace DalroLia.Core.Email;

/// <summary>Die gezählten Zahlen des Tages, aus denen die Zusammenfassung entsteht.</summary>
public sealed record DaySummaryInput(
    DateTime Now,
    string? DisplayName,
    int Lessons,
    string? FirstLessonStart,
    int OverdueTasks,
    int Snoozes,
    int ChatsAwaitingReply,
    int VipUnread,
    int HeldOvernight);

/// <summary>Das, was die Start-Zusammenfassung zu sagen hat.</summary>
public sealed record DaySummary(string Greeting, IReadOnlyList<string> Facts)
{
    /// <summary>Ohne Zahl gibt es nichts zu überfliegen.</summary>
    public bool HasFacts => Facts.Count > 0;
}

/// <summary>
/// Fasst die Zahlen des Tages zu einer Grußzeile und kurzen Fakten zusammen.
///
/// Es steht nur drin, was gezählt wurde, nie mehr.
/// </summary>
public static class DaySummaryBuilder
{
    /// <summary>
    /// The order of facts is fixed, with lessons first. Counts of zero or less are left out.
    /// Example: Lessons 2, FirstLessonStart "08:00", OverdueTasks 1 gives "2 Stunden ab 08:00" and
    /// "1 überfällige Aufgabe".
    /// </summary>
    public static DaySummary Build(DaySummaryInput input)
    {
        var facts = new List<string>();

        if (input.Lessons > 0)
        {
            var hours = input.Lessons == 1 ? "1 Stunde" : $"{input.Lessons} Stunden";
            facts.Add(string.IsNullOrWhiteSpace(input.FirstLessonStart)
                ? hours
                : $"{hours} ab {input.FirstLessonStart}");
        }

        Add(facts, input.OverdueTasks, "überfällige Aufgabe", "überfällige Aufgaben");
        Add(facts, input.Snoozes, "Wiedervorlage fällig", "Wiedervorlagen fällig");
        Add(facts, input.ChatsAwaitingReply, "Chat wartet auf Antwort", "Chats warten auf Antwort");
        Add(facts, input.VipUnread, "ungelesene Mail von VIP", "ungelesene Mails von VIP");
        Add(facts, input.HeldOvernight, "Mail über Nacht gesammelt", "Mails über Nacht gesammelt");

        return new DaySummary(Greeting(input.Now, input.DisplayName), facts);
    }

    /// <summary>
    /// Der Gruß nach der Uhr, mit dem Vornamen, wenn er bekannt ist.
    /// </summary>
    public static string Greeting(DateTime now, string? displayName)
    {
        // Hours 0–10 give morning, 11–17 day and 18–23 evening. So 10:59 is still "Guten Morgen"
        // and 11:00 is "Guten Tag".
        var salutation = now.Hour switch
        {
            < 11 => "Guten Morgen",
            < 18 => "Guten Tag",
            _ => "Guten Abend",
        };

        var name = FirstName(displayName);
        return name is null ? salutation : $"{salutation}, {name}";
    }

    public static string? FirstName(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
            return null;

        // Returns the first word without a trailing dot. "Dr. Max Muster" gives "Max". A name made
        // only of titles gives null, so only the salutation is used.
        foreach (var part in displayName.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // „Mag.“ oder „Dr.“ gehören in die Anrede, nicht in den Gruß.
            if (part.EndsWith('.'))
                continue;
            return part;
        }

        return null;
    }

    /// <summary>
    /// Exactly 1 uses the singular. Zero and negative counts add nothing.
    /// </summary>
    private static void Add(List<string> facts, int count, string one, string many)
    {
        if (count > 0)
            facts.Add($"{count} {(count == 1 ? one : many)}");
    }
}
