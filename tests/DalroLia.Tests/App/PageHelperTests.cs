/*
 * Tests parsing helpers that are pure functions against a fixed clock: MailDateFinder picks a
 * coming date from mail text, SiteNavigationRules decides on reloads, redirects and error kinds,
 * and TeamFilters narrows a thread list by team state.
 */
using DalroLia.Core.Email;
using DalroLia.Core.Web;
using Xunit;

namespace DalroLia.Tests.App;

public sealed class PageHelperTests
{
    /// <summary>
    /// The clock is pinned to 10 March 2027, 09:00, so dates without a year land in a known year.
    /// </summary>
    private static readonly DateTime Now = new(2027, 3, 10, 9, 0, 0);

    [Fact]
    public void MailDateFinder_FindsTheComingAppointment_WithTimeRange()
    {
        // "15:30 - 17 Uhr" gives a start of 15:30 and an end of 17:00 on the same day, and Source
        // begins with the matched date text.
        var match = MailDateFinder.Find("Hallo, wir treffen uns am 14.03.2027 um 15:30 - 17 Uhr im Büro.", Now);

        Assert.NotNull(match);
        Assert.Equal(new DateTime(2027, 3, 14, 15, 30, 0), match.StartLocal);
        Assert.Equal(new DateTime(2027, 3, 14, 17, 0, 0), match.EndLocal);
        Assert.StartsWith("14.03.2027", match.Source);
    }

    [Fact]
    public void MailDateFinder_TakesMonthNamesAndNextYear_AndRefusesTextWithoutADate()
    {
        var named = MailDateFinder.Find("Abgabe bis 2. März, 10 Uhr", Now);
        // "2. März" has no year, and 2 March is already past on 10 March 2027, so the finder moves
        // it to 2028.
        Assert.Equal(new DateTime(2028, 3, 2, 10, 0, 0), named?.StartLocal);

        Assert.Null(MailDateFinder.Find("Danke für die Unterlagen, 3 Seiten fehlen noch.", Now));
        // A date with an explicit year earlier than now gives null rather than a past appointment.
        Assert.Null(MailDateFinder.Find("Das war am 01.02.2026.", Now));
    }

    [Fact]
    public void SiteNavigationRules_TicketIsNotReloaded_RedirectsResolve_AndErrorsAreClassified()
    {
        var ticket = new Uri("https://www.selleno.com/app/launch/?ticket=abc");
        // A reload is refused for the address carrying the ticket query and allowed for the plain
        // app address.
        Assert.False(SiteNavigationRules.AllowsAutomaticReload(ticket, ticket.AbsoluteUri));
        Assert.True(SiteNavigationRules.AllowsAutomaticReload(new Uri("https://www.selleno.com/app/"), ticket.AbsoluteUri));
        // A 302 with the relative location "/login" resolves against the page address, while a 200
        // gives null even with a location.
        Assert.Equal("https://www.selleno.com/login", SiteNavigationRules.RedirectTarget("https://www.selleno.com/app/", 302, "/login"));
        Assert.Null(SiteNavigationRules.RedirectTarget("https://www.selleno.com/app/", 200, "/login"));

        // A failed navigation with HostNameNotResolved is Offline. A success with 404 in the third
        // argument is NotFound, and one with 0 there is Success.
        Assert.Equal(SiteNavigationKind.Offline, SiteNavigationRules.Classify(false, 0, 0, "HostNameNotResolved").Kind);
        Assert.Equal(SiteNavigationKind.NotFound, SiteNavigationRules.Classify(true, 200, 404, "Unknown").Kind);
        Assert.Equal(SiteNavigationKind.Success, SiteNavigationRules.Classify(true, 200, 0, "Unknown").Kind);
    }

    [Fact]
    public void TeamFilters_MineMatchesOwnAddress_StatusNeedsATeamBadge()
    {
        var mine = new ThreadListItem { Subject = "a", TeamBadge = "WIR", TeamAssigneeAddress = "Ich@Firma.at" };
        var open = new ThreadListItem { Subject = "b", TeamBadge = "WER", TeamState = Core.Entities.TeamStatus.Open };
        var none = new ThreadListItem { Subject = "c" };
        IReadOnlyList<ThreadListItem> all = [mine, open, none];

        Assert.Equal([mine], TeamFilters.Apply(all, TeamFilter.Mine, ["ich@firma.at"]));
        // Open drops the item without a team badge and keeps both items that have one.
        Assert.Equal([mine, open], TeamFilters.Apply(all, TeamFilter.Open, []));
        Assert.Equal(3, TeamFilters.Apply(all, TeamFilter.All, []).Count);
    }
}
