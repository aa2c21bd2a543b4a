/*
 * Turns one day's snapshot into a board model with three parts: a Monday-to-Friday week grid of
 * lesson cards, an ordered list of keyed sections (lessons, daily plan, tasks, tests, feedback,
 * grades) and the person fields. Build is the entry point. It first decides whether the day is
 * school-free, because both the week grid and the lessons section depend on that. It then appends
 * the sections in a fixed call order, and re-splits the due-today tasks by their dates against
 * today. Week building places each lesson in a weekday column and folds back-to-back periods with
 * the same subject, room and classes into one card. The public helpers then read the finished rows
 * and model.
 */
using System.Globalization;

namespace DalroLia.Core.Selleno;

public static class SellenoBoard
{
    /// <summary>
    /// Sets the column order of the week grid. Weekend days never get a column, because SchoolDay
    /// maps Saturday and Sunday to null and ParseWeekday knows no weekend names.
    /// </summary>
    private static readonly DayOfWeek[] SchoolWeek =
    [
        DayOfWeek.Monday,
        DayOfWeek.Tuesday,
        DayOfWeek.Wednesday,
        DayOfWeek.Thursday,
        DayOfWeek.Friday,
    ];

    /// <summary>
    /// Used only for the column labels, so these are German day names whatever the current culture
    /// of the process is.
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// When today is null, the local date from DateTime.Now decides which due-today tasks move to
    /// upcoming. Passing a fixed date makes that split repeatable.
    /// </summary>
    public static SellenoBoardModel Build(SellenoTodaySnapshot snapshot, DateOnly? today = null)
    {
        // This link serves both as the section link and as the per-row fallback for all task and
        // test buckets.
        var taskLink = snapshot.TasksLink ?? snapshot.DashboardLink;
        var sections = new List<SellenoSection>();
        // The board follows what the page shows: a day the page marks as free, or a
        // page that rendered no lessons, counts as school-free.
        var schoolFree = snapshot.IsSchoolDay == false || snapshot.Lessons.Count == 0;
        // BuildWeek receives the same schoolFree flag. When it is set, the highlighted column
        // becomes Free and none of its lessons are placed or counted.
        var week = BuildWeek(snapshot, schoolFree);

        // When the page marks the day as free but still lists lessons, those lessons are left out
        // of the lessons section as well.
        if (!schoolFree)
        {
            AddLessons(sections, snapshot.Lessons, snapshot.TimetableLink);
        }

        // The daily-plan buckets pass taskResource false, so their rows carry no Resource. Their
        // link falls back to the dashboard.
        AddBucket(sections, "daily-plan-overdue", snapshot.DailyPlanOverdue, snapshot.DailyPlanLink ?? snapshot.DashboardLink, taskResource: false);
        AddBucket(sections, "daily-plan-today", snapshot.DailyPlanToday, snapshot.DailyPlanLink ?? snapshot.DashboardLink, taskResource: false);
        AddBucket(sections, "daily-plan-upcoming", snapshot.DailyPlanUpcoming, snapshot.DailyPlanLink ?? snapshot.DashboardLink, taskResource: false);
        AddBucket(sections, "tasks-overdue", snapshot.TasksOverdue, taskLink);
        // Only the due-today and upcoming task buckets are re-split. The overdue bucket above
        // keeps the page's grouping.
        var (due, upcoming) = SplitByDueDate(snapshot, (today ?? DateOnly.FromDateTime(DateTime.Now)));
        AddBucket(sections, "tasks-due", due, taskLink);
        AddBucket(sections, "tasks-upcoming", upcoming, taskLink);
        AddBucket(sections, "tests-today", snapshot.TestsToday, taskLink);
        AddBucket(sections, "tests-upcoming", snapshot.TestsUpcoming, taskLink);
        // Feedback and grades come last, and both depend on the user's role.
        AddFeedback(sections, snapshot);
        AddGrades(sections, snapshot);

        // The person strings pass through Blank, so whitespace-only values become null and all
        // other values are trimmed.
        return new SellenoBoardModel
        {
            DayLabel = snapshot.DayLabel,
            IsSchoolDay = snapshot.IsSchoolDay,
            PersonLine = FormatPerson(snapshot.User),
            DisplayName = Blank(snapshot.User?.DisplayName),
            RoleType = Blank(snapshot.User?.Type),
            School = Blank(snapshot.User?.School),
            ClassName = Blank(snapshot.User?.ClassName),
            DashboardLink = snapshot.DashboardLink,
            SchoolFree = schoolFree,
            FreeLabel = Blank(snapshot.FreeLabel),
            Week = week,
            Sections = sections,
        };
    }

