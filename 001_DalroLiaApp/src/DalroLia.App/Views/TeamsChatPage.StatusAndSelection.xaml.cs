/*
 * Switches the Teams chat page between a setup panel and the chat workspace, shows status and
 * account issues, and routes chat selection from the flat chat list and from the account tree into
 * loading and rendering one chat. Selection events pass through _selection, which returns the chat
 * id to load. LoadChatDetailAsync then fetches the chat, renders it, marks it read and can refresh
 * it, re-rendering only when the refresh changed messages. _selectedChatId is rechecked after the
 * fetches, so a load that finishes after the user picked another chat does not render. _issues
 * collects account issues across calls, and _busy stops a second sync from starting while one
 * runs.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Teams;
using DalroLia.App.Controls;
using DalroLia.App.Navigation;
using DalroLia.App.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Windowing;
using WinRT.Interop;

namespace DalroLia.App.Views;

public sealed partial class TeamsChatPage
{
    private void ShowSetupState()
    {
        SetupPanel.Configure(
            Strings.Get("Teams_SetupHeadline"),
            Strings.Get("Teams_SetupBody"),
            Strings.Get("Teams_SetupChecklist"),
            Strings.Get("Teams_SetupPrimary"),
            showSecondary: false,
            secondaryLabel: "Demo laden");
        // Only the setup panel stays visible; the workspace, header actions and any earlier status
        // banner are hidden.
        SetupPanel.Visibility = Visibility.Visible;
        WorkspaceGrid.Visibility = Visibility.Collapsed;
        HeaderActions.Visibility = Visibility.Collapsed;
        StatusBanner.Visibility = Visibility.Collapsed;
        SubtitleText.Text = Strings.Get("Teams_SubtitleSetup");
    }

    private void ShowWorkspaceState(TeamsSyncStatus status)
    {
        SetupPanel.Visibility = Visibility.Collapsed;
        WorkspaceGrid.Visibility = Visibility.Visible;
        HeaderActions.Visibility = Visibility.Visible;
        // The subtitle names the account count only when there is more than one, so three accounts
        // give the formatted text with 3.
        SubtitleText.Text = status.AccountCount > 1
            ? Strings.Format("Teams_SubtitleAccounts", status.AccountCount)
            : Strings.Get("Teams_Subtitle");
        // The picked account's id is read before ItemsSource is replaced, so the same account can
        // be reselected by id. If it is gone, the first account is used, and an empty list leaves
        // no selection.
        var previous = (AccountPicker.SelectedItem as TeamsM365Account)?.MailAccountId;
        AccountPicker.ItemsSource = status.Accounts;
        AccountPicker.SelectedItem = status.Accounts.FirstOrDefault(a => a.MailAccountId == previous)
            ?? status.Accounts.FirstOrDefault();
        // With a single account the picker is hidden, since there is nothing to choose.
        AccountPicker.Visibility = status.AccountCount > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetupSettings_Click(object sender, RoutedEventArgs e) => AppNavigation.GoToSettings();

    // ── Status / Konten-Hinweise ─────────────────────────────────
    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        StatusBanner.Visibility = Visibility.Visible;
    }

    private void ShowIssues(IReadOnlyList<TeamsAccountIssue>? extra = null)
    {
        // New issues are appended to the stored ones and written back to _issues below, so issues
        // pile up over calls and duplicates are kept. With no stored and no new issues, the banner
        // is hidden.
        var issues = extra is { Count: > 0 } ? _issues.Concat(extra).ToList() : _issues.ToList();
        if (issues.Count == 0)
        {
            IssueBanner.Visibility = Visibility.Collapsed;
            return;
        }
        // Each issue becomes one line of the banner text.
        IssueText.Text = string.Join("\n", issues.Select(DescribeIssue));
        IssueBanner.Visibility = Visibility.Visible;
        _issues = issues;
    }

    private static string DescribeIssue(TeamsAccountIssue issue)
    {
        // Scopes are joined with commas, so two scopes read "A, B". Only the consent and
        // missing-permission texts use them, and any other failure kind shows the issue's raw
        // message.
        var scopes = string.Join(", ", issue.Scopes);
        return issue.Failure switch
        {
            GraphAuthFailure.SignInRequired => Strings.Format("Teams_IssueSignIn", issue.Address),
            GraphAuthFailure.ConsentRequired => Strings.Format("Teams_IssueConsent", issue.Address, scopes),
            GraphAuthFailure.MissingPermission => Strings.Format("Teams_IssueMissing", issue.Address, scopes),
            _ => issue.Message,
        };
    }

    // ── Anmelden ─────────────────────────────────────────────────
    private void CancelAuthorize_Click(object sender, RoutedEventArgs e) => _authorizeCts?.Cancel();

    private void SetAuthorizing(bool active)
    {
        // The progress ring and the cancel button show together while the authorize button is
        // hidden, so only one of authorize or cancel can be pressed.
        AuthorizeProgress.IsActive = active;
        AuthorizeProgress.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        CancelAuthorizeButton.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        AuthorizeButton.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void Sync_Click(object sender, RoutedEventArgs e)
    {
        // A click during a running sync is ignored. The finally block clears _busy and re-enables
        // the button, even when the sync throws.
        if (_busy) return;
        _busy = true;
        SyncButton.IsEnabled = false;
        try
        {
            ShowStatus(Strings.Get("Teams_Syncing"));
            // ConfigureAwait(true) resumes on the UI thread, which the control updates after each
            // await need.
            var result = await _teams.SyncAsync().ConfigureAwait(true);
            ShowStatus(result.Message);
            // The sync result text stays in the banner while the lists reload.
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppLog.Error("Teams", "Teams-Synchronisierung", ex);
            ShowStatus(Strings.Format("Teams_SyncFailed", ex.Message));
        }
        finally
        {
            SyncButton.IsEnabled = true;
            _busy = false;
        }
    }

    private void ReportFailure(string key, Exception ex)
    {
        // Every failure is logged and shown in the status banner. An auth failure also adds an
        // account issue.
        AppLog.Error("Teams", Strings.Format(key, ex.Message), ex);
        if (ex is GraphAuthException auth)
        {
            ShowIssues(new[]
            {
                new TeamsAccountIssue
                {
                    // The issue goes to the account picked in the picker, else the first known
                    // account, else an empty address.
                    Address = (AccountPicker.SelectedItem as TeamsM365Account)?.Address
                              ?? _accounts.FirstOrDefault()?.Address ?? string.Empty,
                    Failure = auth.Failure,
                    Scopes = auth.Scopes,
                    Message = auth.Message,
                }
            });
        }
        ShowStatus(Strings.Format(key, ex.Message));
    }

    // ── Chat-Liste ───────────────────────────────────────────────
    private async void ChatList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var item = ChatList.SelectedItem as TeamsChatListItem;
        // Navigationsmodell: eine Auswahl ist immer eine Handlung.
        var previous = _selection.SelectedChatId;
        // OnUserSelection returns null when nothing should load, and then the handler stops. Edit
        // and reply state are dropped only when the chat really changed.
        if (_selection.OnUserSelection(item?.Id) is not { } chatId || item == null) return;
        if (previous != chatId) { CancelEditMode(); CancelReply(); }
        await LoadChatDetailAsync(chatId, item.AccountLabel, refresh: true).ConfigureAwait(true);
    }

    // ── Kontobaum ────────────────────────────────────────────────
    private void AccountTreeList_ItemClick(object sender, ItemClickEventArgs e)
    {
        // A click on an account row folds or unfolds it, while a click on a chat row is left to
        // the selection handler.
        if (e.ClickedItem is not ChatSidebarItem row) return;
        if (!row.IsChat) ToggleTreeNode(row);
    }

    // Programmatische Selektion (_selection.IsSuppressed) ignorieren wir.
    private async void AccountTreeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections made by code inside a suppressed scope are ignored, so restoring a selection
        // does not reload a chat.
        if (_selection.IsSuppressed || AccountTreeList.SelectedItem is not ChatSidebarItem row)
            return;

        if (!row.IsChat || row.ChatId is not { } id)
        {
            // Selecting an account row is not a chat choice, so the tree selection is moved back
            // to the open chat inside a programmatic scope.
            using (_selection.BeginProgrammatic()) { ReselectOpenChatInTree(); ReleaseAfterLayout(); }
            return;
        }
        var previous = _selection.SelectedChatId;
        if (_selection.OnUserSelection(id) is not { } chatId) return;
        if (previous != chatId) { CancelEditMode(); CancelReply(); }
        await LoadChatDetailAsync(chatId, FindAccountLabel(row.AccountId), refresh: true).ConfigureAwait(true);
    }

    private string? FindAccountLabel(Guid? accountId)
    {
        if (accountId is not { } id) return null;
        var node = _accountTree.FirstOrDefault(a => a.AccountId == id);
        // The label is "Title · Subtitle", or only the title when the subtitle is blank. An
        // unknown or null account gives null.
        return node == null ? null : string.IsNullOrWhiteSpace(node.Subtitle) ? node.Title : $"{node.Title} · {node.Subtitle}";
    }

    private string? LookupAccountLabel(Guid chatId)
    {
        // The chat list's label is used first, then the label of the tree row's account.
        var item = _chats.FirstOrDefault(c => c.Id == chatId);
        if (item != null) return item.AccountLabel;
        var row = _treeRows.FirstOrDefault(r => r.ChatId == chatId);
        return row == null ? null : FindAccountLabel(row.AccountId);
    }

    private async Task LoadChatDetailAsync(Guid chatId, string? accountLabel, bool refresh, bool scrollToEnd = false)
    {
        try
        {
            accountLabel ??= LookupAccountLabel(chatId);
            var detail = await _teams.GetChatAsync(chatId).ConfigureAwait(true);
            // A chat that cannot be found leaves the current view unchanged.
            if (detail == null) return;
            // Während des Ladens kann der Nutzer schon einen anderen Chat gewählt haben.
            if (_selectedChatId != chatId) return;
            RenderDetail(detail, accountLabel, scrollToEnd);
            // Marked read only after it has been shown.
            await _teams.MarkChatReadAsync(chatId).ConfigureAwait(true);

            if (refresh)
            {
                var delta = await _teams.RefreshChatAsync(chatId).ConfigureAwait(true);
                if (delta.Issues.Count > 0) ShowIssues(delta.Issues);
                // The chat is fetched again only when the refresh added, changed or removed
                // messages. The selection is checked before and after that fetch, and the
                // re-render does not force a jump to the end.
                if (delta.MessagesAdded + delta.MessagesUpdated + delta.MessagesRemoved > 0
                    && _selectedChatId == chatId
                    && await _teams.GetChatAsync(chatId).ConfigureAwait(true) is { } refreshed
                    && _selectedChatId == chatId)
                {
                    RenderDetail(refreshed, accountLabel, scrollToEnd: false);
                    await _teams.MarkChatReadAsync(chatId).ConfigureAwait(true);
                }
            }
        }
        catch (Exception ex)
        {
            // Load, mark-read and refresh errors are all reported the same way, including auth
            // failures.
            ReportFailure("Teams_ChatLoadFailed", ex);
        }
    }

    // ── Nachrichten ──────────────────────────────────────────────
    private void RenderDetail(TeamsChatDetail detail, string? accountLabel, bool scrollToEnd)
    {
        DetailTitle.Text = detail.Title;
        // The account part carries its own separator, so the meta text has no stray dot when the
        // label is empty.
        var scope = string.IsNullOrWhiteSpace(accountLabel) ? string.Empty : accountLabel + " · ";
        DetailMeta.Text = Strings.Format("Teams_DetailMeta", scope, detail.ChatKindLabel, detail.Messages.Count);
        SetComposeEnabled(true);
        // The button for older messages shows only when the chat has any messages.
        LoadOlderButton.Visibility = detail.Messages.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Fensterlogik ausgelagert: neue Chat-Version → neu bauen + Ende; selber Chat nach
        // aussen gewachsen → gleiches Vorgeschichtsfenster nachziehen; sonst steht der Verlauf.
        var viewport = MessageScroll.VerticalOffset;
        var wasAtBottom = TeamsMessageViewState.IsAtBottom(viewport, MessageScroll.ScrollableHeight);
        var plan = _messageView.Plan(detail, scrollToEnd, wasAtBottom);
        // When the plan says no render, the old bubbles and scroll position stay as they are.
        if (!plan.Render) return;

        MessageStack.Children.Clear();
        _bubbles.Clear();
        TeamsMessageViewModel? previous = null;
        // Any kind label other than exactly "1:1" counts as a group chat.
        var isGroupStyle = !string.Equals(detail.ChatKindLabel, "1:1", StringComparison.Ordinal);
        foreach (var message in detail.Messages)
        {
            // Tagestrennung + Gruppierung: gleicher Absender und Richtung innerhalb von fünf
            // Minuten, sonst zieht ein neuer Zeitstempel ein.
            var newDay = previous == null ||
                         previous.SentAt.ToLocalTime().Date != message.SentAt.ToLocalTime().Date;
            if (newDay) MessageStack.Children.Add(BuildDaySeparator(message.SentAt));
            // A new group starts on a new day, a change of direction or sender, or a gap of more
            // than five minutes from the previous message. So messages at 10:00, 10:04 and 10:08
            // from one sender stay one group, but 10:00 then 10:06 splits.
            var start = newDay || previous!.Direction != message.Direction
                        || previous.FromDisplay != message.FromDisplay
                        || message.SentAt - previous.SentAt > TimeSpan.FromMinutes(5);
            MessageStack.Children.Add(BuildMessageBubble(message, start, isGroupStyle));
            previous = message;
        }

        var toBottom = plan.Scroll == TeamsMessageScroll.Bottom;
        // The scroll is queued on the dispatcher, and UpdateLayout measures the new bubbles first,
        // so ScrollableHeight includes them.
        DispatcherQueue.TryEnqueue(() =>
        {
            MessageScroll.UpdateLayout();
            MessageScroll.ChangeView(null, toBottom ? MessageScroll.ScrollableHeight : viewport, null, disableAnimation: true);
        });
    }

    private void ClearDetail()
    {
        _selectedChatId = null;
        // The view state is reset with the selection, so the next chat is planned without the old
        // chat's window.
        _messageView.Reset();
        CancelEditMode();
        CancelReply();
        DetailTitle.Text = Strings.Get("Teams_SelectChat");
        DetailMeta.Text = Strings.Get("Teams_DetailHint");
        MessageStack.Children.Clear();
        LoadOlderButton.Visibility = Visibility.Collapsed;
        SetComposeEnabled(false);
        ClearPendingSuggestion(false);
        ComposeBox.Text = string.Empty;
        _pendingFiles.Clear();
    }

    private void SetComposeEnabled(bool enabled)
    {
        ComposeBox.IsEnabled = enabled;
        SendButton.IsEnabled = enabled;
        SuggestButton.IsEnabled = enabled;
        // Attachments stay disabled while a message is being edited.
        AttachButton.IsEnabled = enabled && _editingMessageId == null;
        FormatToggle.IsEnabled = enabled;
        EmojiButton.IsEnabled = enabled;
    }

    private async void LoadOlder_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedChatId is not { } chatId) return;
        try
        {
            LoadOlderButton.IsEnabled = false;
            var loaded = await _teams.LoadOlderMessagesAsync(chatId).ConfigureAwait(true);
            // When no older messages come back, the button is hidden for this chat and the user is
            // told.
            if (loaded == 0)
            {
                LoadOlderButton.Visibility = Visibility.Collapsed;
                ShowStatus(Strings.Get("Teams_NoOlder"));
            }
            else
            {
                // No refresh here, because only stored history grew.
                await LoadChatDetailAsync(chatId, null, refresh: false).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            ReportFailure("Teams_ChatLoadFailed", ex);
        }
        finally
        {
            // Re-enabled in finally, so a failed load does not leave the button dead.
            LoadOlderButton.IsEnabled = true;
        }
    }

    private FrameworkElement BuildDaySeparator(DateTimeOffset at)
    {
        var local = at.ToLocalTime().Date;
        var culture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        // Today and yesterday get words. Older days use the German weekday, day and month name.
        var label = local == DateTime.Today ? "Heute"
                  : local == DateTime.Today.AddDays(-1) ? "Gestern"
                  : local.ToString("dddd, d. MMMM", culture);
        // The very large corner radius rounds the separator into a pill of any width.
        return new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 6),
            Padding = new Thickness(12, 3, 12, 3),
            CornerRadius = new CornerRadius(999),
            Background = ThemeBrush("MistBrush"),
            Child = new TextBlock { Text = label, FontSize = 12, Foreground = ThemeBrush("NavyMidBrush") },
        };
    }
}
