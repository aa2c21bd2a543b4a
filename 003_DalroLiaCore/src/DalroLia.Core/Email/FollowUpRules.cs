using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>
/// Die Abraeum-Regel fuer Wiedervorlagen: ein erfasster Anlass zaehlt als
/// "gesehene Nachricht der Gegenseite", sobald —
/// <list type="number">
/// <item>derselbe Thread auf dieser Seite eine eingehende Nachricht sieht,</item>
/// <item>die <b>ab</b> der Wiedervorlage-Setzung kommt,</item>
/// <item>und <b>bis zur Faelligkeit</b> eintrifft (spaeter = die zugesagte
/// Antwort bleibt aus, die Wiedervorlage muss wieder kommen).</item>
/// </list>
/// Eine eigene Nachricht zaehlt nie.
/// </summary>
public static class FollowUpRules
{
    /// <summary>
    /// Both bounds are inclusive: a reply sent exactly at armedAt or exactly at the deadline still
    /// clears.
    /// </summary>
    public static bool ShouldClear(
        DateTimeOffset armedAt,
        DateTimeOffset deadline,
        bool sameConversation,
        MessageDirection direction,
        DateTimeOffset sentAt)
        => sameConversation
           && direction == MessageDirection.In
           && sentAt >= armedAt
           && sentAt <= deadline;
}