    // A due date is a per-task fact, so the overview's "Heute fällig" line may not
    // trust the page's grouping: when any item in it dates in the future, the item
    // moves to Kommend, appended after the items already listed there.
    private static (SellenoBucket Due, SellenoBucket Upcoming) SplitByDueDate(
        SellenoTodaySnapshot snapshot,
        DateOnly today)
    {
        // An empty item list, including a bucket that only carries a count, returns both page
        // buckets unchanged.
        var recorded = snapshot.TasksDueToday;
        if (recorded.Items.Count == 0)
        {
            return (recorded, snapshot.TasksUpcoming);
        }

        var stays = new List<SellenoItem>();
        var moved = new List<SellenoItem>();
        foreach (var item in recorded.Items)
        {
            // Only a positive day count moves an item. Zero, negative or null results leave it
            // under due today.
            var days = SellenoDue.DaysUntil(item.Due, today);
            (days is > 0 ? moved : stays).Add(item);
        }

        // When nothing moves, the original bucket objects are returned, so any page-reported
        // counts survive.
        if (moved.Count == 0)
        {
            return (recorded, snapshot.TasksUpcoming);
        }

        var upcoming = snapshot.TasksUpcoming;
        // Items the page already listed as upcoming stay first, and the moved items follow in
        // their original order.
        var combined = upcoming.Items.Concat(moved).ToList();
        // The new due count is simply stays.Count. The upcoming count is the larger of the page
        // count and the listed items, plus the moved items. For example, a page count of 5 with 3
        // listed items and 2 moved items gives 7.
        return (
            new SellenoBucket(stays.Count, stays),
            new SellenoBucket(Math.Max(upcoming.Count ?? 0, upcoming.Items.Count) + moved.Count, combined));
    }

    /// A row is clickable exactly when its link can be opened.
    public static bool IsClickable(SellenoRow row) => SellenoLinks.CanOpen(row.Link);

    /// <summary>
    /// Returns the sanitized form of the link. The row itself keeps its raw Link.
    /// </summary>
    public static string? ClickLink(SellenoRow row) => SellenoLinks.Sanitize(row.Link);

