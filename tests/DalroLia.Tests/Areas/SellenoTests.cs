/*
 * Builds the day board from a day snapshot with a fixed date. Lessons, overdue tasks and tasks due
 * are sorted into keyed sections, and count-only buckets and days off are handled. It also checks
 * the base address rules.
 */
using DalroLia.Core.Selleno;
using Xunit;

namespace DalroLia.Tests.Areas;

public sealed class SellenoTests
{
    /// <summary>
    /// Monday, 4 March 2030, the date that decides between "due today" and "upcoming".
    /// </summary>
    private static readonly DateOnly Today = new(2030, 3, 4);

    [Fact]
    public void Board_FromTodaySnapshot_ShowsLessons_AndTheOverdueTaskAsOverdue()
    {
        var snapshot = new SellenoTodaySnapshot
        {
            DayLabel = "Montag, 4. März",
            IsSchoolDay = true,
            User = new SellenoUser { Type = "student", DisplayName = "Lea Gruber", ClassName = "3B" },
            DashboardLink = "https://www.selleno.com/app",
            TasksLink = "https://www.selleno.com/app/tasks",
            Lessons =
            [
                new SellenoLesson { Id = "l1", Period = "1", Start = "08:00", End = "08:50", Subject = "Mathematik", State = "past", Date = "2030-03-04" },
                new SellenoLesson { Id = "l2", Period = "2", Start = "08:55", End = "09:45", Subject = "Deutsch", State = "next", Date = "2030-03-04" },
            ],
            TasksOverdue = new SellenoBucket(1, [new SellenoItem { Id = "t1", Title = "Aufsatz", Subject = "Deutsch", Due = "2030-03-01", DueState = "overdue" }]),
            TasksDueToday = new SellenoBucket(2,
            [
                new SellenoItem { Id = "t2", Title = "Arbeitsblatt", Due = "2030-03-04" },
                new SellenoItem { Id = "t3", Title = "Referat", Due = "2030-03-08" },
            ]),
        };

        var board = SellenoBoard.Build(snapshot, Today);

        Assert.False(board.SchoolFree);
        var overdue = Assert.Single(board.Sections.Single(s => s.Key == "tasks-overdue").Rows);
        // The due date "2030-03-01" is shown as "01.03.2030" in the overdue tone.
        Assert.Equal(("Aufsatz", SellenoDateTone.Overdue, "01.03.2030"), (overdue.Title, overdue.DateTone, overdue.DueText));
        Assert.Equal("t1", overdue.Resource!.Id);

        // Ein Termin in der Zukunft wandert von „heute fällig“ nach „kommend“.
        Assert.Equal(["Arbeitsblatt"], board.Sections.Single(s => s.Key == "tasks-due").Rows.Select(r => r.Title));
        Assert.Equal(["Referat"], board.Sections.Single(s => s.Key == "tasks-upcoming").Rows.Select(r => r.Title));

        // Die nächste Stunde ist hervorgehoben.
        var lessons = board.Sections.Single(s => s.Key == "lessons").Rows;
        // The lesson with state "next" is highlighted and the past one is not.
        Assert.Contains(lessons, r => r.Highlight && r.Title.Contains("Deutsch"));
        Assert.DoesNotContain(lessons, r => r.Highlight && r.Title.Contains("Mathematik"));
    }

    [Fact]
    public void CountOnlyBucket_AndSchoolFreeDay()
    {
        // A bucket with a count of 3 and no items, on a day that is not a school day.
        var board = SellenoBoard.Build(new SellenoTodaySnapshot
        {
            IsSchoolDay = false,
            FreeLabel = "Ferien",
            TasksOverdue = new SellenoBucket(3, []),
        }, Today);

        Assert.True(board.SchoolFree);
        var section = board.Sections.Single(s => s.Key == "tasks-overdue");
        // The section keeps the count of 3 and shows it as a single count-only row.
        Assert.Equal(3, section.Count);
        Assert.True(Assert.Single(section.Rows).CountOnly);
    }

    [Theory]
    [InlineData("http://www.selleno.com", false, SellenoBaseError.NotHttps)]
    [InlineData("https://user:pw@www.selleno.com", false, SellenoBaseError.UserInfo)]
    [InlineData("", true, SellenoBaseError.None)]
    public void BaseAddress_IsChecked(string input, bool ok, SellenoBaseError error)
    {
        // http fails with NotHttps and an address with user info fails with UserInfo. Empty input
        // is accepted with no error.
        Assert.Equal(ok, SellenoLinks.TryNormalizeBase(input, out _, out var actual));
        Assert.Equal(error, actual);
    }
}
