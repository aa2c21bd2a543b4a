/*
 * Immutable data shapes for a board view: the board model holds day, person and school details, a
 * week and an ordered list of sections, and each section groups rows whose optional init
 * properties are set only where a creator supplies them.
 */
using System.Collections.Generic;

namespace DalroLia.Core.Selleno;

public sealed record SellenoRow(
    string Title,
    string Detail,
    string Link,
    bool Highlight = false,
    bool CountOnly = false)
{
    public string Subject { get; init; }
    public string DueText { get; init; }
    public SellenoDateTone DateTone { get; init; }
    public bool Submitted { get; init; }
    public bool Completed { get; init; }
    public string TimeRange { get; init; }
    public string Period { get; init; }
    public string LessonState { get; init; }
    public bool? AttendanceCompleted { get; init; }
    public string ClassName { get; init; }
    /// <summary>
    /// Defaults to an empty list, so readers need no null check unless a creator sets null
    /// explicitly.
    /// </summary>
    public IReadOnlyList<string> ClassNames { get; init; } = [];
    public string Room { get; init; }
    public string GradeText { get; init; }
    public string GradeSource { get; init; }
    public string PointsText { get; init; }
    public SellenoResource Resource { get; init; }
}

public sealed record SellenoSection(string Key, string Link, IReadOnlyList<SellenoRow> Rows)
{
    /// <summary>
    /// Set separately from Rows, so it need not equal Rows.Count.
    /// </summary>
    public int Count { get; init; }
}

public sealed class SellenoBoardModel
{
    public string DayLabel { get; init; }
    public bool? IsSchoolDay { get; init; }
    public string PersonLine { get; init; }
    public string DisplayName { get; init; }
    public string RoleType { get; init; }
    public string School { get; init; }
    public string ClassName { get; init; }
    public string DashboardLink { get; init; }
    public bool SchoolFree { get; init; }
    public string FreeLabel { get; init; }
    /// <summary>
    /// Defaults to SellenoWeek.Empty, and Sections to an empty list, so an unset model has no null
    /// week or sections.
    /// </summary>
    public SellenoWeek Week { get; init; } = SellenoWeek.Empty;
    public IReadOnlyList<SellenoSection> Sections { get; init; } = [];
}
