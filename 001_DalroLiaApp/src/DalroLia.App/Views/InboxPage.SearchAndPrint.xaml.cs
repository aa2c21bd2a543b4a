/*
 * Handles the inbox page's search, filter chips, drag selection, attachment rows and print/PDF
 * output. A search starts in ApplySearchAsync, which parses the search box into _searchQuery and
 * reloads the folder. ScheduleServerSearch then either calls RunServerSearchAsync directly or
 * through a 1.5‑second debounce timer. The server search stores the thread ids it finds in
 * _serverHits and calls ApplySearchAsync(true) again so the reload includes them.
 * _serverSearchEpoch links the two: any text change increments it, and a server result that comes
 * back under an older epoch is thrown away. Printing and saving as PDF both get their job from
 * PreparePrintAsync and hand it to MailPrinter.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DalroLia.App.Navigation;
using DalroLia.App.Services;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace DalroLia.App.Views;

/// <summary>Was das „…“-Menü einer Nachrichtenkarte mit ihr tut.</summary>
public enum ComposeMode
{
    /// <summary>
    /// OpenReplyDialogAsync only acts on Reply and ReplyAll when useServerThread is true. Forward
    /// and SaveAsPdf act in every case.
    /// </summary>
    Reply,
    ReplyAll,
    Forward,
    SaveAsPdf,
}

// Suche, Filterchips, Anhänge, Drucken: die Teile, die die übrigen Teile der Seite aufrufen.
public sealed partial class InboxPage
{
    /// <summary>
    /// Handle of the main window. FileSavePicker has to be bound to it with InitializeWithWindow
    /// before it can be shown from this desktop app.
    /// </summary>
    private static IntPtr WindowHandle => WindowNative.GetWindowHandle(App.MainWindowInstance);

    // MARK: Suche

    /// <summary>
    /// Übernimmt den Suchtext und lädt die Liste neu. Ändert sich der Text, gelten die Treffer einer
    /// früheren Serversuche nicht mehr; <paramref name="keepServerHits"/> behält sie (nach einer Serversuche).
    /// </summary>
    private async Task ApplySearchAsync(bool keepServerHits)
    {
        var query = MailSearchQuery.Parse(SearchBox.Text);
        // Compares the string forms of the parsed queries, not the raw box text. Incrementing the
        // epoch makes a server search that is still running drop its result when it returns.
        if (!keepServerHits && query.ToString() != _searchQuery.ToString())
        {
            _serverHits = Array.Empty<Guid>();
            _serverSearchEpoch++;
        }
        _searchQuery = query;
        // The button stays disabled while a server search is running and while the query is empty.
        ServerSearchButton.IsEnabled = !_serverSearching && !query.IsEmpty;
        await LoadSelectedFolderAsync();
    }

    /// <summary>
    /// Sucht den aktuellen Suchtext auch auf dem Server: sofort, oder (automatisch) kurz nach der Eingabe,
    /// dann aber nicht zweimal hintereinander für denselben Text.
    /// </summary>
    private void ScheduleServerSearch(bool now)
    {
        var text = _searchQuery.ToString();
        // This guard applies to the immediate path too. An empty query, or trimmed text shorter
        // than MinServerSearchTermLength, never reaches the server.
        if (_searchQuery.IsEmpty || text.Trim().Length < MinServerSearchTermLength) return;
        if (now)
        {
            _ = RunServerSearchAsync();
            return;
        }

        // Only the automatic path has this check. Once the same text has been auto-searched, it is
        // not searched again for one minute. Retyping it after 40 seconds does nothing; after 70
        // seconds it is searched again.
        if (text == _lastAutoServerQuery && DateTime.Now - _lastAutoServerAt < TimeSpan.FromMinutes(1)) return;
        // The timer is created once, on first use, and reused afterwards. It fires a single time
        // per Start.
        if (_serverDebounce is null)
        {
            _serverDebounce = DispatcherQueue.CreateTimer();
            _serverDebounce.Interval = TimeSpan.FromSeconds(1.5);
            _serverDebounce.IsRepeating = false;
            _serverDebounce.Tick += (_, _) =>
            {
                // The tick reads _searchQuery when it fires, not when it was scheduled. So the
                // search uses, and records, the text as it stands at the end of the 1.5 seconds.
                _lastAutoServerQuery = _searchQuery.ToString();
                _lastAutoServerAt = DateTime.Now;
                _ = RunServerSearchAsync();
            };
        }
        // Stopping before starting resets the countdown. Each new call pushes the search another
        // 1.5 seconds back.
        _serverDebounce.Stop();
        _serverDebounce.Start();
    }

    private async Task RunServerSearchAsync()
    {
        // Only one server search can run at a time. A call made while one is running returns at
        // once and is not queued.
        if (Interlocked.Exchange(ref _serverSearchRunning, 1) == 1) return;
        // Snapshot of the epoch. If the search text changes during the await, the check after it
        // discards the result.
        var epoch = _serverSearchEpoch;
        _serverSearching = true;
        ServerSearchButton.IsEnabled = false;
        try
        {
            // Without a selected account the search covers all accounts. With SearchesEverywhere,
            // no folder is passed, so the search is not limited to the current folder.
            var accountId = InboxShellState.AccountId ?? InboxShellState.AllAccounts;
            var request = BuildSearchRequest(accountId, SearchesEverywhere ? null : InboxShellState.FolderKey);
            ShowStatus("Suche auf dem Server …", AppLogLevel.Info, false);
            // Task.Run keeps the request off the UI thread. ConfigureAwait(true) returns to the UI
            // thread, because the code after it touches controls.
            var result = await Task.Run(() => _search.SearchServerAsync(request)).ConfigureAwait(true);
            // The early return still runs the finally block, so the flags and the button are
            // reset.
            if (epoch != _serverSearchEpoch) return;

            _serverHits = result.ThreadIds.ToList();
            if (result.Errors.Count > 0)
                ShowStatus("Serversuche: " + string.Join(" · ", result.Errors), AppLogLevel.Warning, true);
            else
                ShowStatus($"Server: {result.MessagesFound} Treffer, {result.MessagesAdded} neu geladen.", AppLogLevel.Info, false);
            // Passing true keeps the hits just stored and does not increment the epoch, even
            // though the folder is reloaded.
            await ApplySearchAsync(true);
        }
        catch (Exception ex)
        {
            ShowStatus("Serversuche fehlgeschlagen: " + ex.Message, AppLogLevel.Error, true);
        }
        finally
        {
            _serverSearching = false;
            Interlocked.Exchange(ref _serverSearchRunning, 0);
            // Re-enabled from the current query, which may have changed while the search was
            // running.
            ServerSearchButton.IsEnabled = !_searchQuery.IsEmpty;
        }
    }

    private async void ServerSearch_Click(object sender, RoutedEventArgs e)
    {
        // Stops the typing debounce that is still pending. Otherwise it would reload the list a
        // second time after this explicit search.
        _searchDebounce?.Stop();
        await ApplySearchAsync(false);
        // Searching immediately skips the debounce and the one-minute repeat check, but not the
        // minimum length.
        ScheduleServerSearch(true);
    }

    // MARK: Filterchips

    private void BuildFilterChips()
    {
        // Every call rebuilds all the chips from FilterChoices. Each chip's Tag holds its filter
        // for FilterChip_Tapped, and ApplyChipStyles marks the selected chip.
        FilterChips.Children.Clear();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var (filter, label) in FilterChoices)
        {
            var chip = new Border
            {
                Tag = filter,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 4, 10, 4),
                Child = new TextBlock { Text = label, FontSize = 12 },
            };
            chip.Tapped += FilterChip_Tapped;
            row.Children.Add(chip);
        }
        FilterChips.Children.Add(row);
        ApplyChipStyles();
    }

    private void NewsletterFilterChip_Click(object sender, RoutedEventArgs e)
    {
        // Checked switches to the "newsletter" folder and unchecked switches back to "inbox". Both
        // stay in the current account, or in all accounts if none is selected.
        var key = NewsletterFilterChip.IsChecked == true ? "newsletter" : "inbox";
        InboxShellState.SelectFolder(InboxShellState.AccountId ?? InboxShellState.AllAccounts, key,
            InboxFolderPlacement.DisplayTitle(key), InboxShellState.AccountLabel);
    }

    // MARK: Ziehen

    /// <summary>Konto und Unterhaltung der gezogenen bzw. gewählten Zeilen (ohne Entwürfe und Sammelzeilen).</summary>
    private static List<(Guid AccountId, Guid ThreadId)> ThreadsOf(IEnumerable<object>? items) =>
        (items ?? [])
            .Select(item => item is FrameworkElement element ? element.Tag : item)
            .OfType<ThreadListItem>()
            .Where(t => !t.IsDraft && !t.IsNewsletterBundle)
            .Select(t => (t.AccountId, t.Id))
            .Distinct()
            .ToList();

    // MARK: Anhänge

    private UIElement BuildAttachmentsPanel(MessageViewModel msg)
    {
        var panel = new StackPanel { Spacing = 4 };
        foreach (var attachment in msg.Attachments)
        {
            var ring = new ProgressRing { Width = 16, Height = 16, IsActive = false, Visibility = Visibility.Collapsed };
            var open = new Button { Content = new FontIcon { Glyph = "\uE8E5", FontSize = 14 }, Padding = new Thickness(6, 2, 6, 2) };
            var save = new Button { Content = new FontIcon { Glyph = "\uE74E", FontSize = 14 }, Padding = new Thickness(6, 2, 6, 2) };
            ToolTipService.SetToolTip(open, "Öffnen");
            ToolTipService.SetToolTip(save, "Speichern unter …");
            var size = new TextBlock { Text = attachment.SizeLabel, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7 };
            // Groups the ring, the buttons and the size label so that open and save can show a
            // busy state and update the size.
            var row = new AttachmentRow(ring, open, save, size);
            // Each lambda captures the attachment and row of its own loop iteration.
            open.Click += async (_, _) => await OpenAttachmentAsync(attachment, row);
            save.Click += async (_, _) => await SaveAttachmentAsync(attachment, row);

            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            line.Children.Add(new FontIcon { Glyph = "\uE723", FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
            line.Children.Add(new TextBlock { Text = attachment.FileName, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            line.Children.Add(size);
            line.Children.Add(ring);
            line.Children.Add(open);
            line.Children.Add(save);
            panel.Children.Add(line);
        }
        return panel;
    }

    /// <summary>Der lokale Pfad des Anhangs; lädt ihn bei Bedarf vom Server. <c>null</c>, wenn er nicht zu haben ist.</summary>
    private async Task<string?> EnsureLocalFileAsync(AttachmentViewModel attachment, AttachmentRow row)
    {
        // An attachment that is already cached returns its path right away, without showing the
        // busy ring.
        if (attachment.IsCached) return attachment.LocalPath;
        row.SetBusy(true);
        try
        {
            var ensured = await Task.Run(() => _inbox.EnsureAttachmentFileAsync(attachment.Id)).ConfigureAwait(true);
            // The path and size label are taken over even when the download produced no file.
            attachment.LocalPath = ensured.LocalPath;
            row.Size.Text = ensured.SizeLabel;
            // The download can finish without a usable file. In that case there is a warning, and
            // null tells the caller to do nothing.
            if (!ensured.IsCached)
            {
                ShowStatus(Strings.Format("Reading_AttachmentOpenFailed", attachment.FileName, "nicht verfügbar"), AppLogLevel.Warning, true);
                return null;
            }
            return ensured.LocalPath;
        }
        catch (Exception ex)
        {
            AppLog.Error("E-Mail", "Anhang laden: " + attachment.FileName, ex);
            ShowStatus(Strings.Format("Reading_AttachmentOpenFailed", attachment.FileName, ex.Message), AppLogLevel.Error, false);
            return null;
        }
        finally
        {
            // The busy state is cleared on every path, including after an exception.
            row.SetBusy(false);
        }
    }

    // MARK: Kartenmenü, Drucken, PDF

    /// <summary>Die aufgeschlagene Nachricht, sonst die neueste der Unterhaltung.</summary>
    private MessageViewModel? ActiveMessage() =>
        _detail?.Messages.FirstOrDefault(m => m.Id == _activeMessageId) ?? _detail?.Messages.LastOrDefault();

    /// <summary>
    /// Antworten, allen antworten und weiterleiten zu genau dieser Nachricht; Antworten bleiben in der
    /// Unterhaltung (<paramref name="useServerThread"/>), Weiterleiten nimmt die Nachricht selbst.
    /// </summary>
    private async Task OpenReplyDialogAsync(MessageViewModel msg, ComposeMode mode, bool useServerThread)
    {
        // Makes this card's message the active one first, because the reply, forward and PDF
        // handlers work on the active message.
        _activeMessageId = msg.Id;
        switch (mode)
        {
            // Reply or ReplyAll with useServerThread false match no case, so the method then only
            // changes the active message.
            case ComposeMode.Reply when useServerThread:
                Reply_Click(this, new RoutedEventArgs());
                break;
            case ComposeMode.ReplyAll when useServerThread:
                ReplyAll();
                break;
            case ComposeMode.Forward:
                Forward_Click(this, new RoutedEventArgs());
                break;
            case ComposeMode.SaveAsPdf:
                await SaveActiveAsPdfAsync();
                break;
        }
    }

    private async Task PrintMessageAsync(MessageViewModel msg)
    {
        _activeMessageId = msg.Id;
        await PrintActiveAsync();
    }

    private async void Print_Click(object sender, RoutedEventArgs e) => await PrintActiveAsync();

    private async void SavePdf_Click(object sender, RoutedEventArgs e) => await SaveActiveAsPdfAsync();

    private async Task PrintActiveAsync()
    {
        try
        {
            // A null job from PreparePrintAsync means nothing is printed, and the method returns
            // without a status message.
            if (await PreparePrintAsync() is not { } job) return;
            await MailPrinter.PrintAsync(job.Html ?? string.Empty, job.InlineFolder, job.AllowRemoteContent);
        }
        catch (Exception ex)
        {
            ShowStatus("Drucken fehlgeschlagen: " + ex.Message, AppLogLevel.Error, true);
        }
    }

    private async Task SaveActiveAsPdfAsync()
    {
        try
        {
            if (await PreparePrintAsync() is not { } job) return;
            var picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                SuggestedFileName = Path.GetFileNameWithoutExtension(MailAttachments.SanitizeFileName(job.Subject + ".pdf", "mail.pdf")),
            };
            picker.FileTypeChoices.Add("PDF", new List<string> { ".pdf" });
            InitializeWithWindow.Initialize(picker, WindowHandle);
            var file = await picker.PickSaveFileAsync();
            // The picker returns null when the user cancels.
            if (file is null) return;

            // A false result means MailPrinter wrote no PDF, which is reported as an error.
            if (await MailPrinter.SaveAsPdfAsync(job.Html ?? string.Empty, job.InlineFolder, file.Path, job.AllowRemoteContent))
                ShowStatus("Als PDF gespeichert: " + file.Path, AppLogLevel.Success, true);
            else
                ShowStatus("PDF konnte nicht gespeichert werden.", AppLogLevel.Error, true);
        }
        catch (Exception ex)
        {
            ShowStatus("PDF konnte nicht gespeichert werden: " + ex.Message, AppLogLevel.Error, true);
        }
    }
}
