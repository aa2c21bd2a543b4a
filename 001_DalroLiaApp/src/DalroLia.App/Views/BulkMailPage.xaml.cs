/*
 * Drives the mail-merge page through three panels that ShowOnly switches between: a campaign list,
 * an editor for a new campaign, and a detail view for one campaign. In the editor, an imported
 * table becomes a BulkPlan once an address column is chosen. CheckAsync then gates the preview,
 * the test mail and the creation step, and EnsureDraftAsync replaces any earlier draft before the
 * service creates the campaign and starts or schedules it. The detail view reads campaign state
 * and recipient problems from IBulkMailService and runs start, pause, retry and cancel through
 * RunAsync. The service's Changed event is subscribed only while the page is shown, and it
 * refreshes whichever view displays the changed campaign.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage.Pickers;
using DalroLia.App.Controls;
using DalroLia.Core.Bulk;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using WinRT.Interop;
using Application = Microsoft.UI.Xaml.Application;

namespace DalroLia.App.Views;

public sealed partial class BulkMailPage : Page
{
    /// <summary>
    /// Both services are resolved from the application container when the page is constructed, so
    /// they exist before any navigation handler runs.
    /// </summary>
    private readonly IBulkMailService _service = App.Services.GetRequiredService<IBulkMailService>();
    private readonly IEmailAccountService _accounts = App.Services.GetRequiredService<IEmailAccountService>();
    /// <summary>
    /// Kept in the same order as AccountCombo's items, so a combo index is used directly as an
    /// index into this list everywhere on the page.
    /// </summary>
    private List<Account> _accountList = [];
    /// <summary>
    /// Attachments chosen in the editor. The page owns this list, and each draft receives a copy of
    /// it taken when the draft is created.
    /// </summary>
    private readonly List<ComposeAttachment> _attachments = [];

    /// <summary>Wo Platzhalter eingefügt werden: "subject" oder "body".</summary>
    private string _insertTarget = "body";

    // Neue Serienmail
    private ImportedTable? _table;
    /// <summary>
    /// Built from _table and the chosen address column. It is null while no column is selected, and
    /// CheckAsync refuses to go on without it.
    /// </summary>
    private BulkPlanResult? _plan;
    /// <summary>
    /// Id of the campaign that EnsureDraftAsync created last. It lets a second test mail or save
    /// delete the earlier draft instead of leaving duplicates behind.
    /// </summary>
    private Guid? _draftId;

    // Übersicht
    private Guid? _viewingId;
    /// <summary>
    /// True while RefreshDetailAsync is awaiting the service. Change notifications and further
    /// detail refreshes are dropped during that time, so two refreshes never interleave their
    /// writes to the controls.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Set once the user opens or closes the guide by hand. After that, list refreshes stop opening
    /// or closing it automatically.
    /// </summary>
    private bool _guideTouched;

    public BulkMailPage()
    {
        InitializeComponent();
        // Klickt der Nutzer zuerst in den Text und fügt dann einen Platzhalter ein,
        // soll dieser im Text landen und nicht in der Betreffzeile.
        BodyEditor.GotFocus += (_, _) => _insertTarget = "body";
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The subscription is matched in OnNavigatedFrom, so the page only reacts to campaign
        // changes while it is visible.
        _service.Changed += OnServiceChanged;

        try
        {
            var all = await _accounts.ListEmailAccountsAsync();
            // Only Gmail, Microsoft 365 and IMAP accounts are offered as senders. Other providers
            // never reach _accountList or the combo box.
            _accountList = all.Where(a => a.Provider is AccountProvider.Gmail
                                              or AccountProvider.Ms365
                                              or AccountProvider.Imap).ToList();
            AccountCombo.Items.Clear();
            foreach (var acc in _accountList)
                AccountCombo.Items.Add($"{acc.DisplayName} · {acc.AddressOrId}");
            // Preselects the first sender when one exists. With no matching account, the index
            // stays unset and CheckAsync later asks for a sender.
            if (AccountCombo.Items.Count > 0) AccountCombo.SelectedIndex = 0;

            await ShowListAsync();
        }
        catch (Exception ex)
        {
            // A failure while loading accounts or the list is only logged. The page stays on
            // whatever it showed before.
            AppLog.Error("E-Mail", "Serienmail konnte nicht geladen werden.", ex);
        }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Without unsubscribing, the service would keep calling into a page that is no longer
        // displayed.
        _service.Changed -= OnServiceChanged;
        base.OnNavigatedFrom(e);
    }

    private void ShowOnly(StackPanel panel)
    {
        // Exactly one of the three panels is visible after each call. The back button appears only
        // outside the list, and the new button appears only on it.
        ListPanel.Visibility = panel == ListPanel ? Visibility.Visible : Visibility.Collapsed;
        EditorPanel.Visibility = panel == EditorPanel ? Visibility.Visible : Visibility.Collapsed;
        DetailPanel.Visibility = panel == DetailPanel ? Visibility.Visible : Visibility.Collapsed;
        BackButton.Visibility = panel == ListPanel ? Visibility.Collapsed : Visibility.Visible;
        NewButton.Visibility = panel == ListPanel ? Visibility.Visible : Visibility.Collapsed;
        // Leaving the detail view forgets the campaign id, so OnServiceChanged stops refreshing a
        // detail panel that is hidden.
        if (panel != DetailPanel) _viewingId = null;
    }

    private async void Back_Click(object sender, RoutedEventArgs e) => await ShowListAsync();

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // Clears everything the previous editing session left behind, including the draft id, so
        // the new campaign cannot delete or reuse the earlier draft.
        _table = null;
        _plan = null;
        _draftId = null;
        _attachments.Clear();
        FileNameText.Text = string.Empty;
        EmailColumnCombo.Items.Clear();
        EmailColumnCombo.Visibility = Visibility.Collapsed;
        PlanSummaryText.Text = string.Empty;
        SkippedText.Visibility = Visibility.Collapsed;
        PlaceholderPanel.Children.Clear();
        SubjectBox.Text = string.Empty;
        NameBox.Text = string.Empty;
        CheckText.Text = string.Empty;
        EditorStatusText.Text = string.Empty;
        // Loads an empty document into the body editor so that text from the last campaign does
        // not carry over.
        BodyEditor.LoadDocument(string.Empty);
        RenderAttachments();
        if (_accountList.Count > 0)
            TestBox.Text = _accountList[Math.Max(0, AccountCombo.SelectedIndex)].AddressOrId;
        ShowOnly(EditorPanel);
    }

    private async Task ShowListAsync()
    {
        ShowOnly(ListPanel);
        await RefreshListAsync();
    }

    /// <summary>Legt die Vorlagendatei ab, aus der eine Excel-Liste geschrieben wird.</summary>
    private async void DownloadTemplate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The suggested name is "Serienmail-Vorlage" without its extension. The picker appends
            // ".csv" from the single file type choice registered below.
            var picker = new FileSavePicker { SuggestedFileName = Path.GetFileNameWithoutExtension("Serienmail-Vorlage.csv") };
            picker.FileTypeChoices.Add("CSV (Excel)", [".csv"]);
            // A picker in a desktop WinUI app must be tied to the main window handle before it is
            // shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindowInstance));
            var file = await picker.PickSaveFileAsync();
            // A cancelled dialog returns null and leaves the page unchanged.
            if (file is null) return;
            // Writes the bytes from BulkTemplateFile.Build unchanged to the chosen path.
            await File.WriteAllBytesAsync(file.Path, BulkTemplateFile.Build());
            TemplateStatusText.Text = "Gespeichert: " + file.Path;
            TemplateStatusText.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // The most likely cause, a file still open in Excel, is given to the user, while the
            // exception text goes only to the log.
            AppLog.Warning("E-Mail", "Serienmail-Vorlage nicht gespeichert: " + ex.Message);
            TemplateStatusText.Text = "Die Vorlage konnte nicht gespeichert werden. Ist die Datei in Excel geöffnet?";
            TemplateStatusText.Visibility = Visibility.Visible;
        }
    }

    private void GuideToggle_Click(object sender, RoutedEventArgs e)
    {
        // Records the manual choice first, so later list refreshes leave the guide as the user set
        // it.
        _guideTouched = true;
        SetGuide(GuideBody.Visibility != Visibility.Visible);
    }

    private void SetGuide(bool open)
    {
        GuideBody.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // Swaps the chevron glyph so the icon follows the guide's open or closed state.
        GuideChevron.Glyph = open ? "\uE70E" : "\uE70D";
    }

    // ------------------------------------------------------------------ Übersicht

    private async Task RefreshListAsync()
    {
        // Fetches all campaigns and rebuilds the cards from scratch on each refresh.
        var campaigns = await _service.ListAsync();
        // Beim ersten Laden zeigt die Übersicht noch keine Kampagne, dann gleich die Anleitung.
        if (!_guideTouched) SetGuide(campaigns.Count == 0);
        CampaignList.Children.Clear();
        // The empty hint is shown only when the service returns no campaigns at all.
        EmptyText.Visibility = campaigns.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var campaign in campaigns)
            CampaignList.Children.Add(BuildCard(campaign));
    }

    private UIElement BuildCard(BulkCampaignInfo campaign)
    {
        // Brushes come from the application's resource dictionary by key, so the cards follow the
        // app theme.
        var foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["NavyBrush"];
        var muted = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["NavyMidBrush"];

        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock
        {
            Text = campaign.Name,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 16,
            Foreground = foreground,
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new TextBlock
        {
            Text = $"{StatusLabel(campaign.Status)} · {Counters(campaign)}",
            FontSize = 12,
            Foreground = muted,
            TextWrapping = TextWrapping.Wrap,
        });
        // Maximum is at least 1, so a campaign with zero recipients gets a valid, empty bar
        // instead of a zero-width range.
        stack.Children.Add(new ProgressBar
        {
            Minimum = 0,
            Maximum = Math.Max(1, campaign.Total),
            Value = campaign.Done,
        });

        var open = new Button
        {
            Content = "Öffnen",
            Padding = new Thickness(14, 6, 14, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The handler captures this campaign's id, so each card opens its own detail view.
        open.Click += async (_, _) => await ShowDetailAsync(campaign.Id);
        stack.Children.Add(open);

        return new Border
        {
            Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardBrush"],
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(16),
            Child = stack,
        };
    }

    /// <summary>
    /// Maps each status to its German label. Any status not listed here, including future ones, is
    /// shown as cancelled.
    /// </summary>
    private static string StatusLabel(BulkCampaignStatus status) => status switch
    {
        BulkCampaignStatus.Draft => "Entwurf",
        BulkCampaignStatus.Running => "Läuft",
        BulkCampaignStatus.Scheduled => "Geplant",
        BulkCampaignStatus.Paused => "Pausiert",
        BulkCampaignStatus.Completed => "Abgeschlossen",
        _ => "Abgebrochen",
    };

    /// <summary>
    /// Failed and skipped counts are appended only when they are nonzero. For example, Sent 40,
    /// Total 50, Failed 2 gives "40 von 50 gesendet · 2 Fehler".
    /// </summary>
    private static string Counters(BulkCampaignInfo c)
    {
        var text = $"{c.Sent} von {c.Total} gesendet";
        if (c.Failed > 0) text += $" · {c.Failed} Fehler";
        if (c.Skipped > 0) text += $" · {c.Skipped} übersprungen";
        return text;
    }

    private void OnServiceChanged(Guid id)
    {
        // Queues the work on the page's dispatcher, so the controls are only touched from the UI
        // thread, whatever thread raised the event.
        DispatcherQueue.TryEnqueue(() =>
        {
            // Any notification that arrives while a detail refresh is running is dropped.
            if (_refreshing) return;
            // A change to the campaign on screen refreshes the detail view. A change to any other
            // campaign refreshes the list, but only while the list is the visible panel.
            if (_viewingId == id)
            {
                _ = RefreshDetailAsync();
                return;
            }
            if (ListPanel.Visibility == Visibility.Visible)
                _ = RefreshListAsync();
        });
    }

    // ------------------------------------------------------------------ Liste laden

    private async void PickFile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Accepts CSV, XLSX and TXT lists. Parsing itself is left to TableImporter.
            var picker = new FileOpenPicker { FileTypeFilter = { ".csv", ".xlsx", ".txt" } };
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindowInstance));
            var file = await picker.PickSingleFileAsync();
            if (file is null) return;

            PlanSummaryText.Text = "Lese die Liste …";

            ImportedTable table;
            try
            {
                // Reads the file on a worker thread so a large spreadsheet does not block the UI
                // while it is parsed.
                table = await Task.Run(() => TableImporter.Load(file.Path));
            }
            catch (TableImportException ex)
            {
                // An import error's message is shown as-is, because it describes what is wrong
                // with the list.
                PlanSummaryText.Text = ex.Message;
                return;
            }
            catch (IOException ex)
            {
                // A locked or unreadable file gets a fixed hint for the user. Other exceptions
                // fall through to the outer catch.
                AppLog.Warning("E-Mail", "Serienmail-Liste nicht lesbar: " + ex.Message);
                PlanSummaryText.Text = "Die Datei konnte nicht gelesen werden. Ist sie in einem anderen Programm gesperrt?";
                return;
            }

            // The new table replaces the previous one only after it loaded successfully, so a
            // failed pick keeps the earlier list.
            _table = table;
            FileNameText.Text = file.Name;

            EmailColumnCombo.Items.Clear();
            foreach (var header in table.Headers) EmailColumnCombo.Items.Add(header);
            EmailColumnCombo.Visibility = Visibility.Visible;
            // Selects the column that BulkPlan guesses holds the addresses. A negative guess
            // leaves nothing selected.
            EmailColumnCombo.SelectedIndex = BulkPlan.GuessEmailColumn(table);

            // Keine Spalte als E-Mail-Adresse zu erkennen ist kein Einlesefehler,
            // sondern Grund, die Spalte von Hand zu wählen.
            if (EmailColumnCombo.SelectedIndex < 0)
                PlanSummaryText.Text = $"{table.Rows.Count} Zeilen gelesen. " +
                                       "Bitte die Spalte mit der E-Mail-Adresse wählen.";

            // The campaign name defaults to the file name only when the user has not typed one.
            // For example, "Kunden.xlsx" becomes "Kunden".
            if (string.IsNullOrWhiteSpace(NameBox.Text))
                NameBox.Text = Path.GetFileNameWithoutExtension(file.Name);
        }
        catch (Exception ex)
        {
            AppLog.Error("E-Mail", "Serienmail: Datei konnte nicht geöffnet werden.", ex);
            PlanSummaryText.Text = "Die Datei konnte nicht geöffnet werden.";
        }
    }

    private void EmailColumn_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Without a table or a selected column there is no plan, which makes CheckAsync refuse to
        // continue.
        if (_table is null || EmailColumnCombo.SelectedIndex < 0) { _plan = null; return; }
        _plan = BulkPlan.Build(_table, EmailColumnCombo.SelectedIndex);

        // Summarises the plan. For example, 120 valid rows and 3 rejected rows give "120 Empfänger
        // · 3 Zeilen übersprungen".
        var summary = $"{_plan.Recipients.Count} Empfänger";
        if (_plan.Skipped.Count > 0)
            summary += $" · {_plan.Skipped.Count} Zeilen übersprungen";
        PlanSummaryText.Text = summary;

        if (_plan.Skipped.Count > 0)
        {
            // At most 30 skipped rows are listed. With 45 skipped, 30 lines are shown followed by
            // "… und 15 weitere".
            var lines = _plan.Skipped.Take(30).Select(s => $"Zeile {s.RowNumber}: {s.Reason}").ToList();
            if (_plan.Skipped.Count > lines.Count)
                lines.Add($"… und {_plan.Skipped.Count - lines.Count} weitere");
            SkippedText.Text = string.Join("\n", lines);
            SkippedText.Visibility = Visibility.Visible;
        }
        else
        {
            SkippedText.Visibility = Visibility.Collapsed;
        }

        // Chips are rebuilt from the table's headers whenever a new plan is built.
        BuildPlaceholderChips();
    }

    // ------------------------------------------------------------------ Nachricht

    private void BuildPlaceholderChips()
    {
        PlaceholderPanel.Children.Clear();
        // Without a table there are no column names, so the panel stays empty.
        if (_table is null) return;
        foreach (var header in _table.Headers)
        {
            var chip = new Button
            {
                Content = header,
                Padding = new Thickness(10, 4, 10, 4),
                IsTabStop = false,
            };
            ToolTipService.SetToolTip(chip, "{{" + header + "}} einfügen");
            // Each chip captures its own header, and clicking it inserts "{{header}}" wherever
            // _insertTarget points.
            chip.Click += async (_, _) => await InsertPlaceholderAsync(header);
            PlaceholderPanel.Children.Add(chip);
        }
    }

    /// <summary>
    /// Paired with the GotFocus handler set in the constructor, this makes placeholders go into
    /// whichever field was focused last.
    /// </summary>
    private void Subject_GotFocus(object sender, RoutedEventArgs e) => _insertTarget = "subject";

    private void StartMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Index 1 means a scheduled start. The date and time row is shown only for that mode.
        ScheduleRow.Visibility = StartModeRadio.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        // Beim ersten Öffnen einen späteren sinnvollen Zeitpunkt vorschlagen.
        if (StartModeRadio.SelectedIndex == 1 && StartDate.Date is null)
        {
            // Suggests the next full hour after now plus one. At 9:40 this gives 10:00 the same
            // day, and at 23:30 it gives 0:00 the next day, because the date is taken from the
            // shifted time.
            var suggestion = DateTime.Now.AddHours(1);
            StartDate.Date = new DateTimeOffset(suggestion.Date);
            StartTime.Time = new TimeSpan(suggestion.Hour, 0, 0);
        }
    }

    private void Footer_Changed(object sender, RoutedEventArgs e)
        => FooterBox.Visibility = FooterCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Liest den gewünschten Startzeitpunkt. Ein Fehler steht in <paramref name="error"/>.</summary>
    private DateTimeOffset? PlannedStart(out string? error)
    {
        error = null;
        // Immediate sending returns null with no error. Callers tell the modes apart by whether
        // error is set.
        if (StartModeRadio.SelectedIndex != 1) return null;
        if (StartDate.Date is not DateTimeOffset date)
        {
            error = "Bitte ein Startdatum wählen.";
            return null;
        }
        // Combines the picked calendar date with the picked time of day into one local date and
        // time.
        var local = date.Date + StartTime.Time;
        // SpecifyKind: Stunden und Minuten sind die, die der Nutzer eintippt, nicht UTC.
        var at = new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Local));
        // A start that is not strictly in the future is rejected. For example, picking 14:00 today
        // at 15:10 returns the past-time error and no date.
        if (at <= DateTimeOffset.Now)
        {
            error = "Der Startzeitpunkt liegt in der Vergangenheit.";
            return null;
        }
        return at;
    }

    private async Task InsertPlaceholderAsync(string header)
    {
        // Placeholders use double braces around the exact header text, as BulkTemplate expects
        // when it renders.
        var token = "{{" + header + "}}";

        if (_insertTarget == "subject")
        {
            var box = SubjectBox;
            // The caret position is clamped to the text's length before inserting, so an
            // out-of-range selection start cannot make Insert throw.
            var pos = Math.Clamp(box.SelectionStart, 0, box.Text.Length);
            box.Text = box.Text.Insert(pos, token);
            // Moves the caret past the inserted token. For example, "Hallo " with the caret at 6
            // and header "Name" gives "Hallo {{Name}}" with the caret at 14.
            box.SelectionStart = pos + token.Length;
            // Returns focus to the subject box, so the next chip click also lands in the subject.
            box.Focus(FocusState.Programmatic);
            return;
        }

        // Any target other than the subject goes to the rich text editor, which inserts at its own
        // caret.
        await BodyEditor.InsertTextAsync(token);
    }

    // ------------------------------------------------------------------ Anhänge und Text

    private async void AddAttachment_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The "*" filter allows files of any type as attachments.
            var picker = new FileOpenPicker { FileTypeFilter = { "*" } };
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindowInstance));
            var files = await picker.PickMultipleFilesAsync();
            // A null result from the picker is treated like an empty selection.
            foreach (var file in files ?? [])
            {
                var props = await file.GetBasicPropertiesAsync();
                _attachments.Add(new ComposeAttachment
                {
                    FileName = file.Name,
                    Mime = string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType,
                    LocalPath = file.Path,
                    Size = (long)props.Size,
                });
            }
            RenderAttachments();
        }
        catch (Exception ex)
        {
            AppLog.Error("E-Mail", "Serienmail: Anhang konnte nicht hinzugefügt werden.", ex);
        }
    }

    private void RenderAttachments()
    {
        AttachmentsPanel.Children.Clear();
        // Renders from a copy of the list. Each remove button captures its own attachment, removes
        // it and redraws the whole panel.
        foreach (var attachment in _attachments.ToList())
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new TextBlock
            {
                Text = $"{attachment.FileName} ({MailAttachments.FormatSize(attachment.Size)})",
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["NavyBrush"],
            });
            var remove = new Button
            {
                Content = new FontIcon { Glyph = "\uE711", FontSize = 12 },
                Padding = new Thickness(6),
            };
            remove.Click += (_, _) => { _attachments.Remove(attachment); RenderAttachments(); };
            row.Children.Add(remove);
            AttachmentsPanel.Children.Add(row);
        }
    }

    /// <summary>Der HTML-Text aus dem Editor, wie die Serienmail ihn braucht.</summary>
    private async Task<string?> ReadBodyAsync()
    {
        var doc = await BodyEditor.ReadDocumentAsync();
        // An empty or whitespace-only editor yields null, which CheckAsync reports as missing
        // text.
        if (string.IsNullOrWhiteSpace(doc)) return null;
        // HTML from the editor is sanitized, and plain text is converted to HTML, so the campaign
        // always stores an HTML body.
        return ComposeHtml.LooksLikeHtml(doc) ? ComposeHtml.Sanitize(doc) : ComposeHtml.FromPlainText(doc);
    }

    // ------------------------------------------------------------------ Prüfen

    /// <summary>Die eine Prüfung, die Vorschau, Testmail und Anlegen gemeinsam bestehen müssen.</summary>
    private async Task<(string? Error, string? Warning, string? Body)> CheckAsync()
    {
        // The body is read first and returned with every result, so callers that pass the check do
        // not need to read the editor a second time.
        var body = await ReadBodyAsync();
        // The checks run in a fixed order and the first one that fails wins. Only when all of them
        // pass can a warning about unknown placeholders be returned.
        if (_plan is null || _plan.Recipients.Count == 0)
            return ("Bitte zuerst eine Liste mit mindestens einer gültigen Adresse laden.", null, body);
        if (AccountCombo.SelectedIndex < 0 || AccountCombo.SelectedIndex >= _accountList.Count)
            return ("Bitte ein Absender-Konto wählen.", null, body);
        if (string.IsNullOrWhiteSpace(SubjectBox.Text))
            return ("Bitte einen Betreff eingeben.", null, body);
        if (body is null)
            return ("Bitte einen Text eingeben.", null, body);
        // Rejects bodies with images that BulkTemplate counts as unsupported. Per the message,
        // only images linked from https addresses are allowed.
        if (BulkTemplate.UnsupportedImageCount(body) > 0)
            return ("Der Text enthält eingefügte Bilder. Bei Serienmails werden nur Bilder von " +
                    "Webadressen (https://…) unterstützt. Bitte die Bilder entfernen oder als Link einfügen.", null, body);

        // _table is not null here, because a plan only exists after a column of a loaded table was
        // chosen. Placeholders in the subject and the body that match no header are collected.
        var unknown = BulkTemplate.UnknownNames(_table!.Headers, SubjectBox.Text, body);
        // Unknown placeholders are a warning rather than an error, so the user can still continue,
        // and the placeholders render empty.
        var warning = unknown.Count > 0
            ? "Diese Platzhalter gibt es nicht in deiner Liste und bleiben leer: " +
              string.Join(", ", unknown.Select(n => "{{" + n + "}}"))
            : null;
        return (null, warning, body);
    }

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var (error, warning, body) = await CheckAsync();
            if (error is not null) { CheckText.Text = error; return; }

            // The preview uses the first recipient's fields, and its address and source row are
            // shown so the user can check it against the list.
            var first = _plan!.Recipients[0];
            var renderedSubject = BulkTemplate.RenderSubject(SubjectBox.Text, first.Fields);
            var renderedBody = ComposeHtml.ToPlainText(BulkTemplate.Render(body!, first.Fields, true)).Trim();
            // The rendered text is cut to 700 characters and an ellipsis is added, which keeps the
            // preview short.
            if (renderedBody.Length > 700) renderedBody = renderedBody[..700] + " …";

            // This gives the sending time in seconds at the clamped rate. For example, 250
            // recipients at 100 mails per minute gives 250 × 60 / 100 = 150 seconds.
            var rate = _plan.Recipients.Count * 60d / BulkRates.Clamp((int)RateBox.Value);
            // Converts to minutes and rounds up, with at least 1. So 150 seconds becomes ceil(2.5)
            // = 3 minutes.
            var minutes = Math.Max(1, (int)Math.Ceiling(rate / 60));

            var text = new System.Text.StringBuilder();
            text.AppendLine($"Vorschau für {first.Address} (Zeile {first.RowNumber}):");
            text.AppendLine($"Betreff: {renderedSubject}");
            text.AppendLine();
            text.AppendLine(renderedBody);
            text.AppendLine();
            text.Append($"{_plan.Recipients.Count} Empfänger · Dauer etwa {minutes} Min bei {BulkRates.Clamp((int)RateBox.Value)} Mails pro Minute");
            if (warning is not null) text.AppendLine().AppendLine().Append(warning);
            CheckText.Text = text.ToString();
        }
        catch (Exception ex)
        {
            AppLog.Error("E-Mail", "Serienmail: Vorschau fehlgeschlagen.", ex);
            CheckText.Text = "Die Vorschau konnte nicht erstellt werden.";
        }
    }

    /// <summary>Hebt einen eventuellen Entwurf auf und legt einen neuen an.</summary>
    private async Task<Guid?> EnsureDraftAsync()
    {
        var (error, _, body) = await CheckAsync();
        if (error is not null) { EditorStatusText.Text = error; return null; }

        // Deletes the previously created draft before a new one is made. An
        // InvalidOperationException from the service is swallowed, so the new draft is still
        // created.
        if (_draftId is { } previous)
        {
            try { await _service.DeleteAsync(previous); } catch (InvalidOperationException) { }
        }

        var account = _accountList[AccountCombo.SelectedIndex];
        // The footer is added only when it is ticked and not blank. Its text is HTML-escaped and
        // line breaks become <br>, so "Firma\r\nStraße" becomes "Firma<br>Straße" inside a small
        // grey paragraph after a rule.
        var footer = FooterCheck.IsChecked == true && !string.IsNullOrWhiteSpace(FooterBox.Text)
            ? "<hr><p style=\"font-size:12px;color:#666666\">" +
              BulkTemplate.EscapeHtml(FooterBox.Text.Trim()).Replace("\r\n", "\n").Replace("\n", "<br>") +
              "</p>"
            : string.Empty;

        var draft = new BulkCampaignDraft
        {
            Name = NameBox.Text,
            AccountId = account.Id,
            Subject = SubjectBox.Text,
            BodyHtml = body + footer,
            RatePerMinute = (int)RateBox.Value,
            Attachments = _attachments.ToList(),
        };
        // The recipients come from the current plan. The returned id is remembered so the next
        // call can replace this draft.
        var id = await _service.CreateAsync(draft, _plan!.Recipients);
        _draftId = id;
        return id;
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the attempt ends, and the finally block re-enables it on
        // every path, so repeated clicks cannot send overlapping test mails.
        TestButton.IsEnabled = false;
        try
        {
            // The test address is validated first, before the account is prepared or a draft is
            // created.
            if (!MailAddresses.IsValidAddress(TestBox.Text?.Trim()))
            {
                EditorStatusText.Text = "Bitte eine gültige Adresse für die Testmail eingeben.";
                return;
            }

            var account = _accountList[AccountCombo.SelectedIndex];
            EditorStatusText.Text = "Prüfe die Freigabe des Kontos (bei Microsoft 365 kann sich der Browser öffnen) …";
            // The account is prepared before the draft is created. The status text warns that for
            // Microsoft 365 this may open a browser.
            await _service.PrepareAccountAsync(account.Id);

            EditorStatusText.Text = "Sende Testmail …";
            // Each test mail creates a fresh draft from the current editor state, replacing the
            // one from the previous test.
            var id = await EnsureDraftAsync();
            if (id is null) return;

            await _service.SendTestAsync(id.Value, TestBox.Text.Trim());
            EditorStatusText.Text = "Testmail an " + TestBox.Text.Trim() + " gesendet.";
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", "Serienmail-Testmail fehlgeschlagen: " + ex.Message);
            // The exception is classified, and BulkErrors describes the failure to the user based
            // on its kind.
            var kind = BulkErrors.Classify(ex);
            EditorStatusText.Text = "Die Testmail konnte nicht gesendet werden. " + BulkErrors.Describe(ex, kind);
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    private async void SaveDraft_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A failed check leaves its message in the status text and stays in the editor. On
            // success, the new draft opens in the detail view.
            if (await EnsureDraftAsync() is not { } id) return;
            await ShowDetailAsync(id);
        }
        catch (Exception ex)
        {
            AppLog.Error("E-Mail", "Serienmail konnte nicht gespeichert werden.", ex);
            EditorStatusText.Text = "Die Serienmail konnte nicht gespeichert werden.";
        }
    }

    private async void StartNew_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The check runs before the confirmation dialog, so the dialog can include the
            // placeholder warning. EnsureDraftAsync runs the same check again when the draft is
            // created.
            var (error, warning, _) = await CheckAsync();
            if (error is not null) { EditorStatusText.Text = error; return; }

            var start = PlannedStart(out var startError);
            if (startError is not null) { EditorStatusText.Text = startError; return; }

            var rate = BulkRates.Clamp((int)RateBox.Value);
            var total = _plan!.Recipients.Count;
            // The minutes shown in the dialog are rounded up, with at least 1. For example, 250
            // recipients at 100 per minute gives 3 minutes.
            var minutes = Math.Max(1, (int)Math.Ceiling(total / (double)rate));

            var recheck = $"Die Serienmail geht als einzelne Mail an {total} Empfänger, " +
                      $"mit {rate} Mails pro Minute. Das dauert etwa {minutes} Minuten. " +
                      "Die App muss dabei laufen, sie darf im Infobereich bleiben.";
            if (start is { } at)
                recheck = $"Der Versand startet am {at.LocalDateTime:dd.MM.yyyy} um {at.LocalDateTime:HH:mm} Uhr. " + recheck;
            if (warning is not null)
                recheck += "\n\n" + warning;

            var dialog = new ContentDialog
            {
                Title = start is null ? "Serienmail jetzt senden?" : "Serienmail planen?",
                Content = new TextBlock { Text = recheck, TextWrapping = TextWrapping.Wrap },
                PrimaryButtonText = start is null ? "Jetzt senden" : "Planen",
                CloseButtonText = "Abbrechen",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot,
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

            EditorStatusText.Text = "Prüfe die Freigabe des Kontos (bei Microsoft 365 kann sich der Browser öffnen) …";
            // Account preparation runs only after the user confirmed, immediately before the draft
            // is created.
            await _service.PrepareAccountAsync(_accountList[AccountCombo.SelectedIndex].Id);

            var id = await EnsureDraftAsync();
            if (id is null) return;
            // A planned time schedules the campaign, and otherwise it starts at once. Either way,
            // the detail view opens afterwards.
            if (start is { } planned)
                await _service.ScheduleAsync(id.Value, planned);
            else
                await _service.StartAsync(id.Value);
            await ShowDetailAsync(id.Value);
        }
        catch (Exception ex)
        {
            AppLog.Error("E-Mail", "Serienmail konnte nicht gestartet werden.", ex);
            EditorStatusText.Text = "Die Serienmail konnte nicht gestartet werden.";
        }
    }

    // ------------------------------------------------------------------ Detail

    private async Task ShowDetailAsync(Guid id)
    {
        _viewingId = id;
        ShowOnly(DetailPanel);
        _viewingId = id;
        await RefreshDetailAsync();
    }

    private async Task RefreshDetailAsync()
    {
        // Returns at once when no campaign is being viewed or a refresh is already running.
        if (_viewingId is not { } id || _refreshing) return;
        _refreshing = true;

        try
        {
            var c = await _service.GetAsync(id);
            // A campaign that no longer exists sends the page back to the list.
            if (c is null) { await ShowListAsync(); return; }

            DetailTitle.Text = c.Name;
            DetailSubject.Text = "Betreff: " + c.Subject;
            // A scheduled campaign with a start time shows that time instead of the bare status
            // label.
            DetailStatus.Text = c.Status == BulkCampaignStatus.Scheduled && c.StartAt is { } start
                ? $"Geplant für {start.LocalDateTime:dd.MM.yyyy} um {start.LocalDateTime:HH:mm} Uhr"
                : StatusLabel(c.Status);

            // Maximum is at least 1 so the bar stays valid for a campaign with no recipients.
            DetailProgress.Maximum = Math.Max(1, c.Total);
            DetailProgress.Value = c.Done;
            DetailCounters.Text = $"{c.Sent} von {c.Total} gesendet" +
                                  (c.Failed > 0 ? $" · {c.Failed} Fehler" : "") +
                                  (c.Skipped > 0 ? $" · {c.Skipped} übersprungen" : "") +
                                  (c.Pending > 0 ? $" · {c.Pending} offen" : "");

            // While the campaign is running with mails pending, the remaining minutes are shown
            // rounded down but at least 1. Otherwise, the finish time is shown if one exists, and
            // nothing if not.
            DetailEta.Text = c.Status == BulkCampaignStatus.Running && c.Pending > 0
                ? $"Noch etwa {Math.Max(1, (int)c.EstimatedRemaining.TotalMinutes)} Min bei {c.RatePerMinute} Mails pro Minute"
                : c.FinishedAt is { } done ? "Beendet am " + done.LocalDateTime.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))
                : string.Empty;

            DetailError.Text = c.LastError ?? string.Empty;
            DetailError.Visibility = string.IsNullOrWhiteSpace(c.LastError) ? Visibility.Collapsed : Visibility.Visible;

            // Every state except Completed and any state that falls to the cancelled label can
            // still be cancelled.
            var cancellable = c.Status is BulkCampaignStatus.Draft or BulkCampaignStatus.Running
                                       or BulkCampaignStatus.Paused or BulkCampaignStatus.Scheduled;
            // Start is offered for drafts, paused campaigns and scheduled ones, with a label for
            // each. Pause is offered only while running.
            DetailStartButton.Visibility = c.Status is BulkCampaignStatus.Draft or BulkCampaignStatus.Paused or BulkCampaignStatus.Scheduled ? Visibility.Visible : Visibility.Collapsed;
            DetailStartButton.Content = c.Status switch
            {
                BulkCampaignStatus.Draft => "Starten",
                BulkCampaignStatus.Scheduled => "Jetzt starten",
                _ => "Fortsetzen",
            };
            DetailPauseButton.Visibility = c.Status == BulkCampaignStatus.Running ? Visibility.Visible : Visibility.Collapsed;
            DetailCancelButton.Visibility = cancellable ? Visibility.Visible : Visibility.Collapsed;
            // Retry appears only when at least one recipient failed. Delete is disabled while the
            // campaign is running.
            DetailRetryButton.Visibility = c.Failed > 0 ? Visibility.Visible : Visibility.Collapsed;
            DetailDeleteButton.IsEnabled = c.Status != BulkCampaignStatus.Running;

            var problems = await _service.GetRecipientsAsync(id);
            // Only failed or skipped recipients that carry an error message are listed.
            var bad = problems.Where(r => r.Status is BulkRecipientStatus.Failed or BulkRecipientStatus.Skipped)
                              .Where(r => !string.IsNullOrWhiteSpace(r.Error)).ToList();
            // At most 200 problems are shown, and the rest are pointed to the CSV export. For
            // example, 230 problems give 200 lines plus "… und 30 weitere (siehe CSV)".
            ProblemsText.Text = bad.Count == 0
                ? "Keine."
                : string.Join("\n", bad.Take(200).Select(r => $"Zeile {r.RowNumber} · {r.Address} · {r.Error}")) +
                  (bad.Count > 200 ? $"\n… und {bad.Count - 200} weitere (siehe CSV)" : "");
        }
        catch (Exception ex)
        {
            AppLog.Error("E-Mail", "Serienmail-Fortschritt konnte nicht geladen werden.", ex);
        }
        finally
        {
            // The flag is cleared in finally, so a failed refresh does not block all later
            // refreshes.
            _refreshing = false;
        }
    }

    private async void DetailStart_Click(object sender, RoutedEventArgs e)
        => await RunAsync(id => _service.StartAsync(id));

    private async void DetailPause_Click(object sender, RoutedEventArgs e)
        => await RunAsync(id => _service.PauseAsync(id));

    /// <summary>
    /// After failed recipients are reset, the campaign is started again straight away.
    /// </summary>
    private async void DetailRetry_Click(object sender, RoutedEventArgs e)
        => await RunAsync(async id =>
        {
            await _service.RetryFailedAsync(id);
            // Direkt weiterlaufen lassen, ein zweiter Klick auf Fortsetzen entfällt.
            await _service.StartAsync(id);
        });

    private async void DetailCancel_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Serienmail abbrechen?",
            Content = "Noch nicht gesendete Mails werden nicht mehr verschickt. Schon gesendete bleiben gesendet.",
            PrimaryButtonText = "Abbrechen und stoppen",
            CloseButtonText = "Weiter senden",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        // Close is the default button, so the dialog continues sending unless the user picks the
        // primary button.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await RunAsync(id => _service.CancelAsync(id));
    }

    private async void DetailDelete_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Serienmail löschen?",
            Content = "Die Serienmail und ihr Verlauf werden aus der App entfernt. Gesendete Mails bleiben beim Empfänger.",
            PrimaryButtonText = "Löschen",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The id is read only after confirmation, because the dialog is awaited and the viewed
        // campaign may have changed meanwhile.
        if (_viewingId is not { } id) return;

        try
        {
            await _service.DeleteAsync(id);
            await ShowListAsync();
        }
        catch (InvalidOperationException ex)
        {
            DetailError.Text = ex.Message;
            DetailError.Visibility = Visibility.Visible;
        }
    }

    private async void DetailExport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_viewingId is not { } id) return;

            // The suggested file name has no extension. The picker appends ".csv" from its single
            // file type choice.
            var picker = new FileSavePicker { SuggestedFileName = "Serienmail-Meldungen" };
            picker.FileTypeChoices.Add("CSV", [".csv"]);
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindowInstance));
            var file = await picker.PickSaveFileAsync();
            if (file is null) return;

            // Exports every recipient with its status, not just the problems listed on screen.
            var problems = await _service.GetRecipientsAsync(id);

            var sb = new System.Text.StringBuilder();
            // Semicolon-separated with CRLF line ends, with text fields passed through Csv.
            sb.Append("Zeile;Adresse;Status;Meldung\r\n");
            foreach (var r in problems)
                sb.Append(r.RowNumber).Append(';').Append(Csv(r.Address)).Append(';')
                  .Append(r.Status).Append(';').Append(Csv(r.Error)).Append("\r\n");

            // UTF8Encoding(true) writes a byte order mark, which Excel uses to recognise the file
            // as UTF-8 so umlauts display correctly.
            await File.WriteAllTextAsync(file.Path, sb.ToString(), new System.Text.UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            AppLog.Error("E-Mail", "Serienmail: CSV konnte nicht gespeichert werden.", ex);
            DetailError.Text = "Die CSV-Datei konnte nicht gespeichert werden.";
            DetailError.Visibility = Visibility.Visible;
        }
    }

    private async Task RunAsync(Func<Guid, Task> action)
    {
        // Every detail action needs a viewed campaign. Without one, nothing runs and no refresh
        // follows.
        if (_viewingId is not { } id) return;
        try
        {
            await action(id);
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", "Serienmail-Aktion fehlgeschlagen: " + ex.Message);
            // A failed action shows the exception message in the detail view and is logged as a
            // warning.
            DetailError.Text = ex.Message;
            DetailError.Visibility = Visibility.Visible;
        }
        // The refresh runs whether the action succeeded or not, so the buttons and counters always
        // reflect the service's current state.
        await RefreshDetailAsync();
    }

    private static string Csv(string? value)
    {
        // Embedded quotes are doubled for CSV. A null value becomes an empty field.
        var text = (value ?? string.Empty).Replace("\"", "\"\"");
        // Excel wertet ein Feld, das mit = + - @ beginnt, als Formel aus. Eine
        // Meldung aus dem Verlauf (z. B. der Betreff einer abgewiesenen Testmail)
        // kann so beim Öffnen der CSV-Datei Befehle ausführen.
        if (text.Length > 0 && text[0] is '=' or '+' or '-' or '@')
            text = "'" + text;
        // Fields containing a semicolon, a quote or a line break are wrapped in quotes. For
        // example, a;b becomes "a;b", and =SUM(A1) becomes '=SUM(A1) without quotes.
        return text.Contains(';') || text.Contains('"') || text.Contains('\n') || text.Contains('\r')
            ? "\"" + text + "\""
            : text;
    }
}