    /// The class shown with the subject is the row's own; when a combination teaches
    /// several classes it says how many more rather than pretending it is only one.
    public static string? ClassLabel(SellenoRow row)
    {
        // For example, the class names 7a, 7b and 7c give the label "7a +2". An empty list gives
        // null.
        var names = ClassList(row);
        return names.Count switch
        {
            0 => null,
            1 => names[0],
            _ => names[0] + " +" + (names.Count - 1).ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// A non-empty ClassNames list wins over ClassName. A blank single name gives an empty list.
    /// ClassNamesOf applies the same rule to lessons.
    /// </summary>
    public static IReadOnlyList<string> ClassList(SellenoRow row)
    {
        if (row.ClassNames.Count > 0)
        {
            return row.ClassNames;
        }

        return string.IsNullOrWhiteSpace(row.ClassName) ? [] : [row.ClassName];
    }

    /// Everything a glance records about the board, counted and never assumed: how many
    /// rows exist and how many of them actually carry a link. "6 of 13" is the fact the
    /// operator checks against the homepage; "13 links" would be an assumption.
    public static string LinkReport(SellenoBoardModel board)
    {
        // The week cards are counted instead of the lessons section, which is skipped below
        // because its rows come from the same lessons.
        var rows = board.Week.Columns.SelectMany(column => column.Cards).ToList();
        var parts = new List<string>
        {
            $"Stundenplan: {rows.Count} Karten, {rows.Count(IsClickable)} mit https",
        };
        foreach (var section in board.Sections)
        {
            if (section.Key == "lessons")
            {
                continue;
            }

            parts.Add($"{section.Key}: {section.Rows.Count} Zeilen, {section.Rows.Count(IsClickable)} mit https");
        }

        return string.Join("; ", parts);
    }

    /// <summary>
    /// The comparison ignores case, and a null role gives false.
    /// </summary>
    public static bool ShowsAttendance(string? roleType) =>
        string.Equals(roleType, "teacher", StringComparison.OrdinalIgnoreCase);

    public static bool ShowsFailureText(bool hasProblem) => hasProblem;

    private static string? FormatPerson(SellenoUser? user)
    {
        if (user is null)
        {
            return null;
        }

        // Join drops blank parts, so a user with only a school gives just that school. When every
        // part is blank, the resulting empty string becomes null.
        var line = Join(" · ", user.DisplayName, user.School, user.ClassName, SellenoText.RoleLabel(user.Type));
        return string.IsNullOrWhiteSpace(line) ? null : line;
    }

    private static void AddFeedback(List<SellenoSection> sections, SellenoTodaySnapshot snapshot)
    {
        var user = snapshot.User;
        // Without a user, or with an unknown role, both flags become true and both feedback counts
        // may appear. The null-forgiving operator below holds because known is true only when user
        // is not null.
        var known = user?.HasKnownRole ?? false;
        var teaches = !known || user!.IsTeacher;
        var studies = !known || user!.IsStudent;

        // A count of zero or less adds no section.
        if (teaches && snapshot.PendingFeedbackCount > 0)
        {
            AddCount(sections, "feedback", snapshot.PendingFeedbackCount, snapshot.FeedbackLink ?? snapshot.DashboardLink);
        }

        if (studies && snapshot.AvailableFeedbackCount > 0)
        {
            AddCount(sections, "feedback-available", snapshot.AvailableFeedbackCount, snapshot.FeedbackLink ?? snapshot.DashboardLink);
        }
    }

    private static void AddGrades(List<SellenoSection> sections, SellenoTodaySnapshot snapshot)
    {
        var user = snapshot.User;
        // Grades are hidden only for a user whose role is known and who is not a student. A
        // missing user or an unknown role still shows them.
        if (user?.HasKnownRole == true && !user.IsStudent)
        {
            return;
        }

        if (snapshot.Grades.Subjects.Count == 0)
        {
            return;
        }

        var rows = new List<SellenoRow>();
        foreach (var grade in snapshot.Grades.Subjects)
        {
            // The name falls back to the Id, and a subject with neither is skipped.
            var label = string.IsNullOrWhiteSpace(grade.Name) ? grade.Id : grade.Name;
            if (string.IsNullOrWhiteSpace(label))
            {
                continue;
            }

            var gradeText = FormatGrade(grade.CurrentGrade);
            var pointsText = FormatGrade(grade.Points);
            // For example, a grade of "2,3" and points of "11" read "2,3 · 11 Punkte", followed by
            // the source label when there is one.
            var sub = Join(" · ", gradeText, pointsText == null ? null : pointsText + " Punkte", SellenoText.GradeSource(grade.Source));
            // The link falls back from the subject's own link to the grades page link and then to
            // the dashboard link.
            var link = grade.Link ?? snapshot.Grades.Link ?? snapshot.DashboardLink;
            rows.Add(new SellenoRow(label, sub, link, Highlight: false)
            {
                Subject = label,
                GradeText = gradeText,
                PointsText = pointsText,
                GradeSource = Blank(grade.Source),
            });
        }

        if (rows.Count > 0)
        {
            // The grades section has no link of its own. Each row carries its own link.
            sections.Add(new SellenoSection("grades", null, rows) { Count = rows.Count });
        }
    }

    private static void AddCount(List<SellenoSection> sections, string key, int count, string? link)
    {
        // A count section holds a single CountOnly row whose title is the number and whose link
        // equals the section link.
        sections.Add(new SellenoSection(
            key,
            link,
            [new SellenoRow(count.ToString(CultureInfo.InvariantCulture), string.Empty, link, Highlight: false, CountOnly: true)])
        { Count = count });
    }

    private static void AddLessons(List<SellenoSection> sections, IReadOnlyList<SellenoLesson> lessons, string? pageLink)
    {
        var rows = new List<SellenoRow>();
        // Unlike the week grid, this section lists one row per lesson and does not fold
        // consecutive periods.
        foreach (var lesson in lessons)
        {
            var row = LessonRow(lesson, pageLink);
            if (row is not null)
            {
                rows.Add(row);
            }
        }

        if (rows.Count > 0)
        {
            // LinkReport skips the "lessons" key by name.
            sections.Add(new SellenoSection("lessons", null, rows) { Count = rows.Count });
        }
    }

    private static SellenoWeek BuildWeek(SellenoTodaySnapshot snapshot, bool schoolFree)
    {
        // A date in yyyy-MM-dd format wins over the day label. When neither yields a weekday, no
        // column is highlighted, and lessons without their own day land in no column.
        var snapshotDay = SchoolDay(snapshot.Date) ?? ParseWeekday(snapshot.DayLabel);
        var columns = new List<SellenoWeekColumn>();
        var attendanceTotal = 0;
        var open = 0;
        foreach (var day in SchoolWeek)
        {
            var highlight = snapshotDay == day;
            var placed = new List<SellenoLesson>();
            // On the highlighted day of a school-free snapshot, no lessons are placed, so none of
            // them count toward attendance.
            if (!(highlight && schoolFree))
            {
                foreach (var lesson in snapshot.Lessons)
                {
                    // LessonDay falls back to the snapshot's day, so a lesson without a date or
                    // weekday lands in the highlighted column.
                    if (LessonDay(lesson, snapshotDay) == day)
                    {
                        placed.Add(lesson);
                    }
                }
            }

            // A column with lessons shows them; a column with neither lessons nor a
            // free marker has nothing to claim (Unknown).
            var merged = MergeDay(placed, snapshot.TimetableLink);
            SellenoColumnState state;
            if (highlight && schoolFree)
            {
                state = SellenoColumnState.Free;
                // A Free column always has empty Cards.
                merged.Clear();
            }
            else if (merged.Count > 0)
            {
                state = SellenoColumnState.Lessons;
                // Attendance is counted only over lessons that report it.
                foreach (var lesson in placed)
                {
                    // Attendance is tallied per placed lesson, not per card, so a folded double
                    // period counts twice. A column whose lessons yield no card adds nothing.
                    if (lesson.AttendanceCompleted != null)
                    {
                        attendanceTotal++;
                        if (lesson.AttendanceCompleted == false)
                        {
                            open++;
                        }
                    }
                }
            }
            else
            {
                state = SellenoColumnState.Unknown;
            }

            columns.Add(new SellenoWeekColumn
            {
                Day = day,
                Highlight = highlight,
                Label = German.DateTimeFormat.GetDayName(day),
                State = state,
                FreeLabel = state == SellenoColumnState.Free ? Blank(snapshot.FreeLabel) : null,
                Cards = merged,
            });
        }

        // Unknown columns are dropped, so Columns can hold fewer than five days. Free columns are
        // kept.
        var visible = columns.Where(column => column.State != SellenoColumnState.Unknown).ToList();
        // Collects the distinct period labels of the visible cards, ordered by their first period
        // number, with unparseable labels last and ties broken ordinally. For example, "5",
        // "3.–4." and "1" become "1", "3.–4.", "5".
        var periods = visible.SelectMany(column => column.Cards)
            .Select(row => row.Period)
            .Where(period => !string.IsNullOrWhiteSpace(period))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(PeriodOrder)
            .ThenBy(period => period, StringComparer.Ordinal)
            .Cast<string>()
            .ToList();

        return new SellenoWeek
        {
            Columns = visible,
            Periods = periods,
            AttendanceOpen = open,
            AttendanceTotal = attendanceTotal,
        };
    }

    private static List<SellenoRow> MergeDay(IReadOnlyList<SellenoLesson> lessons, string? pageLink)
    {
        // Lessons are sorted by start period. Those with no parseable period go last, and the
        // input index keeps equal starts in their original order.
        var ordered = lessons
            .Select((lesson, index) => (Lesson: lesson, Index: index))
            .OrderBy(item => PeriodSpan(item.Lesson.Period)?.Start ?? int.MaxValue)
            .ThenBy(item => item.Index)
            .Select(item => item.Lesson)
            .ToList();

        var rows = new List<SellenoRow>();
        for (var i = 0; i < ordered.Count; i++)
        {
            var run = new List<SellenoLesson> { ordered[i] };
            int? end = PeriodSpan(ordered[i].Period)?.End;
            // Runs grow greedily while the next lesson is in the same slot and starts right after
            // the current end. For example, periods 1, 2 and 4 of one subject give a card for 1–2
            // and a separate card for 4.
            while (i + 1 < ordered.Count && CanFold(run[^1], ordered[i + 1], end))
            {
                i++;
                run.Add(ordered[i]);
                end = PeriodSpan(ordered[i].Period)?.End;
            }

            // A run in which no lesson has content produces no card.
            var folded = MergedRow(run, pageLink);
            if (folded is not null)
            {
                rows.Add(folded);
            }
        }

        return rows;
    }

    private static bool CanFold(SellenoLesson previous, SellenoLesson next, int? previousEnd)
    {
        // A lesson without a parseable period never starts or extends a run.
        if (previousEnd is null || !SameSlot(previous, next))
        {
            return false;
        }

        var start = PeriodSpan(next.Period)?.Start;
        return start is int value && value == previousEnd + 1;
    }

    /// <summary>
    /// Subject and room are compared after trimming and without regard to case. Two blank values
    /// count as equal.
    /// </summary>
    private static bool SameSlot(SellenoLesson left, SellenoLesson right) =>
        string.Equals(Blank(left.Subject), Blank(right.Subject), StringComparison.OrdinalIgnoreCase)
        && string.Equals(Blank(left.Room), Blank(right.Room), StringComparison.OrdinalIgnoreCase)
        && SameClasses(left, right);

    private static bool SameClasses(SellenoLesson left, SellenoLesson right)
    {
        var leftClasses = ClassNamesOf(left);
        var rightClasses = ClassNamesOf(right);
        // Class lists are compared position by position, so the same classes in a different order
        // do not fold.
        if (leftClasses.Count != rightClasses.Count)
        {
            return false;
        }

        for (var index = 0; index < leftClasses.Count; index++)
        {
            if (!string.Equals(leftClasses[index], rightClasses[index], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    private static IReadOnlyList<string> ClassNamesOf(SellenoLesson lesson)
    {
        if (lesson.ClassNames.Count > 0)
        {
            return lesson.ClassNames;
        }

        return string.IsNullOrWhiteSpace(lesson.ClassName) ? [] : [lesson.ClassName];
    }

    // The run keeps what the lessons say: the combined group (every class taught),
    // one Mappe, one day. The merged line reads
    // period · subject · class · room — and nothing a lesson did not say.
    private static SellenoRow? MergedRow(IReadOnlyList<SellenoLesson> run, string? pageLink)
    {
        var first = run[0];
        var last = run[^1];
        // The run is kept when any of its lessons has content. Subject, room and class are then
        // taken from the first lesson, since SameSlot keeps them equal across the run.
        if (!run.Any(lesson => lesson.HasContent))
        {
            return null;
        }

        var period = FoldedPeriod(run);
        var subject = Blank(first.Subject);
        var room = Blank(first.Room);
        var className = Blank(first.ClassName);
        var title = Join(" · ", period, subject, className, room);
        // The time spans from the first lesson's start to the last lesson's end, for example
        // "08:00–09:30".
        var time = JoinTime(Blank(first.Start), Blank(last.End));
        var state = MergeState(run);
        var link = FoldedLink(run, pageLink);
        // A card with neither a title nor a link is dropped.
        if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(link))
        {
            return null;
        }

        return new SellenoRow(
            string.IsNullOrWhiteSpace(title) ? time ?? string.Empty : title,
            string.Empty,
            link,
            Highlight: state == "next")
        {
            TimeRange = time,
            Period = period,
            LessonState = state,
            AttendanceCompleted = FoldedAttendance(run),
            ClassName = className,
            ClassNames = ClassNamesOf(first),
            Subject = subject,
            Room = room,
            Resource = run.Select(lesson => lesson.Launch).FirstOrDefault(launch => launch is not null),
        };
    }

    private static string? FoldedPeriod(IReadOnlyList<SellenoLesson> run)
    {
        // For example, periods "1" and "2" give "1.–2.", and a single "3" gives "3". When either
        // end cannot be parsed, the first lesson's trimmed label is used.
        var start = PeriodSpan(run[0].Period);
        var end = PeriodSpan(run[^1].Period);
        if (start is null || end is null)
        {
            return Blank(run[0].Period);
        }

        return start.Value.Start == end.Value.End
            ? start.Value.Start.ToString(CultureInfo.InvariantCulture)
            : $"{start.Value.Start}.–{end.Value.End}.";
    }

    private static string? FoldedLink(IReadOnlyList<SellenoLesson> run, string? pageLink)
    {
        // Takes the first lesson link that is not rejected and can be opened. The page link is
        // used only when no lesson in the run rejected its link.
        foreach (var lesson in run)
        {
            if (!lesson.LinkRejected && SellenoLinks.CanOpen(lesson.Link))
            {
                return lesson.Link;
            }
        }

        return run.Any(lesson => lesson.LinkRejected) ? null : pageLink;
    }

    private static bool? FoldedAttendance(IReadOnlyList<SellenoLesson> run)
    {
        // Any false makes the result false, otherwise any true gives true, and a run with no
        // reports gives null.
        bool? result = null;
        foreach (var lesson in run)
        {
            if (lesson.AttendanceCompleted is not bool value)
            {
                continue;
            }

            if (value == false)
            {
                return false;
            }

            result = true;
        }

        return result;
    }

    private static string? MergeState(IReadOnlyList<SellenoLesson> run)
    {
        // The most urgent state wins, from current through next and upcoming to past. For example,
        // past plus current gives current. Unrecognised states rank last and yield null.
        string? best = null;
        var bestRank = int.MaxValue;
        foreach (var lesson in run)
        {
            var state = NormalizeState(lesson.State);
            var rank = state switch
            {
                "current" => 0,
                "next" => 1,
                "upcoming" => 2,
                "past" => 3,
                _ => 4,
            };
            if (rank < bestRank)
            {
                bestRank = rank;
                best = rank == 4 ? null : state;
            }
        }

        return best;
    }

    /// <summary>
    /// Holds inclusive period numbers. A single period has Start equal to End.
    /// </summary>
    private readonly record struct PeriodRange(int Start, int End);

    private static PeriodRange? PeriodSpan(string? period)
    {
        if (string.IsNullOrWhiteSpace(period))
        {
            return null;
        }

        // Accepts forms such as "3", "3.", "3-4" and "3.–4.", with a hyphen, en dash or em dash.
        // More than two parts, or an end below the start, give null.
        var parts = period.Trim().TrimEnd('.').Split(
            ["–", "—", "-"],
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1
            && int.TryParse(parts[0].TrimEnd('.'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var single))
        {
            return new PeriodRange(single, single);
        }

        if (parts.Length == 2
            && int.TryParse(parts[0].TrimEnd('.'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var start)
            && int.TryParse(parts[1].TrimEnd('.'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var end)
            && end >= start)
        {
            return new PeriodRange(start, end);
        }

        return null;
    }

    private static SellenoRow? LessonRow(SellenoLesson lesson, string? pageLink)
    {
        // A lesson without content yields no row at all.
        if (!lesson.HasContent)
        {
            return null;
        }

        var time = JoinTime(lesson.Start, lesson.End);
        // The title order here is period, time, class, subject, room. Folded cards use period,
        // subject, class, room.
        var title = Join(" · ", lesson.Period, time, lesson.ClassName, lesson.Subject, lesson.Room);
        // A rejected link gives no link even when a page link exists. Otherwise the lesson's own
        // link or the page link is used without a CanOpen check.
        var link = lesson.LinkRejected ? null : (lesson.Link ?? pageLink);
        if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(link))
        {
            return null;
        }

        // Highlight comes from IsNext, not from the normalized State.
        return new SellenoRow(title, string.Empty, link, Highlight: lesson.IsNext)
        {
            TimeRange = time,
            Period = Blank(lesson.Period),
            LessonState = NormalizeState(lesson.State),
            AttendanceCompleted = lesson.AttendanceCompleted,
            ClassName = Blank(lesson.ClassName),
            ClassNames = lesson.ClassNames,
            Subject = Blank(lesson.Subject),
            Room = Blank(lesson.Room),
            Resource = lesson.Launch,
        };
    }

    /// <summary>
    /// The precedence is the lesson's date, then its weekday text, then the snapshot's day.
    /// </summary>
    private static DayOfWeek? LessonDay(SellenoLesson lesson, DayOfWeek? snapshotDay) =>
        SchoolDay(lesson.Date) ?? ParseWeekday(lesson.Weekday) ?? snapshotDay;

    private static DayOfWeek? SchoolDay(string? date)
    {
        // Only the exact yyyy-MM-dd format parses. A weekend date also gives null, so the caller
        // falls through to the next source.
        if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
        {
            return null;
        }

        return value.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday ? null : value.DayOfWeek;
    }

    private static DayOfWeek? ParseWeekday(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Accepts English and German full day names and two-letter German abbreviations, ignoring
        // case and a trailing dot. For example, "Mo." gives Monday.
        return text.Trim().TrimEnd('.').ToLowerInvariant() switch
        {
            "monday" or "montag" or "mo" => DayOfWeek.Monday,
            "di" or "tuesday" or "dienstag" => DayOfWeek.Tuesday,
            "mi" or "wednesday" or "mittwoch" => DayOfWeek.Wednesday,
            "do" or "thursday" or "donnerstag" => DayOfWeek.Thursday,
            "friday" or "fr" or "freitag" => DayOfWeek.Friday,
            _ => null,
        };
    }

    private static int PeriodOrder(string? period) =>
        PeriodSpan(period)?.Start ?? int.MaxValue;

    private static void AddBucket(List<SellenoSection> sections, string key, SellenoBucket bucket, string? sectionLink, bool taskResource = true)
    {
        // A count-only bucket becomes one CountOnly row showing the number. This relies on
        // IsCountOnly implying that Count has a value.
        if (bucket.IsCountOnly)
        {
            sections.Add(new SellenoSection(key, sectionLink, [new SellenoRow(bucket.Count!.Value.ToString(CultureInfo.InvariantCulture), string.Empty, sectionLink, Highlight: false, CountOnly: true)]) { Count = bucket.Count.Value });
            return;
        }

        var rows = new List<SellenoRow>();
        foreach (var item in bucket.Items)
        {
            if (!item.HasContent)
            {
                continue;
            }

            var due = FormatDue(item.Due);
            // The title is the first non-blank value among title, subject, class, formatted due
            // date and link. An item with none of them is skipped.
            var title = First(item.Title, item.Subject, item.ClassName, due, item.Link);
            if (string.IsNullOrWhiteSpace(title))
            {
                continue;
            }

            // OtherThan keeps whichever value became the title from being repeated in the
            // subtitle.
            var sub = Join(" · ", OtherThan(title, item.Subject), OtherThan(title, item.ClassName), OtherThan(title, due), SellenoText.Submission(item.Submitted, item.Completed));
            // The conditional binds looser than ??, so a rejected link gives null, and otherwise
            // the item's own link or the section link is used.
            rows.Add(new SellenoRow(title, sub, item.LinkRejected ? null : item.Link ?? sectionLink, Highlight: false)
            {
                Subject = Blank(item.Subject),
                ClassName = Blank(item.ClassName),
                ClassNames = item.ClassNames,
                DueText = due,
                DateTone = Tone(key, item.DueState),
                Submitted = item.Submitted ?? false,
                Completed = item.Completed ?? false,
                Resource = taskResource ? SellenoResource.ForTask(item.Id) : null,
            });
        }

        if (rows.Count > 0)
        {
            sections.Add(new SellenoSection(key, sectionLink, rows) { Count = rows.Count });
        }
    }

    /// <summary>
    /// "done" is read as "past". Anything else outside the four known states becomes null.
    /// </summary>
    private static string? NormalizeState(string? state) => state?.Trim().ToLowerInvariant() switch
    {
        "current" => "current",
        "next" => "next",
        "upcoming" => "upcoming",
        "past" or "done" => "past",
        _ => null,
    };

    /// <summary>
    /// The item's own due state wins. Without one, the bucket key decides, and today, tasks-due and
    /// tests-today stay Neutral.
    /// </summary>
    private static SellenoDateTone Tone(string key, string? dueState) =>
        dueState?.Trim().ToLowerInvariant() switch
        {
            "overdue" => SellenoDateTone.Overdue,
            "upcoming" => SellenoDateTone.Upcoming,
            "due_today" or "today" => SellenoDateTone.Neutral,
            _ => key switch
            {
                "tasks-overdue" or "daily-plan-overdue" => SellenoDateTone.Overdue,
                "tasks-upcoming" or "tests-upcoming" or "daily-plan-upcoming" => SellenoDateTone.Upcoming,
                _ => SellenoDateTone.Neutral,
            },
        };

    private static string? FormatDue(string? due)
    {
        if (string.IsNullOrWhiteSpace(due))
        {
            return null;
        }

        // ISO dates are shown as dd.MM.yyyy. Any other text passes through unchanged.
        return DateOnly.TryParseExact(due, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
            : due;
    }

    private static string? FormatGrade(string? grade)
    {
        if (string.IsNullOrWhiteSpace(grade))
        {
            return null;
        }

        // Thousands separators are disallowed, so "1,5" reads as 1.5 and not 15. The output keeps
        // at most two decimals with a comma, so "2.50" becomes "2,5". Unparseable text returns as
        // given.
        return decimal.TryParse(grade.Replace(',', '.'), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value)
            ? value.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',')
            : grade;
    }

    /// <summary>
    /// When only one of start or end is set, that value is returned alone. When both are set, they
    /// are joined with an en dash.
    /// </summary>
    private static string? JoinTime(string? start, string? end)
    {
        if (string.IsNullOrWhiteSpace(start))
        {
            return string.IsNullOrWhiteSpace(end) ? null : end;
        }

        return string.IsNullOrWhiteSpace(end) ? start : start + "–" + end;
    }

    /// <summary>
    /// Returns the first non-blank value untrimmed, or null when all of them are blank.
    /// </summary>
    private static string? First(params string?[] parts) => parts.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));

    private static string? OtherThan(string title, string? value) =>
        string.IsNullOrWhiteSpace(value) || string.Equals(value, title, StringComparison.Ordinal) ? null : value;

    /// <summary>
    /// When every part is blank, the result is an empty string rather than null.
    /// </summary>
    private static string? Join(string separator, params string?[] parts) => string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>
    /// Trims the value and turns null, empty or whitespace-only text into null.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
