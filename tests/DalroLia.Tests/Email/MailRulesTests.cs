/*
 * Pins the pure rule helpers that notification, remote-content trust and the morning briefing rest
 * on, using fixed times and no store. The checks cover the quiet-hours window across midnight and
 * at weekends, the outcomes of the notification policy, how trust entries match senders, and the
 * section order of the briefing.
 */
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using Xunit;

namespace DalroLia.Tests.Email;

/// <summary>The rules the notification, trust, block and briefing jobs rest on.</summary>
public sealed class MailRulesTests
{
    [Fact]
    public void QuietHours_SpanMidnightAndWeekends_AndThePolicyDropsOrDefers()
    {
        // The window runs from 22:00 to 07:00 and crosses midnight. The checks show it quiet at
        // 23:30 and 06:59 but not at 07:00, so the end is exclusive.
        var night = new QuietHoursSettings(true, new TimeOnly(22, 0), new TimeOnly(7, 0), Weekends: false);
        var monday = new DateTime(2026, 3, 2);

        Assert.True(QuietHours.IsQuiet(night, monday.AddHours(23.5)));
        Assert.True(QuietHours.IsQuiet(night, monday.AddHours(6).AddMinutes(59)));
        Assert.False(QuietHours.IsQuiet(night, monday.AddHours(7)));
        // A disabled setting is never quiet. With Weekends on, noon on the previous day counts as
        // quiet even though it lies outside the night window.
        Assert.False(QuietHours.IsQuiet(night with { Enabled = false }, monday.AddHours(23)));
        Assert.True(QuietHours.IsQuiet(night with { Weekends = true }, monday.AddDays(-1).AddHours(12)));
        // An hour of 25 is not accepted as a time.
        Assert.False(QuietHours.TryParseTime("25:00", out _));

        // The rows differ only in which of the five flags are set, so the argument order decides
        // between Drop, Defer and Show.
        Assert.Equal(NotificationDecision.Drop, NotificationPolicy.Decide(false, false, true, false, false));
        Assert.Equal(NotificationDecision.Drop, NotificationPolicy.Decide(true, true, false, false, false));
        Assert.Equal(NotificationDecision.Defer, NotificationPolicy.Decide(true, true, true, false, true));
        Assert.Equal(NotificationDecision.Show, NotificationPolicy.Decide(true, false, false, false, false));
    }

    [Fact]
    public void TrustList_MatchesSubdomainsButNotLookalikes_AndAnExactAddressWins()
    {
        var domain = new TrustedSender { Kind = TrustedSenderKind.Domain, Value = "example.com" };
        var address = new TrustedSender { Kind = TrustedSenderKind.Address, Value = "Anna@Example.com" };

        // A domain entry matches on a dot boundary: news.example.com matches, badexample.com does
        // not, and text without '@' matches nothing.
        Assert.Same(domain, RemoteContentPolicy.FindTrustedEntry("x@news.example.com", [domain]));
        Assert.Null(RemoteContentPolicy.FindTrustedEntry("x@badexample.com", [domain]));
        Assert.Null(RemoteContentPolicy.FindTrustedEntry("kein-absender", [domain]));
        // The mixed-case address entry matches a "mailto:" sender and is returned over the domain
        // entry even though the domain entry comes first in the list.
        Assert.Same(address, RemoteContentPolicy.FindTrustedEntry("mailto:anna@example.com", [domain, address]));
        // With the first argument true, an empty trust list still allows content, with reason
        // GlobalSetting.
        Assert.Equal(RemoteContentReason.GlobalSetting, RemoteContentPolicy.Decide(true, false, "x@other.net", []).Reason);
    }

    [Fact]
    public void Briefing_ShowsOnlySnoozesDueByToday_AndKeepsTheReadingOrder()
    {
        var now = new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);
        var facts = new BriefingFacts
        {
            DueSnoozes = [new BriefingFact("Heute", string.Empty, now.AddHours(1)), new BriefingFact("Übermorgen", string.Empty, now.AddDays(2))],
            Held = [new BriefingFact("Nachts", "Anna")],
            VipUnread = [new BriefingFact("Chefin", "Dringend", now)],
        };

        // The expected order Snoozes, Vip, Held differs from the order the facts were set in, so
        // Compose sorts the sections itself. The snooze due two days later falls past today and is
        // left out.
        var lines = MorningBriefing.Compose(facts, now);

        Assert.Equal(
            [(MorningBriefing.Snoozes, "Heute"), (MorningBriefing.Vip, "Chefin"), (MorningBriefing.Held, "Nachts")],
            lines.Select(l => (l.Section, l.Title)));
    }
}
