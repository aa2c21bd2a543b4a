/*
 * Shows the selected mail thread in the reading pane, switches between the setup and workspace
 * layouts, and handles the compose, reply, forward, snooze, unsubscribe, sync and team actions.
 * ShowThreadAsync records the selection and fetches the thread detail off the UI thread. It
 * renders the detail through ShowDetail and RenderMessages, then LoadBodiesAsync fetches the
 * bodies and renders again. Shared fields such as _selectedThreadId, _selectedAccountId, _detail,
 * _activeMessageId, _cards and _expandedMessages carry the selection between these steps, and
 * ClearReadingPane resets them. Continuations use ConfigureAwait(true) so they return to the UI
 * thread before touching controls.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DalroLia.App.Controls;
using DalroLia.App.Services;
using DalroLia.Core.Entities;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;

namespace DalroLia.App.Views;

#pragma warning disable CA1812
public sealed partial class InboxPage : Page
{
    /// <summary>
    /// Resets the selection and disables every reading-pane action, so no handler can act on a
    /// thread that is no longer shown.
    /// </summary>
    private void ClearReadingPane()
    {
        _selectedThreadId = null;
        _detail = null;
        _activeMessageId = null;
        DetailSubject.Text = string.Empty;
        DetailMeta.Text = string.Empty;
        // Closes each card's viewer before the cards are dropped.
        ClearMessageCards();
        SetReadingPaneVisible(false);
        ReplyButton.IsEnabled = false;
        ReplyAllButton.IsEnabled = false;
        ReplyWithAiButton.IsEnabled = false;
        ForwardButton.IsEnabled = false;
        PrintButton.IsEnabled = false;
        SavePdfButton.IsEnabled = false;
        FollowUpButton.IsEnabled = false;
        BlockSenderButton.IsEnabled = false;
        CalendarButton.Visibility = Visibility.Collapsed;
        SetUnsubscribeAvailable(null);
        HideReadingExtras();
    }

    /// <summary>
    /// The header, body and action rows share one visibility, and the empty-state placeholder
    /// always takes the opposite, so both are never shown together.
    /// </summary>
    private void SetReadingPaneVisible(bool hasMessage)
    {
        var visibility = hasMessage ? Visibility.Visible : Visibility.Collapsed;
        DetailHeader.Visibility = visibility;
        DetailBody.Visibility = visibility;
        DetailActions.Visibility = visibility;
        ReplyActions.Visibility = visibility;
        ReadingEmptyState.Visibility = hasMessage ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Used when no mailbox exists: the setup panel gets an add-account action and a secondary
    /// demo-account action, while the workspace, header actions and search are hidden.
    /// </summary>
    private void ShowSetupState()
    {
        SetupPanel.Configure(
            "E-Mail einrichten",
            "Noch kein Postfach verbunden. Hinterlege Microsoft 365, Gmail oder IMAP — oder starte mit Demo-Daten.",
            "Benötigt: M365 Client-ID (OAuth) · oder Gmail Client-ID / App-Passwort · oder IMAP/SMTP-Zugangsdaten. Secrets bleiben lokal (DPAPI).",
            "Konto hinzufügen",
            showSecondary: true,
            secondaryLabel: "Demo-Konto anlegen");
        SetupPanel.Visibility = Visibility.Visible;
        WorkspaceGrid.Visibility = Visibility.Collapsed;
        HeaderActions.Visibility = Visibility.Collapsed;
        SearchPanel.Visibility = Visibility.Collapsed;
        SubtitleText.Text = "Noch kein E-Mail-Konto";
        HideStatus();
    }

    /// <summary>
    /// Counterpart of ShowSetupState; subtitle and status text are left as they are.
    /// </summary>
    private void ShowWorkspaceState()
    {
        SetupPanel.Visibility = Visibility.Collapsed;
        WorkspaceGrid.Visibility = Visibility.Visible;
        HeaderActions.Visibility = Visibility.Visible;
        SearchPanel.Visibility = Visibility.Visible;
    }

    private void SetupPrimary_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(AddAccountPage));

    /// <summary>
    /// Creates an IMAP demo account, syncs it, reloads the page and reports how many messages the
    /// sync added; any exception in these steps ends up in the error status.
    /// </summary>
    private async void SetupDemo_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ShowStatus("Lege Demo-Konto an…", AppLogLevel.Info);
            var account = await _accounts.AddAsync(new EmailAccountDraft
            {
                DisplayName = "Demo Inbox",
                EmailAddress = "demo@demo-mailbox.example",
                Provider = AccountProvider.Imap,
                CredentialKind = EmailCredentialKind.ImapPassword,
                ImapHost = "demo.local",
                SmtpHost = "demo.local",
            }).ConfigureAwait(true);
            // Needs the id returned by AddAsync, so the sync can only run after the account is
            // created.
            var sync = await _inbox.SyncAccountAsync(account.Id).ConfigureAwait(true);
            await ReloadAsync().ConfigureAwait(true);
            ShowStatus($"Demo-Konto bereit — {sync.MessagesAdded} Beispielnachricht(en).", AppLogLevel.Success);
        }
        catch (Exception ex)
        {
            ShowStatus("Demo fehlgeschlagen: " + ex.Message, AppLogLevel.Error);
        }
    }

    private async void Sync_Click(object sender, RoutedEventArgs e)
    {
        // The _syncing flag stops a second sync from starting on repeated clicks; the finally
        // block clears it on every path, including the early return and exceptions.
        if (_syncing)
        {
            return;
        }

        SetSyncing(true);
        try
        {
            var outcomes = await _inbox.SyncAllAsync().ConfigureAwait(true);
            // An empty outcome list means there was no account to sync, so the user is pointed to
            // settings instead.
            if (outcomes.Count == 0)
            {
                ShowStatus("Bitte zuerst unter Einstellungen ein Konto hinzufügen.", AppLogLevel.Warning);
                return;
            }

            // Only accounts that synced without failure lose their ServerHasMore entry; failed
            // accounts keep theirs.
            foreach (var successful in outcomes.Where(o => !o.Result.Failed))
            {
                ServerHasMore.Remove(successful.AccountId);
            }

            await ReloadAsync().ConfigureAwait(true);
            EmailSyncSummary.Log(outcomes);
            ShowStatus(EmailSyncSummary.Format(outcomes), EmailSyncSummary.Level(outcomes), persist: false);
        }
        catch (Exception ex)
        {
            ShowStatus("Sync fehlgeschlagen: " + ex.Message, AppLogLevel.Error);
        }
        finally
        {
            SetSyncing(false);
        }
    }

    /// <summary>
    /// Keeps the flag and the button in step: while syncing, the button is disabled, the spinner
    /// replaces the icon and the label switches localization key.
    /// </summary>
    private void SetSyncing(bool syncing)
    {
        _syncing = syncing;
        SyncButton.IsEnabled = !syncing;
        SyncIcon.Visibility = syncing ? Visibility.Collapsed : Visibility.Visible;
        SyncProgress.Visibility = syncing ? Visibility.Visible : Visibility.Collapsed;
        SyncProgress.IsActive = syncing;
        Loc.Apply(SyncButton, syncing ? "Inbox_Syncing" : "Inbox_Sync");
    }

    /// <summary>
    /// Uses the shell's account when it is set and not Guid.Empty; otherwise it falls back to
    /// _selectedAccountId, which may be null.
    /// </summary>
    private void Compose_Click(object sender, RoutedEventArgs e)
        => Frame.Navigate(typeof(ComposePage), new ComposeNavArgs
        {
            AccountId = DalroLia.App.Navigation.InboxShellState.AccountId is { } shellAccountId && shellAccountId != Guid.Empty
                ? shellAccountId
                : _selectedAccountId,
        });

    private void Forward_Click(object sender, RoutedEventArgs e)
    {
        // Forwarding needs an active message; the thread id is passed along as well and may be
        // null.
        if (_activeMessageId is not { } messageId)
        {
            return;
        }

        Frame.Navigate(typeof(ComposePage), new ComposeNavArgs
        {
            AccountId = _selectedAccountId,
            ForwardMessageId = messageId,
            ForwardThreadId = _selectedThreadId,
        });
    }

    private void Reply_Click(object sender, RoutedEventArgs e)
    {
        // Both a thread and an account are required. The subject comes from the displayed text:
        // "Offer" becomes "Re: Offer", while "RE: Offer" is kept because the prefix check ignores
        // case.
        if (_selectedThreadId is not { } threadId || _selectedAccountId is not { } accountId)
        {
            return;
        }
        Frame.Navigate(typeof(ComposePage), new ComposeNavArgs
        {
            AccountId = accountId,
            ReplyToThreadId = threadId,
            Subject = DetailSubject.Text.StartsWith("Re:", StringComparison.OrdinalIgnoreCase)
                ? DetailSubject.Text : "Re: " + DetailSubject.Text,
            AutoSuggest = false,
        });
    }

    private void ReplyWithAi_Click(object sender, RoutedEventArgs e)
    {
        // Same checks and subject handling as Reply_Click; the only difference is AutoSuggest =
        // true.
        if (_selectedThreadId is not { } threadId || _selectedAccountId is not { } accountId)
        {
            return;
        }
        Frame.Navigate(typeof(ComposePage), new ComposeNavArgs
        {
            AccountId = accountId,
            ReplyToThreadId = threadId,
            Subject = DetailSubject.Text.StartsWith("Re:", StringComparison.OrdinalIgnoreCase)
                ? DetailSubject.Text : "Re: " + DetailSubject.Text,
            AutoSuggest = true,
        });
    }

    private async void Unsubscribe_Click(object sender, RoutedEventArgs e)
    {
        if (_unsubscribeMessageId is not { } messageId)
        {
            return;
        }
        try
        {
            // The button stays disabled during the request so it cannot be sent twice. It is
            // re-enabled on every outcome before the status is shown.
            UnsubscribeButton.IsEnabled = false;
            var result = await _unsubscribe.UnsubscribeAsync(messageId).ConfigureAwait(true);
            UnsubscribeButton.IsEnabled = true;
            ShowStatus(result.Message, result.Status == UnsubscribeAttemptStatus.Succeeded ? AppLogLevel.Success : AppLogLevel.Warning, persist: false);
            // On success the button is hidden, the newsletter filter is unchecked and the folder
            // is reloaded; any other status only shows a warning.
            if (result.Status == UnsubscribeAttemptStatus.Succeeded)
            {
                SetUnsubscribeAvailable(null);
                NewsletterFilterChip.IsChecked = false;
                await LoadSelectedFolderAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            UnsubscribeButton.IsEnabled = true;
            ShowStatus("Abbestellung fehlgeschlagen: " + ex.Message, AppLogLevel.Error);
        }
    }

    private void SnoozeMenu_Opening(object sender, object e)
    {
        // The menu is rebuilt on every opening, so the offered times are computed from the current
        // clock and old items and handlers are dropped.
        SnoozeMenu.Items.Clear();
        foreach (var (label, at) in LaterOptions.For(DateTime.Now))
        {
            var item = new MenuFlyoutItem { Text = $"{label}  ·  {at:ddd dd.MM. HH:mm}" };
            // new DateTimeOffset(at) takes its offset from the DateTime's Kind, and a Local or
            // Unspecified value gets the local offset.
            item.Click += async (_, _) => await SnoozeSelectedAsync(new DateTimeOffset(at)).ConfigureAwait(true);
            SnoozeMenu.Items.Add(item);
        }
        SnoozeMenu.Items.Add(new MenuFlyoutSeparator());
        var custom = new MenuFlyoutItem { Text = "Datum und Uhrzeit wählen …" };
        custom.Click += async (_, _) => await SnoozeWithDialogAsync().ConfigureAwait(true);
        SnoozeMenu.Items.Add(custom);
        // The clear option appears only when the selected thread is in the current folder list and
        // has SnoozedUntil set.
        if (_folderThreads.FirstOrDefault(t => t.Id == _selectedThreadId)?.SnoozedUntil is not null)
        {
            var clear = new MenuFlyoutItem { Text = "Wiedervorlage aufheben" };
            clear.Click += async (_, _) => await ClearSnoozeSelectedAsync().ConfigureAwait(true);
            SnoozeMenu.Items.Add(clear);
        }
    }

    private async Task SnoozeSelectedAsync(DateTimeOffset at, IReadOnlyList<ThreadListItem>? targets = null)
    {
        // With nothing multi-selected, the single open thread is written into _selectedIds so the
        // loop below has a target; this change to the selection stays after the call.
        if (_selectedIds.Count == 0 && _selectedThreadId is { } single)
        {
            _selectedIds = [single];
        }
        try
        {
            var snooze = App.Services.GetRequiredService<ISnoozeService>();
            // Explicit targets take precedence over the selection. ToList copies the ids before
            // any await, so the later folder reload cannot change the sequence being iterated.
            foreach (var threadId in targets?.Select(t => t.Id).ToList() ?? _selectedIds.ToList())
            {
                // Threads are snoozed one at a time. An exception stops the remaining ones while
                // earlier ones stay snoozed, and the error is reported in the status.
                await snooze.SnoozeAsync(threadId, at).ConfigureAwait(true);
            }
            ShowStatus($"Zurückgestellt bis {at.LocalDateTime:ddd dd.MM. HH:mm}.", AppLogLevel.Info);
            await LoadSelectedFolderAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowStatus("Wiedervorlage fehlgeschlagen: " + ex.Message, AppLogLevel.Error);
        }
    }

    private async Task ClearSnoozeSelectedAsync()
    {
        if (_selectedThreadId is not { } threadId)
        {
            return;
        }
        // This method has no catch, so exceptions from ClearAsync or the reload reach the menu
        // item's click lambda.
        var snooze = App.Services.GetRequiredService<ISnoozeService>();
        await snooze.ClearAsync(threadId).ConfigureAwait(true);
        await LoadSelectedFolderAsync().ConfigureAwait(true);
    }

    private void Automation_Click(object sender, RoutedEventArgs e)
        => Frame.Navigate(typeof(AutomationPage));

    private async void Team_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedThreadId is { } threadId)
        {
            await OpenTeamDialogAsync(threadId, DetailSubject.Text).ConfigureAwait(true);
        }
    }

    private async Task OpenTeamDialogAsync(Guid threadId, string subject)
    {
        try
        {
            // The shell is notified only when the dialog reports true. XamlRoot! relies on the
            // page being in the visual tree.
            if (await TeamDialog.ShowAsync(XamlRoot!, threadId, subject).ConfigureAwait(true))
            {
                DalroLia.App.Navigation.InboxShellState.NotifyMailboxesChanged();
            }
        }
        catch (Exception ex)
        {
            ShowStatus("Team-Aktion fehlgeschlagen: " + ex.Message, AppLogLevel.Error);
        }
    }

    #region reading pane

    private async Task ShowThreadAsync(Guid threadId, Guid accountId, string accountLabel)
    {
        // The selection is recorded before the await, so a newer click overwrites it and the check
        // below can detect stale results. Reply-all stays disabled on this path.
        _selectedThreadId = threadId;
        _selectedAccountId = accountId;
        ReplyButton.IsEnabled = true;
        ReplyAllButton.IsEnabled = false;
        ReplyWithAiButton.IsEnabled = true;
        var detail = await Task.Run(() => _inbox.GetThreadAsync(threadId)).ConfigureAwait(true);
        // If thread B is clicked while thread A is still loading, _selectedThreadId is already B,
        // so A's detail is discarded and nothing is rendered.
        if (detail is null || _selectedThreadId != threadId)
        {
            return;
        }
        _detailAccountLabel = accountLabel;
        _detail = detail;
        _activeMessageId = null;

        ShowDetail(detail);
        // Not awaited: the stored detail is shown first, and the bodies follow when
        // LoadBodiesAsync finishes.
        _ = LoadBodiesAsync(threadId);
    }

    /// <summary>
    /// Ensures the bodies exist, fetches the thread again and re-renders only if the same thread is
    /// still selected; errors are reported only for the thread still on screen.
    /// </summary>
    private async Task LoadBodiesAsync(Guid threadId)
    {
        try
        {
            await Task.Run(() => _inbox.EnsureBodiesAsync(threadId)).ConfigureAwait(true);
            var refreshed = await Task.Run(() => _inbox.GetThreadAsync(threadId)).ConfigureAwait(true);
            if (refreshed is not null && _selectedThreadId == threadId)
            {
                ShowDetail(refreshed);
            }
        }
        catch (Exception ex)
        {
            if (_selectedThreadId == threadId)
            {
                ShowStatus("Nachricht konnte nicht vom Server geladen werden: " + ex.Message, AppLogLevel.Error);
            }
        }
    }

    private void ShowDetail(ThreadDetail detail)
    {
        _detail = detail;
        DetailSubject.Text = detail.Subject;
        Highlight(DetailSubject);
        SetReadingPaneVisible(true);
        // For account "Work", 3 messages, the newsletter flag and labels "a;b", the meta line
        // becomes "Work · 3 Nachricht(en) · Newsletter · a·b".
        var meta = $"{_detailAccountLabel} · {detail.Messages.Count} Nachricht(en)";
        if (detail.IsNewsletter)
        {
            meta += " · Newsletter";
        }
        if (!string.IsNullOrWhiteSpace(detail.Labels))
        {
            meta += " · " + detail.Labels.Replace(';', '·');
        }
        DetailMeta.Text = meta;
        UpdateDetectedLanguage(detail);
        // The brief and translate updates are started without being awaited, so rendering the
        // messages does not wait for them.
        _ = LoadBriefAsync(detail.Id);
        _ = UpdateTranslateAvailabilityAsync();
        SetUnsubscribeAvailable(detail.UnsubscribeMessageId);
        FollowUpButton.IsEnabled = true;
        BlockSenderButton.IsEnabled = true;
        UpdateCalendarOffer(detail);
        RenderMessages();
    }

    private void ClearMessageCards()
    {
        // Viewers are closed before the dictionary and panel are cleared, and _activeViewer is
        // reset so it does not point at a discarded card.
        foreach (var parts in _cards.Values)
        {
            parts.Viewer?.Close();
        }
        _cards.Clear();
        MessagesPanel.Children.Clear();
        _activeViewer = null;
    }

    private void RenderMessages()
    {
        // Every call rebuilds all cards from _detail, including when LoadBodiesAsync re-renders
        // after the bodies arrive.
        ClearMessageCards();

        if (_detail is null || _detail.Messages.Count == 0)
        {
            ForwardButton.IsEnabled = false;
            PrintButton.IsEnabled = false;
            SavePdfButton.IsEnabled = false;
            return;
        }

        // The last message in the list is treated as the newest.
        var newest = _detail.Messages[^1];
        // The expanded set is reset only when the thread changes, so re-rendering the same thread
        // keeps the messages the user expanded.
        if (_expandedThreadId != _detail.Id)
        {
            _expandedThreadId = _detail.Id;
            _expandedMessages.Clear();
            _expandedMessages.Add(newest.Id);
        }

        // The active message is kept if it is still in the thread, otherwise the newest is used;
        // either way it is forced into the expanded set.
        var active = _detail.Messages.FirstOrDefault(m => m.Id == _activeMessageId) ?? newest;
        _activeMessageId = active.Id;
        _expandedMessages.Add(active.Id);
        ForwardButton.IsEnabled = true;
        PrintButton.IsEnabled = true;
        SavePdfButton.IsEnabled = true;
        RefreshActiveMessageState();

        var newestFirst = DalroLia.App.Services.ReadingOrder.NewestFirst;
        var ordered = newestFirst ? _detail.Messages.AsEnumerable().Reverse() : _detail.Messages;
        foreach (var message in ordered)
        {
            MessagesPanel.Children.Add(BuildMessageCard(message).Card);
        }

        // Inline images are fetched only for messages that are expanded, have their body loaded
        // and reference at least one content id.
        foreach (var message in _detail.Messages.Where(
            m => _expandedMessages.Contains(m.Id) && m.BodyLoaded
                && InlineImages.ReferencedContentIds(m.BodyHtml).Count > 0))
        {
            _ = LoadInlineImagesAsync(message);
        }

        // With newest-first order or a single message, the top of the scroller already shows the
        // newest message.
        if (newestFirst || _detail.Messages.Count == 1)
        {
            DetailScroller.ChangeView(null, 0, null, disableAnimation: true);
        }
        else if (_cards.TryGetValue(newest.Id, out var parts))
        {
            // The newest card is at the very bottom of the panel; bringing it into view
            // pins it to the top of the viewport.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                parts.Card.StartBringIntoView(new BringIntoViewOptions
                {
                    AnimationDesired = false,
                    VerticalAlignmentRatio = 0,
                }));
        }
    }

    private void RefreshActiveMessageState()
    {
        if (_detail is null)
        {
            return;
        }

        var message = _detail.Messages.FirstOrDefault(m => m.Id == _activeMessageId);
        // Opening the person view is allowed only when the active message has a non-blank sender
        // address.
        OpenPersonButton.IsEnabled = message is not null && !string.IsNullOrWhiteSpace(message.FromAddress);
        UpdateDetectedLanguage(_detail);
    }

    private async Task LoadInlineImagesAsync(MessageViewModel msg)
    {
        try
        {
            // The card is looked up after the await because RenderMessages may have rebuilt or
            // cleared the cards in the meantime; if it is missing, nothing is done.
            var set = await Task.Run(() => _inbox.EnsureInlineImagesAsync(msg.Id)).ConfigureAwait(true);
            if (set is { IsEmpty: false } && _cards.TryGetValue(msg.Id, out var parts))
            {
                // Push the image bytes into the viewer so the page can replace the placeholders.
                parts.Viewer?.SetBody(
                    msg.BodyHtml,
                    msg.BodyText,
                    set,
                    RemoteContentSource.For(msg.Id, msg.FromAddress));
            }
        }
        catch (Exception ex)
        {
            // A failure is only logged, and the message keeps its placeholders.
            AppLog.Warning("E-Mail", Strings.Format("Reading_InlineImagesFailed", ex.Message));
        }
    }

    private void SetUnsubscribeAvailable(Guid? messageId)
    {
        // A null id hides and disables the button; any id shows and enables it. Resetting the
        // content restores the label.
        _unsubscribeMessageId = messageId;
        var visible = messageId is not null;
        UnsubscribeButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        UnsubscribeButton.IsEnabled = visible;
        UnsubscribeButton.Content = "Abbestellen";
    }

    #endregion
}
