/*
 * Builds the "Heute" start page entirely in code from two sources: briefing lines from
 * IBriefingService, and a Selleno dashboard that is first read from what is already held
 * (PeekAsync) and then fetched fresh (RefreshAsync). Each Render call clears the Sections panel
 * and recreates every card from the given dashboard plus the cached _lines. An epoch counter makes
 * sure that only the newest LoadAsync may render or show an error. The service's Updated event
 * re-renders on the UI thread. The fields _taskSegment, _tasksExpanded and _shown carry view state
 * from one render to the next, so switching a task segment or expanding the list redraws the
 * dashboard last shown. Clicks go through the main window's dispatcher to open mail, Teams chats,
 * people, Selleno pages or Selleno resources.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using DalroLia.App.Controls;
using DalroLia.App.Services;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using DalroLia.Core.Selleno;
using Windows.UI.ViewManagement;

namespace DalroLia.App.Views;

/// <summary>
/// Die Startseite „Heute": Statuskopf, Tageskacheln, Stundenplan, Tagesplan, Aufgaben,
/// Teams, Postfach, Kalender, Tests und Noten.
/// </summary>
public sealed partial class TodayPage : Page
{
    /// <summary>
    /// Number of task rows TasksCard shows before it offers the "show all" link. ExtraCard ignores
    /// this limit and always lists every row.
    /// </summary>
    private const int TaskPreview = 5;
    /// <summary>
    /// Caps the Teams list and the mail list. CalendarCard and HeldCard ignore it and show every
    /// matching line.
    /// </summary>
    private const int ListPreview = 6;

    /// <summary>
    /// Fixed German culture for weekday names and long dates, so these read the same whatever the
    /// user's current culture is. Ordering by title and the stale-time text in FailureText use the
    /// current culture instead.
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// Static cache for the mascot bitmap, shared by all page instances. Only the Image elements
    /// built in EmptyCore are new on each use.
    /// </summary>
    private static ImageSource? _mascot;

    /// <summary>
    /// Both services are resolved from App.Services while the field is initialised. The container
    /// must therefore be ready before the page is constructed, because GetRequiredService throws
    /// when a service is not registered.
    /// </summary>
    private readonly IBriefingService _briefing = App.Services.GetRequiredService<IBriefingService>();
    private readonly SellenoSyncService _selleno = App.Services.GetRequiredService<SellenoSyncService>();

    /// <summary>
    /// Briefing lines from the last LoadAsync. They start empty, so cards that read them show their
    /// empty states if Render runs before the first load finishes, for example when an Updated
    /// event comes first.
    /// </summary>
    private IReadOnlyList<BriefingLine> _lines = [];
    /// <summary>
    /// Key of the active task segment. It must be one of the three keys declared in TasksCard,
    /// because the empty-text lookup there uses First, which throws for any other key.
    /// </summary>
    private string _taskSegment = "tasks-overdue";
    /// <summary>
    /// Snapshot of the system animation setting, taken on each navigation. It decides whether
    /// task-row arrow icons fade in or simply appear.
    /// </summary>
    private bool _motion = true;
    /// <summary>
    /// Generation counter for loads. Each LoadAsync keeps its own value and, after every await,
    /// compares it with the field. Example: a first load (1) is still awaiting RefreshAsync when
    /// refresh starts a second (2); when the first resumes, 1 != 2, so it returns without
    /// rendering.
    /// </summary>
    private int _loadEpoch;
    /// <summary>
    /// Whether the task list shows all rows instead of the first TaskPreview. It is reset only when
    /// the segment actually changes.
    /// </summary>
    private bool _tasksExpanded;
    /// <summary>
    /// The dashboard last passed to Render. Segment switches and "show all" redraw from it, so they
    /// do not jump to a newer service state. It is null until the first render.
    /// </summary>
    private SellenoDashboard? _shown;

    public TodayPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Read again on every visit, so a changed system setting takes effect the next time the
        // page is opened.
        _motion = AnimationsOn();
        // Paired with the unsubscribe in OnNavigatedFrom, so each visit adds exactly one handler
        // and a page that has been left stops rendering.
        _selleno.Updated += OnSellenoUpdated;
        // Started without awaiting. LoadAsync catches its own exceptions, so nothing escapes from
        // this discarded task.
        _ = LoadAsync();
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        _selleno.Updated -= OnSellenoUpdated;
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// Der Abruf läuft im Hintergrund; dieses Ereignis sagt, dass es neue Stände gibt.
    /// </summary>
    private void OnSellenoUpdated(object? sender, EventArgs e)
    {
        // The doc comment says the fetch runs in the background, and XAML elements may only be
        // touched on the page's dispatcher thread, so the render is queued. The queued call reads
        // _selleno.Current when it runs, not when the event was raised.
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(() => Render(_selleno.Current));
            return;
        }

        Render(_selleno.Current);
    }

    private async Task LoadAsync()
    {
        // The increment is atomic. The later checks read the field directly and compare it with
        // this local value.
        var epoch = Interlocked.Increment(ref _loadEpoch);
        try
        {
            var lines = await _briefing.LoadAsync(DateTimeOffset.Now);
            _lines = lines;
            // A newer load started while the briefing call was awaited; that load owns the page
            // now.
            if (epoch != _loadEpoch)
            {
                return;
            }

            // Reached only by the newest load once its lines are in hand, and before anything is
            // rendered.
            await _briefing.MarkHeldShownAsync();

            // Erst was schon da ist (ohne Netz), dann der frische Abruf.
            var held = await _selleno.PeekAsync();
            // Second check: PeekAsync may have taken long enough for refresh to start another
            // load.
            if (epoch != _loadEpoch)
            {
                return;
            }

            // Shows the held state at once, so the page fills without waiting for the network. The
            // later Render(fresh) replaces it completely, because Render clears Sections first.
            Render(held);

            // Third await. Its result is rendered only if no newer load began in the meantime.
            var fresh = await _selleno.RefreshAsync();
            if (epoch != _loadEpoch)
            {
                return;
            }

            Render(fresh);
        }
        catch (Exception ex)
        {
            // Logs every exception from any step of the load under the "E-Mail" category. The
            // error view appears only for the current epoch, so a failing outdated load cannot
            // wipe a page that a newer load has already drawn.
            AppLog.Error("E-Mail", "Heute nicht geladen", ex);
            if (epoch == _loadEpoch)
            {
                ShowLoadError();
            }
        }
    }

    /// <summary>Wechselt das Aufgaben-Segment und zeichnet die Seite mit dem gezeigten Stand neu.</summary>
    private void SelectTasks(string key)
    {
        // Choosing another segment collapses the list. Choosing the active one again, for example
        // through the overdue KPI tile, keeps it expanded.
        if (!string.Equals(_taskSegment, key, StringComparison.Ordinal))
        {
            _tasksExpanded = false;
        }

        _taskSegment = key;
        // Rebuilds the whole page, not only the tasks card. Before the first render _shown is
        // null, so the service's Current is used.
        Render(_shown ?? _selleno.Current);
    }

    /// <summary>Fünf Zeilen genügen; wer mehr will, klappt die Liste auf.</summary>
    private void ShowAllTasks()
    {
        // Setting the flag alone changes nothing; the following Render makes TasksCard show every
        // ordered row.
        _tasksExpanded = true;
        Render(_shown ?? _selleno.Current);
    }

    private void Render(SellenoDashboard dash)
    {
        // Stored before anything is built, so clicks made on this render redraw this same
        // dashboard.
        _shown = dash;
        // Full rebuild: every card and every handler attached to the old elements is thrown away
        // and recreated.
        Sections.Children.Clear();
        // A board is derived only when the dashboard carries a snapshot. A null board drives the
        // fallbacks in each card: zero segment counts, the free-day timetable line, and no daily
        // plan, tests or grades.
        var board = dash.Snapshot is null ? null : SellenoBoard.Build(dash.Snapshot);
        if (board is not null)
        {
            // Genau ein Diagnose-Satz je Darstellung, keiner je Zeile.
            AppLog.Info("Selleno", SellenoBoard.LinkReport(board));
        }

        AddFull(PageHeader(dash, board));
        // Two ways to the failure band. With a board, SellenoBoard.ShowsFailureText decides from
        // the flag "stale or problem present". Without a board, only an explicit Problem shows it.
        // Example: no board, Stale true, Problem empty, so no band.
        if (board is not null && SellenoBoard.ShowsFailureText(dash.Stale || !string.IsNullOrWhiteSpace(dash.Problem)))
        {
            AddFull(FailureBand(FailureText(dash)));
        }
        else if (board is null && !string.IsNullOrWhiteSpace(dash.Problem))
        {
            AddFull(FailureBand(FailureText(dash)));
        }

        // SummaryBand returns null when the snapshot shows a day other than today.
        if (SummaryBand(dash, board) is { } summary)
        {
            AddFull(summary);
        }

        // The order of additions is the display order in the grid. Full-span items come first,
        // then the cards, which use the grid's default span.
        AddFull(KpiRow(dash, board));

        // The timetable, tasks, Teams and mail cards are always added. Calendar, held lines, daily
        // plan, tests and grades are added only when they have rows.
        Sections.Children.Add(TimetableCard(dash, board));

        // The daily plan merges rows from the overdue, today and upcoming sections, in the order
        // the board lists those sections.
        if (board is not null && ExtraCard(board, "daily-plan-overdue", "daily-plan-today", Strings.Get("Today_DailyPlan"), "\uE73A", "daily-plan-upcoming") is { } plan)
        {
            Sections.Children.Add(plan);
        }

        Sections.Children.Add(TasksCard(board));
        Sections.Children.Add(TeamsCard());
        Sections.Children.Add(MailCard());
        if (CalendarCard() is { } calendar)
        {
            Sections.Children.Add(calendar);
        }

        if (HeldCard() is { } held)
        {
            Sections.Children.Add(held);
        }

        // Tests merge the sections for today and upcoming. ExtraCard keeps the board's row order
        // and does not sort by due date.
        if (board is not null && ExtraCard(board, "tests-today", "tests-upcoming", Strings.Get("Today_TestsToday"), "\uE787") is { } tests)
        {
            Sections.Children.Add(tests);
        }

        // Grades need a board and at least one non-CountOnly row in a "grades" section.
        if (board is not null && GradesCard(board) is { } grades)
        {
            Sections.Children.Add(grades);
        }
    }

    /// <summary>
    /// Replaces everything, header and refresh button included, with a single sentence. The page
    /// stays this way until the next Render, which can also come from an Updated event.
    /// </summary>
    private void ShowLoadError()
    {
        Sections.Children.Clear();
        AddFull(new TextBlock { Text = Strings.Get("Today_LoadFailed"), TextWrapping = TextWrapping.Wrap, Foreground = Brush("NavyMidBrush") });
    }

    private void AddFull(UIElement element)
    {
        // A full span makes the element fill a whole row of the ResponsiveCardGrid. Cards added
        // directly to Sections keep their default span.
        ResponsiveCardGrid.SetCardSpan(element, CardSpan.Full);
        Sections.Children.Add(element);
    }

    /// <summary>
    /// Looked up in the page's own resources, while every brush comes from the application
    /// resources.
    /// </summary>
    private Style Ghost() => (Style)Resources["GhostRowStyle"];

    /// <summary>
    /// Jede Zeile trägt, worauf sie zeigt: ihren Stoff in Selleno, oder notfalls die eigene Seite.
    /// Keine Adresse, kein Eintrag.
    /// </summary>
    private UIElement TasksCard(SellenoBoardModel? board)
    {
        var stack = new StackPanel { Spacing = 12, VerticalAlignment = VerticalAlignment.Top };
        // The task card is built even without a board; its segment counters then all read 0.
        stack.Children.Add(CardHead("\uE8FD", Strings.Get("Today_CardTasks")));

        (string Key, string Label, string Empty)[] segments =
        [
            ("tasks-overdue", "Today_SegmentOverdue", "Today_TasksEmptyOverdue"),
            ("tasks-due", "Today_SegmentDue", "Today_TasksEmptyDue"),
            ("tasks-upcoming", "Today_SegmentSoon", "Today_TasksEmptySoon")
        ];

        // Stays null when there is no board or the board has no section with the active key.
        SellenoSection? selected = null;
        var segmentBar = new WrapPanel { Spacing = 8, StretchLastChild = false, LastChildMinWidth = 0 };
        foreach (var (key, label, _) in segments)
        {
            // The section is looked up by exact key. Without a board, every segment gets count 0.
            var section = board is null ? null : board.Sections.FirstOrDefault(item => item.Key == key);
            if (key == _taskSegment)
            {
                selected = section;
            }

            // The counter uses the section's reported Count when it is non-zero; otherwise it
            // counts the rows not marked CountOnly. Example: Count 0 with three rows, one of them
            // CountOnly, gives the label "… 2".
            var count = section?.Count ?? 0;
            if (count == 0 && section is not null)
            {
                count = section.Rows.Count(row => !row.CountOnly);
            }

            // The count is formatted with the invariant culture. The active segment gets the coral
            // pill.
            segmentBar.Children.Add(SegmentButton($"{Strings.Get(label)} {count.ToString(CultureInfo.InvariantCulture)}", key == _taskSegment, key));
        }

        stack.Children.Add(segmentBar);

        // Ordered drops CountOnly rows and sorts by due date, so ordered can be empty even when
        // the section holds rows.
        var ordered = Ordered(selected?.Rows);
        // The total prefers the reported Count, because a section may report more items than it
        // ships as visible rows. Example: Count 12 with only CountOnly rows gives an empty ordered
        // list and a total of 12.
        var total = selected is { Count: > 0 } ? selected.Count : ordered.Count;
        if (ordered.Count == 0)
        {
            var empty = segments.First(item => item.Key == _taskSegment).Empty;
            var sectionLink = selected?.Link;
            // Total 0 shows the empty state for the segment. A positive total with a section link
            // offers that link. A positive total without a link leaves only the segment bar.
            if (total == 0)
            {
                stack.Children.Add(EmptyCore(Strings.Get(empty)));
            }
            else if (!string.IsNullOrWhiteSpace(sectionLink))
            {
                // This link opens the section in Selleno, unlike the link further down, which
                // expands in place.
                stack.Children.Add(CoralLink(Strings.Format("Today_ShowAll", total), () => OpenLink(sectionLink)));
            }

            return Wrap(stack);
        }

        // Fünf Zeilen genügen, der Rest rückt hinter einen Klick.
        var shown = _tasksExpanded ? ordered.Count : Math.Min(TaskPreview, ordered.Count);
        var rows = new StackPanel { Spacing = 0 };
        // Hairlines go only between rows: the check i < shown - 1 leaves none after the last row.
        for (var i = 0; i < shown; i++)
        {
            rows.Children.Add(TaskLine(ordered[i]));
            if (i < shown - 1)
            {
                rows.Children.Add(Hairline());
            }
        }

        stack.Children.Add(rows);
        // The link counts every ordered row, not the section Count. Example: 8 rows show the first
        // five plus a link for all 8, which calls ShowAllTasks.
        if (!_tasksExpanded && ordered.Count > TaskPreview)
        {
            stack.Children.Add(CoralLink(Strings.Format("Today_ShowAll", ordered.Count), ShowAllTasks));
        }

        return Wrap(stack);
    }

    /// <summary>Ein Segmentknopf mit dem Zähler der Gruppe.</summary>
    private Button SegmentButton(string label, bool active, string key)
    {
        // The pill's colours mark the active segment. Its text, including the count, doubles as
        // the accessible name.
        var button = new RowButton
        {
            Style = Ghost(),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new Border
            {
                Height = 32,
                Padding = new Thickness(14, 0, 14, 0),
                CornerRadius = new CornerRadius(16),
                Background = Brush(active ? "CoralStrongBrush" : "MistBrush"),
                Child = new TextBlock
                {
                    Text = label,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Brush(active ? "WhiteBrush" : "NavyBrush")
                }
            }
        };
        AutomationProperties.SetName(button, label);
        var segment = key;
        // A click redraws the whole page through SelectTasks with this segment's key.
        button.Click += (_, _) => SelectTasks(segment);
        return button;
    }

    /// <summary>Fällig heißt fällig: die Relation zum Termin, das genaue Datum im Tooltip.</summary>
    private UIElement TaskLine(SellenoRow row)
    {
        // Returns the relative wording and sets the brush key for its colour in one call.
        var relative = RelativeDue(row, out var brushKey);
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(4, 8, 4, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Fixed 112-pixel column for the due text and the arrow icon; the title column takes the
        // rest.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = row.Title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Brush("NavyBrush")
        });

        // JoinParts drops the empty pieces, so a row with only a class label shows just that
        // label, and a row with none shows no detail line.
        var parts = JoinParts(SellenoBoard.ClassLabel(row), TaskSubject(row), SubmissionLabel(row));
        if (!string.IsNullOrWhiteSpace(parts))
        {
            var detail = new TextBlock
            {
                Text = parts,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush("NavyMidBrush")
            };

            // Liegt die Zeile mehreren Klassen zu, nennt der Tooltip jede einzeln.
            var classes = SellenoBoard.ClassList(row);
            // Lists each class on its own line in the tooltip, but only when there are two or
            // more.
            if (classes.Count >= 2)
            {
                ToolTipService.SetToolTip(detail, string.Join("\n", classes));
            }

            text.Children.Add(detail);
        }

        grid.Children.Add(text);

        var trailing = new StackPanel
        {
            Width = 112,
            VerticalAlignment = VerticalAlignment.Top
        };

        var due = new TextBlock
        {
            Text = relative,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Right,
            TextWrapping = TextWrapping.NoWrap,
            Foreground = Brush(brushKey)
        };
        // A parseable due text shows in the tooltip as a German long date (pattern "d. MMMM
        // yyyy"). An unparseable but non-empty text shows as is. Empty text gets no tooltip.
        if (SellenoDue.TryParse(row.DueText, out var dueDate))
        {
            ToolTipService.SetToolTip(due, dueDate.ToString("d. MMMM yyyy", German));
        }
        else if (!string.IsNullOrWhiteSpace(row.DueText))
        {
            ToolTipService.SetToolTip(due, row.DueText);
        }

        trailing.Children.Add(due);

        // Arrow icon hidden until hover. Because it is not hit-testable, it never catches the
        // pointer meant for the button.
        var icon = new FontIcon
        {
            Glyph = "\uE8A7",
            FontSize = 14,
            Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = Brush("NavyMidBrush"),
            IsHitTestVisible = false
        };

        // Without system animations the icon switches opacity instantly instead of fading over 150
        // ms.
        if (_motion)
        {
            icon.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(150) };
        }

        // The same condition, a Resource or an openable link, decides below whether the row
        // becomes a button. The icon appears only on rows that can be opened.
        var canOpen = SellenoLinks.CanOpen(row.Link);
        if (row.Resource is not null || canOpen)
        {
            trailing.Children.Add(icon);
        }

        Grid.SetColumn(trailing, 1);
        grid.Children.Add(trailing);

        // Öffnet die Zeile: der Stoff in Selleno, sonst die eigene Seite. Die Hoverhelle sitzt auf dem ganzen Button.
        if (row.Resource is null && !canOpen)
        {
            return grid;
        }

        // The hover tint sits on this border, which covers the whole row.
        var hover = new Border
        {
            Background = AvatarPaint.Transparent,
            CornerRadius = new CornerRadius(8),
            Child = grid
        };

        var button = new RowButton
        {
            Style = Ghost(),
            Content = hover
        };
        // The tooltip depends only on whether a Resource exists. Rows that open just a link get
        // the daily-plan tooltip.
        ToolTipService.SetToolTip(button, row.Resource is null ? Strings.Get("Today_OpenDailyPlan") : Strings.Get("Today_OpenTask"));
        AutomationProperties.SetName(button, row.Title);
        button.Click += (_, _) =>
        {
            // A Resource wins over the link when the row has both.
            if (row.Resource is { } resource)
            {
                OpenResource(resource);
            }
            else
            {
                OpenLink(row.Link);
            }
        };
        // Hover effects are bound to the button, so the tint and the icon follow the pointer
        // anywhere on the row.
        button.PointerEntered += (_, _) =>
        {
            hover.Background = Brush("MistBrush");
            icon.Opacity = 1;
        };
        button.PointerExited += (_, _) =>
        {
            hover.Background = AvatarPaint.Transparent;
            icon.Opacity = 0;
        };
        return button;
    }

    /// <summary>„Heute", „vor 2 Tagen", „morgen" — nie das rohe Datum als Kopfzeile.</summary>
    private static string RelativeDue(SellenoRow row, out string brushKey)
    {
        // Days from today's local date to the due text. The result is null when the text cannot be
        // read.
        var days = SellenoDue.DaysUntil(row.DueText, DateOnly.FromDateTime(DateTime.Now));
        // A row counts as overdue if Selleno marks it so or if its date has passed. A row marked
        // overdue whose date cannot be read still gets an overdue colour.
        var overdue = row.DateTone == SellenoDateTone.Overdue || days is < 0;
        // Example: -7 days or earlier uses the danger colour, -3 uses coral, and +2 uses the
        // neutral mid tone. A row with null days but marked overdue fails "<= -7" and is coral.
        brushKey = overdue ? (days is <= -7 ? "DangerTextBrush" : "CoralTextBrush") : "NavyMidBrush";
        // An unreadable date falls back to the raw due text, or to an empty string when there is
        // none.
        if (days is null)
        {
            return row.DueText ?? string.Empty;
        }

        // Example: 3 gives the "in days" text with 3, and -4 gives the "days ago" text with 4 (the
        // sign is flipped for display).
        return days switch
        {
            0 => Strings.Get("Today_DueWordToday"),
            1 => Strings.Get("Today_DueTomorrow"),
            -1 => Strings.Get("Today_DueYesterday"),
            > 1 => Strings.Format("Today_DueInDays", days.Value),
            _ => Strings.Format("Today_DueDaysAgo", -days.Value)
        };
    }

    /// <summary>Erst nach Fälligkeit, dann nach Titel; Zeilen ohne Datum stehen hinten.</summary>
    private static List<SellenoRow> Ordered(IReadOnlyList<SellenoRow>? rows)
    {
        // Today is computed once, so every row is measured against the same day.
        var today = DateOnly.FromDateTime(DateTime.Now);
        // CountOnly rows never show. Undated rows sort as int.MaxValue, so they come last. Ties
        // sort by title in the current culture. Example: dues of -2, 0 and unknown give the order
        // -2, 0, unknown.
        return (rows ?? [])
            .Where(row => !row.CountOnly)
            .OrderBy(row => SellenoDue.DaysUntil(row.DueText, today) ?? int.MaxValue)
            .ThenBy(row => row.Title, StringComparer.CurrentCulture)
            .ToList();
    }

    private UIElement TeamsCard()
    {
        // Lines gathered overnight are left out even when their area is Teams. They appear in
        // HeldCard.
        var lines = _lines.Where(line => line.Section != "Über Nacht gesammelt"
            && MorningBriefing.Area(line) == "Teams")
            .OrderByDescending(line => line.Section == "Antwort offen")
            .ThenByDescending(line => line.At)
            .ToList();

        var stack = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Top };
        stack.Children.Add(CardHead("\uE8BD", Strings.Get("Today_GroupTeams")));
        if (lines.Count == 0)
        {
            stack.Children.Add(QuietLine(Strings.Get("Today_TeamsEmpty")));
            return Wrap(stack);
        }

        // Every Teams line gets the unread treatment: a coral dot and a bold title.
        stack.Children.Add(PeopleList(lines.Take(ListPreview).ToList(), unread: true, overdueDot: false));
        if (lines.Count > ListPreview)
        {
            // The "show all" link goes to the Teams module rather than expanding the card.
            stack.Children.Add(CoralLink(Strings.Format("Today_ShowAll", lines.Count), OpenTeamsModule));
        }

        return Wrap(stack);
    }

    private UIElement MailCard()
    {
        // The concatenation fixes the group order (follow-ups, VIP unread, scheduled) no matter
        // how _lines is ordered; within each group the original order is kept.
        IEnumerable<BriefingLine> mail = _lines.Where(line => line.Section == "Wiedervorlagen")
            .Concat(_lines.Where(line => line.Section == "Ungelesen von VIP"))
            .Concat(_lines.Where(line => line.Section == "Geplante Mails"));
        var lines = mail.ToList();

        var stack = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Top };
        stack.Children.Add(CardHead("\uE715", Strings.Get("Today_GroupMail")));
        if (lines.Count == 0)
        {
            stack.Children.Add(QuietLine(Strings.Get("Today_MailEmpty")));
        }
        else
        {
            // The cap applies across all groups together. For example, six follow-ups hide every
            // VIP and scheduled line.
            var shown = lines.Take(ListPreview).ToList();
            string? previous = null;
            var rows = new StackPanel { Spacing = 0 };
            for (var i = 0; i < shown.Count; i++)
            {
                var line = shown[i];
                // A subhead is inserted whenever the section changes. Since the groups are
                // contiguous, each shown group gets exactly one heading.
                if (!string.Equals(previous, line.Section, StringComparison.Ordinal))
                {
                    rows.Children.Add(Subhead(line.Section));
                    previous = line.Section;
                }

                // Überfällige Wiedervorlagen tragen den Coral-Punkt.
                var overdue = line.Section == "Wiedervorlagen" && line.At is { } due && due < DateTimeOffset.Now;
                rows.Children.Add(PersonRow(line, false, overdueDot: overdue));
                if (i < shown.Count - 1)
                {
                    rows.Children.Add(Hairline());
                }
            }

            stack.Children.Add(rows);
        }

        // The mail link is always present, even when the list is empty. It opens the snoozed view,
        // narrowed to one account when SnoozedAccount finds one.
        stack.Children.Add(CoralLink(Strings.Get("Today_OpenAllMail"), OpenSnoozedInbox));
        return Wrap(stack);
    }

    /// <summary>Die Kalendertermine des Tages; ohne Termine gibt es keine Kalenderkarte.</summary>
    private UIElement? CalendarCard()
    {
        // Every line whose area is calendar, with no cap and no extra ordering.
        var lines = _lines.Where(line => MorningBriefing.Area(line) == "Kalender").ToList();
        if (lines.Count == 0)
        {
            return null;
        }

        var stack = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Top };
        stack.Children.Add(CardHead("\uE787", Strings.Get("Today_GroupCalendar")));
        stack.Children.Add(PeopleList(lines, unread: false, overdueDot: false));
        return Wrap(stack);
    }

    /// <summary>„Über Nacht gesammelt" — was in der Nacht zurückgehalten wurde.</summary>
    private UIElement? HeldCard()
    {
        // Exact-text match on the section name. The Teams card excludes the same section, so held
        // Teams lines appear only here.
        var lines = _lines.Where(line => line.Section == "Über Nacht gesammelt").ToList();
        if (lines.Count == 0)
        {
            return null;
        }

        var stack = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Top };
        stack.Children.Add(CardHead("\uE823", Strings.Get("Today_CardHeld")));
        stack.Children.Add(PeopleList(lines, unread: false, overdueDot: false));
        return Wrap(stack);
    }

    /// <summary>Noten und Punkte aus Selleno: die Punkte im Coral-Pill, die Note dahinter; ohne Zeilen keine Karte.</summary>
    private UIElement? GradesCard(SellenoBoardModel board)
    {
        // Rows from every section keyed "grades", in board order, without CountOnly rows and
        // without a cap.
        var rows = board.Sections.Where(section => section.Key == "grades")
            .SelectMany(section => section.Rows)
            .Where(row => !row.CountOnly)
            .ToList();
        if (rows.Count == 0)
        {
            return null;
        }

        var stack = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Top };
        stack.Children.Add(CardHead("\uE8F1", Strings.Get("Today_GradesPoints")));
        var list = new StackPanel { Spacing = 0 };
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(4, 10, 4, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new TextBlock
            {
                Text = row.Title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("NavyBrush")
            });

            var points = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            // The points pill appears only when points text exists. The grade column always shows,
            // falling back to a dash.
            if (!string.IsNullOrWhiteSpace(row.PointsText))
            {
                points.Children.Add(new Border
                {
                    Background = Brush("PeachBrush"),
                    CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(10, 2, 10, 2),
                    Child = new TextBlock
                    {
                        Text = row.PointsText + " Punkte", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brush("CoralTextBrush")
                    }
                });
            }

            points.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(row.GradeText) ? "–" : "Note " + row.GradeText, FontSize = 13, MinWidth = 52, TextAlignment = TextAlignment.Right, Foreground = Brush("NavyMidBrush")
            });
            Grid.SetColumn(points, 1);
            grid.Children.Add(points);

            // Was hier nicht klickt, sieht nicht klickbar aus.
            if (SellenoBoard.IsClickable(row))
            {
                // The target is computed once, when the row is built, and captured for the click.
                var target = SellenoBoard.ClickLink(row);
                var clickable = new RowButton
                {
                    Style = Ghost(),
                    Content = grid,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(0)
                };
                clickable.Click += (_, _) => OpenLink(target);
                list.Children.Add(clickable);
            }
            else
            {
                list.Children.Add(grid);
            }

            // Hairlines between grade rows, none after the last.
            if (i < rows.Count - 1)
            {
                list.Children.Add(Hairline());
            }
        }

        stack.Children.Add(list);
        return Wrap(stack);
    }

    /// <summary>Der Tagessatz über der Seite: Begrüßung und die Zahlen des Tages.</summary>
    private UIElement? SummaryBand(SellenoDashboard dash, SellenoBoardModel? board)
    {
        // Zeigt die Platte einen anderen Tag als heute, entfällt der Tagessatz.
        if (ShownDayIsNotToday(dash))
        {
            return null;
        }

        // Lessons come from the highlighted week column. The list is empty when there is no board
        // or no column is highlighted.
        var lessons = board?.Week.Columns.FirstOrDefault(column => column.Highlight)?.Cards ?? [];
        // The start time is the text before the first en dash or hyphen. Example: "08:00–08:45"
        // gives "08:00". Rows without a time range are skipped until one yields a value.
        var firstTime = lessons.Select(row => row.TimeRange?.Split('–', '-')[0].Trim()).FirstOrDefault(time => !string.IsNullOrWhiteSpace(time));
        // Lesson count and first time come from the highlighted column. The overdue count comes
        // from the snapshot, not from the board section, and the mail figures are counts of _lines
        // per section.
        var day = DaySummaryBuilder.Build(new DaySummaryInput(
            DateTime.Now,
            board?.DisplayName,
            lessons.Count,
            firstTime,
            dash.Snapshot?.OverdueTaskCount ?? 0,
            _lines.Count(line => line.Section == "Wiedervorlagen"),
            _lines.Count(line => line.Section == "Antwort offen"),
            _lines.Count(line => line.Section == "Ungelesen von VIP"),
            _lines.Count(line => line.Section == "Über Nacht gesammelt")));

        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock { Text = day.Greeting, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Brush("NavyBrush") });
        stack.Children.Add(new TextBlock
        {
            Text = day.HasFacts ? string.Join(" · ", day.Facts) : Strings.Get("Today_SummaryQuiet"),
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("NavyBrush")
        });
        return new Border
        {
            Background = Brush("PeachBrush"),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 12),
            Child = stack
        };
    }

    /// <summary>Der Tag, den das Paket zeigt (ISO-Datum).</summary>
    private static bool TryShownDay(SellenoDashboard dash, out DateOnly day)
        => DateOnly.TryParseExact(dash.Snapshot?.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day);

    /// <summary>
    /// False when the snapshot date is missing or unreadable, so an unknown date is treated as
    /// today and the summary band stays.
    /// </summary>
    private static bool ShownDayIsNotToday(SellenoDashboard dash) => TryShownDay(dash, out var day) && day != DateOnly.FromDateTime(DateTime.Now);

    /// <summary>Die Stundenplan-Überschrift nennt den gezeigten Tag: „Unterricht" heute, sonst „morgen" oder den Wochentag.</summary>
    private static string TimetableTitle(SellenoDashboard dash)
    {
        // An unreadable date or today's date gives the plain timetable title.
        if (!TryShownDay(dash, out var day) || day == DateOnly.FromDateTime(DateTime.Now))
        {
            return Strings.Get("Today_Timetable");
        }

        // Tomorrow gets the relative word. Any other day, past or future, gets its German weekday
        // name inside the "next" format.
        var name = day == DateOnly.FromDateTime(DateTime.Now).AddDays(1) ? Strings.Get("Today_RelativeTomorrow") : German.DateTimeFormat.GetDayName(day.DayOfWeek);
        return Strings.Format("Today_TimetableNext", name);
    }

    private UIElement TimetableCard(SellenoDashboard dash, SellenoBoardModel? board)
    {
        var stack = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Top };
        // The attendance pill appears only when a board exists and it shows today.
        stack.Children.Add(CardHead("\uE787", TimetableTitle(dash), board is null || ShownDayIsNotToday(dash) ? null : AttendancePill(board)));

        // A missing connection takes precedence over everything else: an empty state plus a button
        // into the integration settings.
        if (!dash.Connected)
        {
            stack.Children.Add(EmptyCore(Strings.Get("Today_SellenoDisconnected")));
            var open = new RowButton { Style = Ghost(), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0), Content = new TextBlock { Text = Strings.Get("Today_OpenIntegrations"), FontSize = 14, Foreground = Brush("CoralTextBrush") } };
            AutomationProperties.SetName(open, Strings.Get("Today_OpenIntegrations"));
            open.Click += (_, _) => OpenIntegrations();
            stack.Children.Add(open);
            return Wrap(stack);
        }

        // Connected but without a snapshot, the card shows the free-day line.
        if (board is null)
        {
            stack.Children.Add(EmptyCore(Strings.Get("Today_SchoolFreeLine")));
            return Wrap(stack);
        }

        // A school-free board with no lessons in any column shows the free-day line plus its
        // label. If a school-free board still has lessons, they are shown as usual.
        var everyLesson = board.SchoolFree && !board.Week.Columns.Any(column => column.Cards.Count > 0);
        if (everyLesson)
        {
            stack.Children.Add(EmptyCore(Strings.Get("Today_SchoolFreeLine")));
            if (!string.IsNullOrWhiteSpace(board.FreeLabel))
            {
                stack.Children.Add(new TextBlock { Text = board.FreeLabel, FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Brush("NavyMidBrush") });
            }

            return Wrap(stack);
        }

        // Nur Tage mit Stunden; mehrere Tage nehmen ihre Beschriftung mit.
        var columns = board.Week.Columns.Where(column => column.Cards.Count > 0).ToList();
        // A board whose week has no lessons can still carry them as the "lessons" section, shown
        // as a single day.
        if (columns.Count == 0)
        {
            // Kein Tag mit Stunden: die Abschnitt-Liste „lessons" trägt den Plan — ist auch die leer, bleibt die freie Zeile.
            var lessons = board.Sections.FirstOrDefault(section => section.Key == "lessons")?.Rows ?? [];
            if (lessons.Count == 0)
            {
                stack.Children.Add(EmptyCore(Strings.Get("Today_SchoolFreeLine")));
                return Wrap(stack);
            }

            stack.Children.Add(LessonStack(lessons, severalDays: false));
            return Wrap(stack);
        }

        // Day headings appear only when more than one column has lessons. A single day needs none,
        // since the title already names it.
        var manyDays = columns.Count > 1;
        foreach (var column in columns)
        {
            // The column label is used where present; otherwise the German name of the column's
            // day.
            if (manyDays)
            {
                // Die Beschriftung der Spalte, wo sie da ist, sonst der Tagesname.
                stack.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(column.Label) ? German.DateTimeFormat.GetDayName(column.Day) : column.Label,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 8, 0, 0),
                    Foreground = Brush("NavyBrush")
                });
            }

            // With several days the separators run flush; a single day indents them (see
            // LessonStack).
            stack.Children.Add(LessonStack(column.Cards, manyDays));
        }

        return Wrap(stack);
    }

    /// <summary>„offen/gesamt" als Statuspille; gibt es eine offene Stunde mit Stoff, öffnet die Pille sie.</summary>
    private UIElement? AttendancePill(SellenoBoardModel board)
    {
        // Hidden unless the role shows attendance and the week has at least one lesson counted for
        // attendance.
        if (!SellenoBoard.ShowsAttendance(board.RoleType) || board.Week.AttendanceTotal <= 0)
        {
            return null;
        }

        var label = Strings.Format("Today_AttendancePill", board.Week.AttendanceOpen, board.Week.AttendanceTotal);
        var pill = new Border
        {
            Background = Brush("MistBrush"),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = label,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush("NavyBrush")
            }
        };

        // Die Zahl zeigt auf die erste Stunde, deren Anwesenheit noch offen ist.
        var row = board.Week.Columns.SelectMany(column => column.Cards)
            .FirstOrDefault(card => card.AttendanceCompleted == false && card.Resource is not null);
        // Without such a card the pill is not clickable and its tooltip says attendance is closed.
        if (row?.Resource is not { } resource)
        {
            ToolTipService.SetToolTip(pill, Strings.Get("Today_AttendanceClosedTip"));
            return pill;
        }

        var button = new RowButton { Style = Ghost(), Content = pill, VerticalAlignment = VerticalAlignment.Center };
        ToolTipService.SetToolTip(button, Strings.Get("Today_AttendanceOpenTip"));
        AutomationProperties.SetName(button, label);
        // A click opens the first lesson that still needs attendance.
        button.Click += (_, _) => OpenResource(resource);
        return button;
    }

    /// <summary>Die Stunden einer Liste, getrennt durch Haarlinien.</summary>
    private StackPanel LessonStack(IReadOnlyList<SellenoRow> rows, bool severalDays)
    {
        var stack = new StackPanel { Spacing = 0 };
        for (var i = 0; i < rows.Count; i++)
        {
            stack.Children.Add(LessonLine(rows[i]));
            if (i < rows.Count - 1)
            {
                // The separator indents by 8 pixels in single-day lists and runs flush in
                // multi-day lists, where day headings divide the lessons.
                stack.Children.Add(new Border { Height = 1, Margin = new Thickness(severalDays ? 0 : 8, 0, 0, 0), Background = Brush("IceBrush") });
            }
        }

        return stack;
    }

    /// <summary>Eine Stunde: Nummer, Zeit, Fach, Klasse und Raum, die laufende mit Coral-Balken.</summary>
    private UIElement LessonLine(SellenoRow row)
    {
        // Exact string comparisons on the lesson state. Other values, such as "upcoming", render
        // as plain rows.
        var current = row.LessonState == "current";
        var next = row.LessonState == "next";
        var past = row.LessonState == "past";

        var grid = new Grid { ColumnSpacing = 12, MinHeight = 48 };
        // Column 0 is a 4-pixel bar that turns coral only for the current lesson.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var bar = new Border { Width = 4, CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Stretch, Background = current ? Brush("CoralBrush") : AvatarPaint.Transparent };
        grid.Children.Add(bar);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        // PeriodMark returns null for an empty period, so no number line is shown.
        var period = PeriodMark(row.Period);
        if (period is not null)
        {
            info.Children.Add(new TextBlock { Text = period, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brush("NavyBrush") });
        }

        if (!string.IsNullOrWhiteSpace(row.TimeRange))
        {
            info.Children.Add(new TextBlock { Text = row.TimeRange, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("NavyMidBrush") });
        }

        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        text.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(row.Subject) ? row.Title : row.Subject,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("NavyBrush")
        });
        var detail = JoinParts(SellenoBoard.ClassLabel(row), row.Room);
        if (!string.IsNullOrWhiteSpace(detail))
        {
            text.Children.Add(new TextBlock { Text = detail, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("NavyMidBrush") });
        }

        Grid.SetColumn(text, 2);
        grid.Children.Add(text);

        // Only the next lesson gains a fourth, auto-sized column holding the "next" pill.
        if (next)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var pill = new Border
            {
                Background = Brush("PeachBrush"),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(8, 2, 8, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = Strings.Get("Today_LessonNext"), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brush("NavyBrush") }
            };
            Grid.SetColumn(pill, 3);
            grid.Children.Add(pill);
        }

        // The current lesson gets a peach background. Past lessons are dimmed to 60 % opacity and
        // stay clickable.
        var host = new Border
        {
            Background = current ? Brush("PeachBrush") : AvatarPaint.Transparent,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 6, 8, 6),
            Opacity = past ? 0.6 : 1,
            Child = grid
        };

        // Without a Resource the lesson is not clickable and gets no hover.
        if (row.Resource is not { } resource)
        {
            return host;
        }

        var button = new RowButton { Style = Ghost(), Content = host };
        ToolTipService.SetToolTip(button, Strings.Get("Today_OpenLesson"));
        AutomationProperties.SetName(button, string.IsNullOrWhiteSpace(row.Subject) ? row.Title : row.Subject);
        button.Click += (_, _) => OpenResource(resource);
        // Hover tints every row except the current one, which keeps its peach. Leaving restores
        // the background that matches the row's state.
        button.PointerEntered += (_, _) =>
        {
            if (!current)
            {
                host.Background = Brush("MistBrush");
            }
        };
        button.PointerExited += (_, _) => host.Background = current ? Brush("PeachBrush") : AvatarPaint.Transparent;
        return button;
    }

    private UIElement? ExtraCard(SellenoBoardModel board, string key, string second, string title, string glyph, string? third = null)
    {
        // Rows from up to three section keys, kept in section order and then row order, without
        // sorting or a cap. They are drawn with TaskLine, so they share its due text and open
        // behaviour.
        var rows = board.Sections.Where(section => section.Key == key || section.Key == second || section.Key == third)
            .SelectMany(section => section.Rows)
            .Where(row => !row.CountOnly)
            .ToList();
        if (rows.Count == 0)
        {
            return null;
        }

        var stack = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Top };
        stack.Children.Add(CardHead(glyph, title));
        var list = new StackPanel { Spacing = 0 };
        for (var i = 0; i < rows.Count; i++)
        {
            list.Children.Add(TaskLine(rows[i]));
            if (i < rows.Count - 1)
            {
                list.Children.Add(Hairline());
            }
        }

        stack.Children.Add(list);
        return Wrap(stack);
    }

    // MARK: - Widgetbausteine

    private StackPanel PeopleList(IReadOnlyList<BriefingLine> lines, bool unread, bool overdueDot)
    {
        // Hairlines go only between rows. An empty list gives an empty panel.
        var stack = new StackPanel { Spacing = 0 };
        for (var i = 0; i < lines.Count; i++)
        {
            stack.Children.Add(PersonRow(lines[i], unread, overdueDot));
            if (i < lines.Count - 1)
            {
                stack.Children.Add(Hairline());
            }
        }

        return stack;
    }

    /// <summary>
    /// Avatar, Titel und Detail, rechts die Uhrzeit; mit Ziel öffnet die Zeile es per Klick.
    /// </summary>
    private UIElement PersonRow(BriefingLine line, bool unread, bool overdueDot)
    {
        // A blank title shows as "?". The trimmed name sets both the avatar colour and the
        // initials.
        var name = string.IsNullOrWhiteSpace(line.Title) ? "?" : line.Title.Trim();
        var grid = new Grid { Height = 56, ColumnSpacing = 12, Padding = new Thickness(4, 0, 4, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            VerticalAlignment = VerticalAlignment.Center,
            Background = AvatarPaint.BrushFor(name),
            Child = new TextBlock
            {
                Text = ThreadListDisplay.Initials(name),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush("WhiteBrush")
            }
        });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var titleRow = new Grid();
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A single coral dot marks unread or overdue; the title also turns bold only for unread.
        if (unread || overdueDot)
        {
            // Ungelesen oder fällig: ein Coral-Punkt vor dem Titel.
            titleRow.Children.Add(new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 6, 0), Fill = Brush("CoralBrush"), VerticalAlignment = VerticalAlignment.Center });
        }

        var heading = new TextBlock
        {
            Text = name,
            FontSize = 14,
            FontWeight = unread ? FontWeights.Bold : FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("NavyBrush")
        };
        Grid.SetColumn(heading, 1);
        titleRow.Children.Add(heading);
        text.Children.Add(titleRow);

        // Wiedervorlagen und Geplante Mails tragen den Betreff schon im Titel; der Detailteil verschwindet dort, sonst stünde er doppelt da.
        var shownDetail = line.Section is "Wiedervorlagen" or "Geplante Mails" ? string.Empty : line.Detail;
        if (!string.IsNullOrWhiteSpace(shownDetail))
        {
            text.Children.Add(new TextBlock { Text = shownDetail, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, Foreground = Brush("NavyMidBrush") });
        }

        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // The time column appears only when the line has a time.
        if (line.At is { } at)
        {
            var clock = new TextBlock { Text = FollowUpClock(at, DateTimeOffset.Now), FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("NavyMidBrush") };
            Grid.SetColumn(clock, 2);
            grid.Children.Add(clock);
        }

        var hover = new Border
        {
            Height = 56,
            CornerRadius = new CornerRadius(8),
            Background = AvatarPaint.Transparent,
            Child = grid
        };
        // The hover tint is bound to the border itself, so it works whether or not the row becomes
        // a button.
        hover.PointerEntered += (_, _) => hover.Background = Brush("MistBrush");
        hover.PointerExited += (_, _) => hover.Background = AvatarPaint.Transparent;

        // A line without an Open target stays a plain row.
        if (line.Open is not { } open)
        {
            return hover;
        }

        var button = new RowButton
        {
            Style = Ghost(),
            Content = hover
        };
        ToolTipService.SetToolTip(button, Strings.Get("Today_Open"));
        AutomationProperties.SetName(button, name);
        // OpenBriefing queues the action on the main window; what happens depends on the target's
        // Kind.
        button.Click += (_, _) => OpenBriefing(open);
        return button;
    }

    private static string FollowUpClock(DateTimeOffset at, DateTimeOffset now)
    {
        // The time is shifted to now's offset before the dates are compared, so "today" means
        // today in the local offset.
        var shown = at.ToOffset(now.Offset);
        var clock = shown.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Example: a time today gives the "today" format with "14:30". Another day gives the short
        // German weekday without its dot plus the time, such as "Mo 14:30", even for a day in
        // another week.
        if (shown.Date == now.Date)
        {
            return Strings.Format("Today_MailToday", clock);
        }

        // „Mo"/„Fr" ohne Punkt vor der Uhrzeit.
        return German.DateTimeFormat.GetAbbreviatedDayName(shown.DayOfWeek).TrimEnd('.') + " " + clock;
    }

    private static TextBlock Subhead(string text) => new()
    {
        Text = text,
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(4, 12, 0, 0),
        Foreground = Brush("NavyMidBrush")
    };

    private static TextBlock QuietLine(string text) => new()
    {
        Text = text,
        FontSize = 14,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 0),
        Foreground = Brush("NavyMidBrush")
    };

    /// <summary>„Alle zeigen" o. Ä. — ein Textknopf in Coral.</summary>
    private Button CoralLink(string text, Action click)
    {
        // Left-aligned and coral. Its text doubles as the accessible name.
        var button = new RowButton { Style = Ghost(), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0), Content = new TextBlock { Text = text, FontSize = 14, Foreground = Brush("CoralTextBrush") } };
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Kartenkopf: 40-px-Kreis mit Symbol, Titel, rechts optional ein Zusatz.</summary>
    private static Grid CardHead(string glyph, string title, UIElement? trailing = null)
    {
        var grid = new Grid { Height = 40, ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(20),
            Background = Brush("PeachBrush"),
            Child = new FontIcon
            {
                Glyph = glyph,
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush("CoralBrush")
            }
        });

        var heading = new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("NavyBrush") };
        Grid.SetColumn(heading, 1);
        grid.Children.Add(heading);

        // A trailing element is added only if it is a FrameworkElement. Both shapes AttendancePill
        // returns, a Border or a Button, qualify.
        if (trailing is FrameworkElement element)
        {
            element.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(element, 2);
            grid.Children.Add(element);
        }

        return grid;
    }

    /// <summary>Leerzustand: Maskottchen und ein Begleitsatz.</summary>
    private static StackPanel EmptyCore(string sentence) => new()
    {
        Spacing = 8,
        Children =
        {
            Mascot(),
            new TextBlock { Text = sentence, FontSize = 15, TextWrapping = TextWrapping.Wrap, Foreground = Brush("NavyBrush") }
        }
    };

    private static Border Hairline() => new()
    {
        Height = 1,
        Background = Brush("IceBrush")
    };

    /// <summary>Die Karte: heller Block mit Rand, Schatten und Anhebung.</summary>
    private Border Wrap(StackPanel stack)
    {
        // The content is pinned to the top while the card itself stretches, so cards of unequal
        // height line up at the top.
        stack.VerticalAlignment = VerticalAlignment.Top;
        var block = new Border
        {
            Background = Brush("CardBrush"),
            BorderBrush = Brush("IceBrush"),
            BorderThickness = CardBorder(),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(20),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = stack
        };
        ApplyLift(block);
        return block;
    }

    private UIElement KpiRow(SellenoDashboard dash, SellenoBoardModel? board)
    {
        var snapshot = dash.Snapshot;
        // NextLesson prefers the "next" lesson, then the current one, then an upcoming one.
        var next = NextLesson(board);
        // Overdue count order: the board section's Count, else its visible rows, and only without
        // that section the snapshot count.
        var overdue = CountOf(board, "tasks-overdue", snapshot?.OverdueTaskCount ?? 0);
        var feedback = snapshot?.PendingFeedbackCount ?? 0;
        var available = snapshot?.AvailableFeedbackCount ?? 0;
        // Students see the feedback available to them; every other role sees pending feedback.
        var students = string.Equals(board?.RoleType, "student", StringComparison.OrdinalIgnoreCase);
        var snoozed = _lines.Count(line => line.Section == "Wiedervorlagen");

        // The tooltip carries both counts, whichever one the tile displays.
        var openFeedback = Strings.Format("Today_FeedbackHint", Strings.Get("Today_Feedback"), feedback, Strings.Get("Today_FeedbackAvailable"), available);

        Button[] tiles =
        [
            KpiTile("\uE823", next is null ? "0" : LessonFigure(next), Strings.Get("Today_KpiNext"), next is null, Strings.Get("Today_OpenLesson"), () =>
            {
                if (next?.Resource is { } resource)
                {
                    OpenResource(resource);
                }
            }),
            KpiTile("\uE8FD", overdue.ToString(CultureInfo.InvariantCulture), Strings.Get("Today_KpiOverdue"), overdue == 0, Strings.Get("Today_TasksOverdue"), () => SelectTasks("tasks-overdue")),
            KpiTile("\uE8BD", (students ? available : feedback).ToString(CultureInfo.InvariantCulture), Strings.Get("Today_KpiFeedback"), students ? available == 0 : feedback == 0, openFeedback, () => OpenLink(snapshot?.FeedbackLink ?? snapshot?.DashboardLink)),
            KpiTile("\uE7ED", snoozed.ToString(CultureInfo.InvariantCulture), Strings.Get("Today_KpiSnooze"), snoozed == 0, Strings.Get("Today_KpiSnooze"), OpenSnoozedInbox)
        ];

        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 16 };
        var columns = 4;
        // Blocks a nested call while the grid is being rebuilt.
        var placing = false;

        void Place(double width)
        {
            if (placing)
            {
                return;
            }

            // At least 720 pixels gives four columns, anything narrower two. Example: at 600,
            // tiles 0 and 1 go into row 0, and tiles 2 and 3 into row 1.
            var wanted = width >= 720 ? 4 : 2;
            // Skips the rebuild when the layout already matches, so ordinary resizes do not
            // recreate the grid.
            if (grid.ColumnDefinitions.Count == wanted && grid.Children.Count == tiles.Length)
            {
                return;
            }

            placing = true;
            columns = wanted;
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            grid.Children.Clear();
            for (var c = 0; c < columns; c++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            // Rows are the tile count divided by the columns, rounded up: 4/4 gives 1 and 4/2
            // gives 2.
            var rows = (int)Math.Ceiling(tiles.Length / (double)columns);
            for (var r = 0; r < rows; r++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            for (var i = 0; i < tiles.Length; i++)
            {
                Grid.SetColumn(tiles[i], i % columns);
                Grid.SetRow(tiles[i], i / columns);
                grid.Children.Add(tiles[i]);
            }

            placing = false;
        }

        // The first layout assumes a wide page with four columns, until the first SizeChanged
        // reports the real width.
        Place(1200);
        grid.SizeChanged += (_, e) => Place(e.NewSize.Width);
        return grid;
    }

    private Button KpiTile(string glyph, string number, string label, bool zero, string tip, Action click)
    {
        var stack = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Top };
        stack.Children.Add(new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(20),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brush("PeachBrush"),
            Child = new FontIcon
            {
                Glyph = zero ? "\uE73E" : glyph,
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush(zero ? "NavyMidBrush" : "CoralBrush")
            }
        });
        stack.Children.Add(new TextBlock { Text = number, FontSize = 32, FontWeight = FontWeights.SemiBold, Foreground = Brush(zero ? "NavyMidBrush" : "NavyBrush") });
        stack.Children.Add(new TextBlock { Text = label, FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Brush("NavyMidBrush") });

        var block = new Border
        {
            Background = Brush("CardBrush"),
            BorderBrush = Brush("IceBrush"),
            BorderThickness = CardBorder(),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = stack
        };

        var button = new RowButton
        {
            Style = Ghost(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Content = block
        };
        ToolTipService.SetToolTip(button, tip);
        // The accessible name carries both label and number, because the number alone says
        // nothing.
        AutomationProperties.SetName(button, label + " " + number);
        button.Click += (_, _) => click();
        return button;
    }

    // MARK: - Selleno

    /// <summary>Seitenkopf: Titel, Datum des Pakets, Abrufzeit und Aktualisieren; darunter die Identitätszeile.</summary>
    private UIElement PageHeader(SellenoDashboard dash, SellenoBoardModel? board)
    {
        var title = new TextBlock { Text = Strings.Get("Inbox_TodayTitle"), FontSize = 28, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("NavyBrush") };
        var date = new TextBlock { Text = HeaderDate(dash), FontSize = 16, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap, Foreground = Brush("NavyMidBrush") };
        var updated = new TextBlock { Text = UpdatedText(dash), FontSize = 13, Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("NavyMidBrush") };
        // The refresh button sits outside RowButton and uses the ghost style directly. Loc.Apply
        // sets its localized text for the "Today_Refresh" key.
        var refresh = new Button { Style = (Style)Resources["GhostRowStyle"], Width = 36, Height = 36, Content = new FontIcon { Glyph = "\uE72C", FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("NavyBrush") } };
        Loc.Apply(refresh, "Today_Refresh");
        // Each click starts a new LoadAsync and raises the epoch, so any earlier load still
        // running stops rendering.
        refresh.Click += (_, _) => _ = LoadAsync();

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Column 2 is a star spacer that pushes the update time and the refresh button to the
        // right edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(title);
        Grid.SetColumn(date, 1);
        grid.Children.Add(date);
        Grid.SetColumn(updated, 3);
        grid.Children.Add(updated);
        Grid.SetColumn(refresh, 4);
        grid.Children.Add(refresh);

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(grid);
        // The identity pill appears only when the board yields at least one non-empty part.
        var identity = IdentityLine(board);
        if (!string.IsNullOrWhiteSpace(identity))
        {
            stack.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = Brush("MistBrush"),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 4, 14, 5),
                Child = new TextBlock { Text = identity, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("NavyBrush") }
            });
        }

        return stack;
    }

    private static string HeaderDate(SellenoDashboard dash)
        => DateOnly.TryParseExact(dash.Snapshot?.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day.ToString("dddd, d. MMMM yyyy", German)
            : DateTime.Now.ToString("dddd, d. MMMM yyyy", German);

    /// <summary>Die Uhrzeit des letzten Abrufs, leer ohne Abruf.</summary>
    private static string UpdatedText(SellenoDashboard dash)
    {
        // Without a completed sync there is no time to show, so the text is empty rather than a
        // placeholder.
        if (dash.SyncedAt is not { } at)
        {
            return string.Empty;
        }

        // Only the local hour and minute of the last sync, formatted with the invariant culture.
        return Strings.Format("Today_UpdatedShort", at.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture));
    }

    /// <summary>Name, Rolle, Schule und Klasse in einer Zeile.</summary>
    private static string? IdentityLine(SellenoBoardModel? board)
    {
        if (board is null)
        {
            return null;
        }

        // Name, role word, school and class joined with middle dots. Empty parts and unknown roles
        // drop out.
        var parts = JoinParts(board.DisplayName, RoleLabel(board.RoleType), board.School, board.ClassName);
        return string.IsNullOrWhiteSpace(parts) ? null : parts;
    }

    /// <summary>Die Rolle als Wort: Schüler oder Lehrperson.</summary>
    private static string? RoleLabel(string? type) => type?.Trim().ToLowerInvariant() switch
    {
        "student" => Strings.Get("Today_RoleStudent"),
        "teacher" => Strings.Get("Today_RoleTeacher"),
        _ => null
    };

    /// <summary>Die gemeldete Störung; fehlt sie, der Hinweis auf einen veralteten Stand.</summary>
    private static string FailureText(SellenoDashboard dash)
    {
        // A reported problem wins. Otherwise the stale message includes the local sync time in the
        // current culture's short "g" format, or uses the variant without a time when no sync time
        // exists.
        if (!string.IsNullOrWhiteSpace(dash.Problem))
        {
            return dash.Problem;
        }

        var at = dash.SyncedAt?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        return string.IsNullOrWhiteSpace(at) ? Strings.Get("Today_StaleNoTime") : Strings.Format("Today_Stale", at);
    }

    /// <summary>Ehrliches Einzeilband ohne Nachfassbutton.</summary>
    private static UIElement FailureBand(string text) => new TextBlock
    {
        Text = text,
        FontSize = 13,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brush("NavyMidBrush")
    };

    // MARK: - Zeilenfunde

    /// <summary>Anzahlfeld der Gruppe im Selleno-Block, sonst die gezählten Zeilen, ohne Gruppe der Rückfallwert.</summary>
    private static int CountOf(SellenoBoardModel? board, string key, int fallback)
    {
        // A board without this section, or no board at all, gives the fallback.
        var section = board?.Sections.FirstOrDefault(item => item.Key == key);
        if (section is null)
        {
            return fallback;
        }

        // A positive Count wins; Count 0 falls back to counting rows. Example: Count 0 with two
        // visible rows gives 2.
        return section.Count > 0 ? section.Count : section.Rows.Count(row => !row.CountOnly);
    }

    /// <summary>Die nächste Stunde: zuerst „next", dann die laufende, dann die kommende.</summary>
    private static SellenoRow? NextLesson(SellenoBoardModel? board)
    {
        if (board is null)
        {
            return null;
        }

        // The week columns flattened in order. If they hold no lessons, the "lessons" section is
        // used instead.
        var lessons = board.Week.Columns.SelectMany(column => column.Cards).ToList();
        if (lessons.Count == 0)
        {
            lessons = board.Sections.FirstOrDefault(section => section.Key == "lessons")?.Rows.ToList() ?? [];
        }

        // State comes first, list position second: a "next" row anywhere beats an earlier current
        // row. "past" rows are never chosen, and the result is null when nothing matches.
        var next = lessons.FirstOrDefault(row => row.LessonState == "next")
            ?? lessons.FirstOrDefault(row => row.LessonState == "current")
            ?? lessons.FirstOrDefault(row => row.LessonState == "upcoming");
        return next;
    }

    /// <summary>Die Startzeit der Stunde, sonst „1".</summary>
    private static string LessonFigure(SellenoRow row)
    {
        if (!string.IsNullOrWhiteSpace(row.TimeRange))
        {
            // The time range is split at the first en dash, em dash or hyphen, in at most two
            // parts. Example: "08:00–08:45" gives "08:00". A start longer than five characters
            // falls back to "1".
            var start = row.TimeRange.Split(new[] { '–', '—', '-' }, 2)[0].Trim();
            if (start.Length is > 0 and <= 5)
            {
                return start;
            }
        }

        return "1";
    }

    // MARK: - Vom Block

    private static string JoinParts(params string?[] parts)
        => string.Join(" · ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>Die Stundennummer mit Punkt: „3" wird zu „3.".</summary>
    private static string? PeriodMark(string? period)
    {
        if (string.IsNullOrWhiteSpace(period))
        {
            return null;
        }

        // Trims spaces and trailing dots before adding one dot. Example: " 3 " and "3." both give
        // "3.", and "." gives null.
        var mark = period.Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(mark) ? null : mark + ".";
    }

    /// <summary>Das Fach der Aufgabe: die Fachzeile, wo sie vom Titel abweicht; ohne Fachzeile die Detailzeile, wo sie vom Titel abweicht.</summary>
    private static string? TaskSubject(SellenoRow row)
    {
        // Rule, with trimmed ordinal comparisons: a subject different from the title is used. A
        // subject equal to the title yields nothing and the detail is not tried. Without a
        // subject, the detail is used if it is non-empty and differs from the title.
        if (!string.IsNullOrWhiteSpace(row.Subject) && !string.Equals(row.Subject.Trim(), row.Title.Trim(), StringComparison.Ordinal))
        {
            return row.Subject.Trim();
        }

        if (!string.IsNullOrWhiteSpace(row.Subject))
        {
            return null;
        }

        var detail = row.Detail.Trim();
        if (detail.Length == 0 || string.Equals(detail, row.Title.Trim(), StringComparison.Ordinal))
        {
            return null;
        }

        return detail;
    }

    /// <summary>„Abgegeben"/„Erledigt": was Selleno zur Abgabe meldet — klein und ohne Coral.</summary>
    private static string? SubmissionLabel(SellenoRow row)
    {
        // Both flags give "submitted · completed"; one flag gives its own word; neither gives
        // null, which JoinParts drops.
        var submitted = row.Submitted ? Strings.Get("Today_Submitted") : null;
        var completed = row.Completed ? Strings.Get("Today_Completed") : null;
        if (submitted is null)
        {
            return completed;
        }

        return completed is null ? submitted : submitted + " · " + completed;
    }

    private static void OpenIntegrations()
    {
        // Does nothing when the main window is not a MainWindow.
        if (App.MainWindowInstance is MainWindow window)
        {
            window.OpenSettingsSection("integrations");
        }
    }

    private static void OpenResource(SellenoResource resource)
    {
        if (App.MainWindowInstance is not MainWindow window)
        {
            return;
        }

        var target = resource;
        // Queued on the main window's dispatcher. The task the call returns is not observed here.
        window.DispatcherQueue.TryEnqueue(() => window.OpenSellenoResourceAsync(target, false));
    }

    private static void OpenLink(string? url)
    {
        if (App.MainWindowInstance is not MainWindow window)
        {
            return;
        }

        var target = url;
        window.DispatcherQueue.TryEnqueue(() => window.OpenSellenoPageAsync(target));
    }

    /// <summary>Lässt sich aus den Zeilen ein einziges Konto entnehmen, öffnet der Link genau dessen Wiedervorlagen; bei mehreren genügt die allgemeine Ansicht.</summary>
    private Guid? SnoozedAccount()
    {
        // Takes the text before the first '|' in the Open argument of every follow-up mail line
        // and removes duplicates. Example: two lines from the same account give one value.
        var accounts = _lines.Where(line => line.Section == "Wiedervorlagen" && line.Open?.Kind == "mail")
            .Select(line => line.Open!.Arg.Split('|')[0])
            .Distinct()
            .ToList();
        // Exactly one distinct value that parses as a Guid narrows the view to that account. Zero,
        // several or an unparseable value gives null, which means the general view.
        return accounts.Count == 1 && Guid.TryParse(accounts[0], out var id) ? id : null;
    }

    private void OpenSnoozedInbox()
    {
        if (App.MainWindowInstance is not MainWindow window)
        {
            return;
        }

        var account = SnoozedAccount();
        // The account is computed before queueing, from the current _lines.
        window.DispatcherQueue.TryEnqueue(() => window.OpenSnoozedInbox(account));
    }

    private static void OpenTeamsModule()
    {
        if (App.MainWindowInstance is not MainWindow window)
        {
            return;
        }

        // Switches the main window to the Teams module on its dispatcher.
        window.DispatcherQueue.TryEnqueue(() => window.NavigateTo("teams"));
    }

    private static void OpenBriefing(BriefingOpen open)
    {
        if (App.MainWindowInstance is not MainWindow window)
        {
            return;
        }

        var target = open;
        // The target is copied into a local that the queued lambda captures.
        window.DispatcherQueue.TryEnqueue(() => OpenBriefingCore(window, target));
    }

    private static void OpenBriefingCore(MainWindow window, BriefingOpen open)
    {
        switch (open.Kind)
        {
            case "mail":
                // Mail arguments are read as account, mail and optional folder, split into at most
                // three parts so a folder name may itself contain '|'. Invalid Guids make the
                // click do nothing; the folder defaults to "inbox".
                var parts = open.Arg.Split('|', 3);
                if (parts.Length >= 2 && Guid.TryParse(parts[0], out var accountId) && Guid.TryParse(parts[1], out var mailId))
                {
                    var folder = parts.Length >= 3 && !string.IsNullOrWhiteSpace(parts[2]) ? parts[2] : "inbox";
                    window.OpenMailbox(accountId, folder, mailId);
                }

                break;
            // Teams opens a chat only when the argument is a Guid. Unknown kinds, and Teams
            // arguments that fail to parse, do nothing.
            case "teams" when Guid.TryParse(open.Arg, out var chat):
                window.OpenTeamsChat(chat);
                break;
            case "person":
                window.OpenPerson(open.Arg);
                break;
            case "automation":
                window.NavigateTo("automation");
                break;
            case "whatsapp":
                window.NavigateTo("whatsapp");
                break;
        }
    }

    /// <summary>
    /// Creating UISettings can throw. Any exception counts as animations on, so the fade stays
    /// enabled.
    /// </summary>
    private static bool AnimationsOn()
    {
        try
        {
            return new UISettings().AnimationsEnabled;
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>Zeilenknopf, der das Drücken nicht als erledigt markiert.</summary>
    private sealed class RowButton : Button
    {
        protected override void OnPointerPressed(PointerRoutedEventArgs e)
        {
            e.Handled = false;
            base.OnPointerPressed(e);
        }
    }

    /// <summary>Im dunklen Design ohne Rand, sonst eine feine Linie.</summary>
    private static Thickness CardBorder() => Application.Current?.RequestedTheme == ApplicationTheme.Dark
        ? new Thickness(0)
        : new Thickness(1);

    /// <summary>Schatten und Anhebung der Karte.</summary>
    private static void ApplyLift(UIElement element)
    {
        // A ThemeShadow needs a positive Z translation to cast; the offset of 8 lifts the card
        // above its background.
        element.Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow();
        element.Translation = new System.Numerics.Vector3(0, 0, 8);
    }

    /// <summary>
    /// Looks brushes up in the application resources, so every key used on this page must exist
    /// there as a Brush.
    /// </summary>
    private static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    // MARK: - Maskottchen

    /// <summary>Das Maskottchen, einmal geladen und danach geteilt.</summary>
    private static Image Mascot() => new()
    {
        Width = 96,
        Height = 96,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Left,
        Source = _mascot ??= new BitmapImage(new Uri("ms-appx:///Assets/mascot-cyvenix.png"))
    };
}
