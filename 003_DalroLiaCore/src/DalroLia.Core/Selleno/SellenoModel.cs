/*
 * Holds the client-side model of the backend's today view, plus a file cache for its raw JSON.
 * SellenoTodayCache.Write wraps a payload in an envelope with the sync time and replaces the cache
 * file through a temporary file. TryRead reverses that and returns the payload as raw JSON text
 * together with the time. SellenoText turns raw backend codes into German labels and returns null
 * for unknown codes. The other classes are init-only data holders whose collections and buckets
 * default to shared empty instances; their HasContent properties report whether any of a fixed set
 * of fields is filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DalroLia.Core.Selleno
{
    public static class SellenoTodayCache
    {
        /// <summary>
        /// Parsing first makes invalid JSON throw before any file is touched, and lets the payload
        /// be embedded as a JSON value rather than a string. The envelope is {syncedAt, payload},
        /// with the time in round-trip "O" format.
        /// </summary>
        public static void Write(string path, string payloadJson, DateTimeOffset syncedAt)
        {
            using var document = JsonDocument.Parse(payloadJson);
            using var stream = new MemoryStream();
            // The writer is disposed, and so flushed, at the end of this block; reading the stream
            // before that could miss buffered bytes.
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteString("syncedAt", syncedAt.ToString("O", CultureInfo.InvariantCulture));
                writer.WritePropertyName("payload");
                document.RootElement.WriteTo(writer);
                writer.WriteEndObject();
            }

            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Writing a temporary file with a unique name next to the target and then moving it
            // with overwrite replaces the target in one step, so this method never leaves it half
            // written.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // If the write or the move fails, the finally block deletes the leftover temporary
            // file; after a successful move that file no longer exists.
            try
            {
                File.WriteAllBytes(temporary, stream.ToArray());
                File.Move(temporary, path, overwrite: true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Returns false, with an empty payload and default time, for a blank or missing path, a
        /// root or payload that is not an object, or a missing or unparseable syncedAt. Write
        /// accepts any JSON payload, but one that is not an object reads back as false.
        /// </summary>
        public static bool TryRead(string? path, out string payloadJson, out DateTimeOffset syncedAt)
        {
            payloadJson = string.Empty; syncedAt = default;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            // Only JSON, IO and access exceptions turn into false; any other exception propagates.
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("syncedAt", out var syncedAtElement)
                    || syncedAtElement.ValueKind != JsonValueKind.String
                    || !DateTimeOffset.TryParse(syncedAtElement.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out syncedAt))
                {
                    return false;
                }
                // GetRawText copies the payload text out, so it stays usable after the document is
                // disposed.
                payloadJson = payload.GetRawText();
                return true;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return false; }
        }
    }

    /// <summary>
    /// German display labels, kept as pure functions so the exact strings
    /// are unit-testable without a server round trip.
    /// </summary>
    public static class SellenoText
    {
        /// <summary>
        /// Exact match apart from case, with no trimming, so " student" gives null.
        /// </summary>
        public static string? RoleLabel(string? type) =>
            string.Equals(type, "student", StringComparison.OrdinalIgnoreCase) ? "Schüler"
            : string.Equals(type, "teacher", StringComparison.OrdinalIgnoreCase) ? "Lehrkraft"
            : null;

        /// <summary>
        /// Unlike RoleLabel, this trims and lower-cases first, so " Fixed " maps to fixiert. Null
        /// or unknown text gives null.
        /// </summary>
        public static string? GradeSource(string? source) => source?.Trim().ToLowerInvariant() switch
        {
            "fixed" => "fixiert",
            "calculated" => "berechnet",
            "unavailable" => "noch keiner",
            _ => null
        };

        /// <summary>
        /// Only true counts; null and false are skipped. Both true gives "abgegeben · erledigt",
        /// and neither gives null rather than an empty string.
        /// </summary>
        public static string? Submission(bool? submitted, bool? completed)
        {
            var parts = new List<string>();
            if (submitted == true) parts.Add("abgegeben");
            if (completed == true) parts.Add("erledigt");
            return parts.Count == 0 ? null : string.Join(" · ", parts);
        }
    }

    public sealed class SellenoUser
    {
        /// <summary>Raw backend type: "student" / "teacher" (exact, case-insensitive).</summary>
        public string? Type { get; init; }
        public string? DisplayName { get; init; }
        public string? School { get; init; }
        public string? ClassName { get; init; }
        /// <summary>
        /// The comparison is exact apart from case, so a Type with surrounding spaces counts as
        /// neither role.
        /// </summary>
        public bool IsStudent => IsType("student");
        public bool IsTeacher => IsType("teacher");
        public bool HasKnownRole => IsStudent || IsTeacher;
        private bool IsType(string expected) =>
            string.Equals(Type, expected, StringComparison.OrdinalIgnoreCase);
    }

    public sealed class SellenoLesson
    {
        public string? Id { get; init; }
        public string? Period { get; init; }
        public string? Start { get; init; }
        public string? End { get; init; }
        public string? ClassName { get; init; }
        public IReadOnlyList<string> ClassNames { get; init; } = Array.Empty<string>();
        public string? Subject { get; init; }
        public string? Room { get; init; }
        /// <summary>Server-decided lesson state, e.g. "next".</summary>
        public string? State { get; init; }
        public bool IsNext => string.Equals(State, "next", StringComparison.OrdinalIgnoreCase);
        public bool? AttendanceCompleted { get; init; }
        public string? Date { get; init; }
        public string? Weekday { get; init; }
        public string? Link { get; init; }
        public SellenoResource? Launch { get; init; }
        public bool LinkRejected { get; init; }
        /// <summary>
        /// Id, State, Date, Weekday, AttendanceCompleted, Launch and LinkRejected do not count
        /// here, so a lesson with only an id reports no content.
        /// </summary>
        public bool HasContent => !string.IsNullOrWhiteSpace(Period)
            || !string.IsNullOrWhiteSpace(Start)
            || !string.IsNullOrWhiteSpace(End)
            || !string.IsNullOrWhiteSpace(ClassName)
            || ClassNames.Count > 0
            || !string.IsNullOrWhiteSpace(Subject)
            || !string.IsNullOrWhiteSpace(Room)
            || !string.IsNullOrWhiteSpace(Link);
    }

    public sealed class SellenoItem
    {
        public string? Id { get; init; }
        public string? Title { get; init; }
        public string? ClassName { get; init; }
        public IReadOnlyList<string> ClassNames { get; init; } = Array.Empty<string>();
        public string? Subject { get; init; }
        public string? Due { get; init; }
        /// <summary>Server-decided due state.</summary>
        public string? DueState { get; init; }
        public bool? Completed { get; init; }
        public bool? Submitted { get; init; }
        public int? SubmissionCount { get; init; }
        public string? LastSubmissionAt { get; init; }
        public string? Link { get; init; }
        public bool LinkRejected { get; init; }
        /// <summary>
        /// Unlike lessons, an id alone counts here. Any set flag or count counts too, even false or
        /// zero; LinkRejected does not.
        /// </summary>
        public bool HasContent => !string.IsNullOrWhiteSpace(Id)
            || !string.IsNullOrWhiteSpace(Title)
            || !string.IsNullOrWhiteSpace(ClassName)
            || ClassNames.Count > 0
            || !string.IsNullOrWhiteSpace(Subject)
            || !string.IsNullOrWhiteSpace(Due)
            || !string.IsNullOrWhiteSpace(DueState)
            || !string.IsNullOrWhiteSpace(Link)
            || Completed.HasValue
            || Submitted.HasValue
            || SubmissionCount.HasValue
            || !string.IsNullOrWhiteSpace(LastSubmissionAt);
    }

    public sealed class SellenoGrade
    {
        public string? Id { get; init; }
        public string? Name { get; init; }
        public string? CurrentGrade { get; init; }
        /// <summary>fixed | calculated | unavailable.</summary>
        public string? Source { get; init; }
        public string? FixedGrade { get; init; }
        public string? FixedAt { get; init; }
        public string? CalculatedGrade { get; init; }
        public string? Points { get; init; }
        public string? GradingMode { get; init; }
        public string? Link { get; init; }
        /// <summary>
        /// Only these four fields count, so a grade with just points or a link reports no content.
        /// </summary>
        public bool HasContent => !string.IsNullOrWhiteSpace(Id)
            || !string.IsNullOrWhiteSpace(Name)
            || !string.IsNullOrWhiteSpace(CurrentGrade)
            || !string.IsNullOrWhiteSpace(Source);
    }

    public sealed class SellenoGrades
    {
        public IReadOnlyList<SellenoGrade> Subjects { get; init; } = Array.Empty<SellenoGrade>();
        public string? AsOf { get; init; }
        public string? Semester { get; init; }
        public string? Link { get; init; }
        /// <summary>
        /// A shared default instance, used by every snapshot that does not set Grades.
        /// </summary>
        public static SellenoGrades Empty { get; } = new();
    }

    /// <summary>
    /// One collapsible bucket: its server count and its cards. A positive count
    /// without any cards makes the bucket count-only.
    /// </summary>
    public sealed class SellenoBucket
    {
        public SellenoBucket(int? count, IReadOnlyList<SellenoItem> items)
        {
            Count = count;
            Items = items;
        }

        public int? Count { get; }
        public IReadOnlyList<SellenoItem> Items { get; }
        /// <summary>
        /// A null count is treated as zero. Count 3 with no items is count-only; count 0, or any
        /// item present, is not.
        /// </summary>
        public bool IsCountOnly => Items.Count == 0 && (Count ?? 0) > 0;
        /// <summary>
        /// Shared default with no count and no items, so it is not count-only.
        /// </summary>
        public static SellenoBucket Empty { get; } = new(null, Array.Empty<SellenoItem>());
    }

    public sealed class SellenoTodaySnapshot
    {
        public string? ApiVersion { get; init; }
        public DateTimeOffset? GeneratedAt { get; init; }
        public string? Timezone { get; init; }
        public string? Date { get; init; }
        public SellenoUser? User { get; init; }
        public IReadOnlyList<SellenoLesson> Lessons { get; init; } = Array.Empty<SellenoLesson>();
        public bool? IsSchoolDay { get; init; }
        public string? DayLabel { get; init; }
        public string? FreeLabel { get; init; }
        /// <summary>
        /// These counts are non-nullable, so an unset count is 0, whereas SellenoBucket.Count can
        /// be null.
        /// </summary>
        public int OpenTaskCount { get; init; }
        public int OverdueTaskCount { get; init; }
        public int DueTodayTaskCount { get; init; }
        public int UpcomingTaskCount { get; init; }
        public int PendingFeedbackCount { get; init; }
        public int AvailableFeedbackCount { get; init; }
        public string? DashboardLink { get; init; }
        public string? TasksLink { get; init; }
        public string? TimetableLink { get; init; }
        public string? FeedbackLink { get; init; }
        public string? DailyPlanLink { get; init; }
        /// <summary>
        /// Each bucket defaults to the shared empty bucket, so an unset bucket has zero items and
        /// is not count-only.
        /// </summary>
        public SellenoBucket TasksDueToday { get; init; } = SellenoBucket.Empty;
        public SellenoBucket TasksOverdue { get; init; } = SellenoBucket.Empty;
        public SellenoBucket TasksUpcoming { get; init; } = SellenoBucket.Empty;
        public SellenoBucket DailyPlanOverdue { get; init; } = SellenoBucket.Empty;
        public SellenoBucket DailyPlanToday { get; init; } = SellenoBucket.Empty;
        public SellenoBucket DailyPlanUpcoming { get; init; } = SellenoBucket.Empty;
        public SellenoBucket TestsToday { get; init; } = SellenoBucket.Empty;
        public SellenoBucket TestsUpcoming { get; init; } = SellenoBucket.Empty;
        public SellenoGrades Grades { get; init; } = SellenoGrades.Empty;
    }

    /// <summary>
    /// One weekday column of the week overview, with its label, state and lesson cards.
    /// </summary>
    public sealed class SellenoWeekColumn
    {
        public DayOfWeek Day { get; init; }
        public bool Highlight { get; init; }
        public string? Label { get; init; }
        public SellenoColumnState State { get; init; }
        public string? FreeLabel { get; init; }
        public IReadOnlyList<SellenoRow> Cards { get; init; } = Array.Empty<SellenoRow>();
    }

    public sealed class SellenoWeek
    {
        public IReadOnlyList<SellenoWeekColumn> Columns { get; init; } = Array.Empty<SellenoWeekColumn>();
        public int AttendanceOpen { get; init; }
        public int AttendanceTotal { get; init; }
        /// <summary>Period row labels shared across all columns.</summary>
        public IReadOnlyList<string> Periods { get; init; } = Array.Empty<string>();
        /// <summary>
        /// Shared default with no columns, no period labels and zero attendance counts.
        /// </summary>
        public static SellenoWeek Empty { get; } = new();
    }
}
