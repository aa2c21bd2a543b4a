using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DalroLia.App.Navigation;
using DalroLia.App.Services;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;

namespace DalroLia.App.Views;

public sealed partial class InboxPage
{
    /// <summary>
    /// Selection changed: a click opens the detail, ctrl+clicks update the set,
    /// arrows only move the highlight until Enter/Space opens
    /// (<see cref="_keyboardMove"/>).
    /// </summary>
    private async void MessageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingSelection)
        {
            return;
        }

        if (_keyboardMove)
        {
            // Arrow keys only move the highlight - the mail does NOT load
            // until Enter/Space confirms.
            _bundleHighlighted = MessageList.SelectedItems.Count == 1
                && MessageList.SelectedItems[0] is FrameworkElement { Tag: ThreadListItem highlighted }
                && highlighted.IsNewsletterBundle;
            // The selection set still follows the highlight, so the action buttons act on the
            // highlighted rows even though no mail loads.
            _selectedIds = SelectedThreads().Select(t => t.Id).ToHashSet();
            UpdateActionButtons();
            return;
        }

        // newsletter bundle = open the newsletter folder and show its mails
        if (e.AddedItems.Count == 1 && e.AddedItems[0] is FrameworkElement bundleFe
            && bundleFe.Tag is ThreadListItem bundle
            && bundle.IsNewsletterBundle
            && MessageList.SelectedItems.Count == 1)
        {
            _bundleHighlighted = true;
            // A bundle is not a mail. Clearing the set disables the row actions while it is
            // highlighted.
            _selectedIds.Clear();
            UpdateActionButtons();
            OpenNewsletterFolder(bundle);
            return;
        }

        _bundleHighlighted = false;

        // An unsent draft opens the compose page instead of the reading pane
        if (e.AddedItems.Count == 1 && e.AddedItems[0] is FrameworkElement composeFe
            && composeFe.Tag is ThreadListItem draft
            && draft.IsDraft
            && MessageList.SelectedItems.Count == 1)
        {
            Frame.Navigate(typeof(ComposePage), new ComposeNavArgs
            {
                AccountId = draft.AccountId,
                DraftId = draft.Id,
            });
            return;
        }

        var selected = SelectedThreads();
        _selectedIds = selected.Select(t => t.Id).ToHashSet();
        UpdateActionButtons();

        if (selected.Count == 1)
        {
            var thread = selected[0];
            PrefetchFolders(thread.AccountId);
            // the shell's account label wins when the thread belongs to the
            // shell's account
            var effectiveAccountLabel =
                thread.AccountId == InboxShellState.AccountId && !string.IsNullOrWhiteSpace(InboxShellState.AccountLabel)
                    ? InboxShellState.AccountLabel
                    : thread.AccountLabel;
            if (thread.Id == _selectedThreadId && !_showingMultiSelection)
            {
                // same mail already renders - EXCEPT that a multi-select banner
                // is still up: arrowing back to it must refresh the pane, or
                // the banner hangs over the opened mail
                return; // same mail → keep the pane, list intact
            }

            _showingMultiSelection = false;
            // ConfigureAwait(true) keeps UpdateActionButtons on the UI thread.
            await ShowThreadAsync(thread.Id, thread.AccountId, effectiveAccountLabel)
                .ConfigureAwait(true);
            UpdateActionButtons();
            return;
        }

        if (selected.Count > 1)
        {
            ShowMultiSelection(selected.Count);
        }
        else
        {
            _showingMultiSelection = false;
            ClearReadingPane();
        }
    }

    /// <summary>
    /// With several mails selected the reading pane explains the selection
    /// instead of silently ignoring it.
    /// </summary>
    private void ShowMultiSelection(int count)
    {
        _showingMultiSelection = true;
        // With no thread id, picking any single mail afterwards passes the same-mail check and
        // reloads the pane.
        _selectedThreadId = null;
        _detail = null;
        _activeMessageId = null;
        ClearMessageCards();
        DetailSubject.TextHighlighters.Clear();
        DetailSubject.Text = Strings.Format("Inbox_SelectionCount", count);
        DetailMeta.Text = Strings.Get("Inbox_SelectionHint");
        DetailHeader.Visibility = Visibility.Visible;
        DetailBody.Visibility = Visibility.Collapsed;
        DetailActions.Visibility = Visibility.Collapsed;
        // the pane shows the selection, not the empty state
        ReadingEmptyState.Visibility = Visibility.Collapsed;
        ReplyButton.IsEnabled = false;
        ReplyAllButton.IsEnabled = false;
        ReplyWithAiButton.IsEnabled = false;
        ForwardButton.IsEnabled = false;
        ReplyActions.Visibility = Visibility.Collapsed;
        FollowUpButton.IsEnabled = false;
        BlockSenderButton.IsEnabled = false;
        CalendarButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>Enables the pane actions that have something to act on.</summary>
    private void UpdateActionButtons()
    {
        var targets = ActionTargets();
        var any = targets.Count > 0;
        foreach (var button in new[] { ReadToggleButton, FlagButton, MoveButton, ArchiveButton, DeleteButton })
        {
            button.IsEnabled = any;
        }

        // one verb per state: icon and label follow the result
        var markAsRead = !any || targets.Any(t => t.UnreadCount > 0);
        ReadToggleIcon.Glyph = markAsRead ? "\uE8C3" : "\uE715";
        Loc.Apply(ReadToggleButton, markAsRead ? "Inbox_MarkRead" : "Inbox_MarkUnread");
        var flag = any && targets.All(t => t.IsFlagged);
        Loc.Apply(FlagButton, flag ? "Inbox_Unflag" : "Inbox_Flag");
        if (flag)
        {
            FlagIcon.Foreground = Brush(209, 52, 56); // red when set
        }
        else
        {
            FlagIcon.ClearValue(Microsoft.UI.Xaml.Controls.IconElement.ForegroundProperty);
        }
        // Disabled when every target is already in the archive, since ArchiveSelectedAsync would
        // then have nothing to move.
        ArchiveButton.IsEnabled = any && !targets.All(t => InboxFolderPlacement.FolderKeyFor(t) == "archive");
        Loc.Apply(DeleteButton, any && targets.All(IsInTrash) ? "Inbox_DeletePermanent" : "Inbox_Delete");
    }

    /// <summary>
    /// Whether the row sits in a folder where deleting is permanent -
    /// MailFolderMapping.DeleteIsPermanent is the one rule.
    /// </summary>
    private static bool IsInTrash(ThreadListItem thread) =>
        MailFolderMapping.DeleteIsPermanent(InboxFolderPlacement.FolderKeyFor(thread));

    private void ReadToggle_Click(object sender, RoutedEventArgs e)
    {
        var targets = ActionTargets();
        // Same rule as the button label, so the click always does what the label says.
        _ = SetSeenAsync(targets, targets.Any(t => t.UnreadCount > 0));
    }

    private void Flag_Click(object sender, RoutedEventArgs e)
    {
        var targets = ActionTargets();
        // Unflag only when every target is flagged. A mixed selection gets flagged.
        _ = SetFlaggedAsync(targets, !targets.All(t => t.IsFlagged));
    }

    private void Archive_Click(object sender, RoutedEventArgs e)
    {
        _ = ArchiveSelectedAsync();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        _ = DeleteSelectedAsync();
    }

    private Task SetSeenAsync(IReadOnlyList<ThreadListItem> targets, bool seen) =>
        RunActionAsync(
            targets,
            Strings.Get(seen ? "Inbox_MenuMarkRead" : "Inbox_MenuMarkUnread"),
            removesRows: false,
            t => t.UnreadCount = seen ? 0 : Math.Max(1, t.UnreadCount),
            ids => _actions.SetSeenAsync(ids, seen));

    private Task SetFlaggedAsync(IReadOnlyList<ThreadListItem> targets, bool flagged) =>
        RunActionAsync(
            targets,
            Strings.Get(flagged ? "Inbox_Flag" : "Inbox_Unflag"),
            removesRows: false,
            t => t.IsFlagged = flagged,
            ids => _actions.SetFlaggedAsync(ids, flagged));

    /// <summary>
    /// Opening an unread mail is the act of reading it - marking it read is
    /// exactly SetSeen's optimistic path, so the row dims and the server
    /// follows; failures revert like any other action.
    /// </summary>
    private void MarkOpenedThreadRead(Guid threadId)
    {
        var thread = _folderThreads.FirstOrDefault(t => t.Id == threadId);
        if (thread is not null && thread.UnreadCount > 0)
        {
            _ = SetSeenAsync([thread], true);
        }
    }

    private Task ArchiveSelectedAsync()
    {
        // rows already in the archive are left out
        var movable = ActionTargets().Where(t => InboxFolderPlacement.FolderKeyFor(t) != "archive").ToList();
        return RunActionAsync(
            movable,
            Strings.Get("Inbox_MenuArchive"),
            // Everywhere results rows stay put: an archived mail belongs to the
            // Archive folder and must not vanish from the results
            removesRows: !SearchesEverywhere,
            t => t.FolderKey = "archive",
            ids => _actions.ArchiveAsync(ids),
            successText: Strings.Format("Inbox_Archived", movable.Count));
    }

    private async Task DeleteSelectedAsync()
    {
        var targets = ActionTargets();
        // rows already in the trash are deleted for good, the rest goes to the trash
        var trashed = targets.Where(IsInTrash).ToList();
        var live = targets.Where(t => !IsInTrash(t)).ToList();
        if (live.Count > 0)
        {
            await RunActionAsync(
                live,
                Strings.Get("Inbox_MenuDelete"),
                // an Everywhere hit stays in the results
                removesRows: !SearchesEverywhere,
                t => t.FolderKey = "trash",
                ids => _actions.MoveToTrashAsync(ids),
                successText: Strings.Format("Inbox_Trashed", live.Count)).ConfigureAwait(true);
        }

        // trashed rows are purged only after confirmation
        if (trashed.Count > 0 && await ConfirmDeleteAsync(trashed.Count).ConfigureAwait(true))
        {
            await RunActionAsync(
                trashed,
                Strings.Get("Inbox_DeleteConfirmYes"),
                removesRows: true,
                optimistic: _ => { },
                action: ids => _actions.DeletePermanentlyAsync(ids),
                successText: Strings.Format("Inbox_DeletedPermanently", trashed.Count)).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// One move for the whole selection, one provider call.
    /// </summary>
    private Task MoveSelectedAsync(MailFolderInfo folder)
    {
        var targets = ActionTargets();
        var target = folder.ToTarget();
        var key = MailFolderMapping.FolderKeyFor(target);
        return RunActionAsync(
            targets,
            Strings.Get("Inbox_Move"),
            // an Everywhere move keeps the row in the results
            removesRows: !SearchesEverywhere,
            t => t.FolderKey = key,
            ids => _actions.MoveAsync(ids, target),
            successText: Strings.Format("Inbox_Moved", targets.Count, MoveMenuLabel(folder)));
    }

    /// <summary>
    /// One action of any size: flip the rows locally first, ask the provider
    /// second, and revert from the snapshot if the server says no - failures
    /// must not look like success, and single and bulk actions show the same
    /// result status.
    /// </summary>
    private async Task RunActionAsync(
        IReadOnlyList<ThreadListItem> targets,
        string label,
        bool removesRows,
        Action<ThreadListItem> optimistic,
        Func<IReadOnlyCollection<Guid>, Task<MailActionResult>> action,
        string? successText = null)
    {
        // An empty target list changes nothing and calls no provider.
        if (targets.Count == 0)
        {
            return;
        }

        var ids = targets.Select(t => t.Id).ToList();
        // Capture the values before the optimistic step changes them. The revert below restores
        // only these three fields.
        var snapshot = targets.Select(t => (row: t, t.UnreadCount, t.IsFlagged, t.FolderKey)).ToList();
        foreach (var thread in targets)
        {
            optimistic(thread);
        }

        if (removesRows)
        {
            RemoveRows(ids);
        }
        else
        {
            RefreshRows(ids);
        }

        MailActionResult result;
        try
        {
            // The provider call runs off the UI thread. ConfigureAwait(true) brings the rest back
            // to it, because it touches rows and controls.
            result = await Task.Run(() => action(ids)).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            // a provider exception must revert exactly like a refused result
            AppLog.Error("E-Mail", label + " fehlgeschlagen.", error);
            // The whole batch counts as failed, because it is unknown which ids the provider
            // handled.
            result = new MailActionResult { Failed = ids.Count, Errors = [error.Message] };
        }

        if (!result.Ok)
        {
            foreach (var (row, unread, flagged, folderKey) in snapshot)
            {
                row.UnreadCount = unread;
                row.IsFlagged = flagged;
                row.FolderKey = folderKey;
            }

            // Identical messages from several ids are shown once.
            ShowStatus(Strings.Format("Inbox_ActionFailed", label, string.Join(" · ", result.Errors.Distinct())), AppLogLevel.Error, false);
            if (removesRows)
            {
                // Removed rows cannot come back from the snapshot, which only holds field values.
                // The folder is reloaded to restore them.
                await LoadSelectedFolderAsync().ConfigureAwait(true);
            }
            else
            {
                RefreshRows(ids);
            }

            return;
        }

        if (successText is not null)
        {
            ShowStatus(successText, AppLogLevel.Info, true);
        }

        if (removesRows)
        {
            // Only moves and deletes change folder contents. Read and flag changes leave the
            // mailbox list as it is.
            InboxShellState.NotifyMailboxesChanged();
        }
    }

    private void RemoveRows(IReadOnlyCollection<Guid> ids)
    {
        var gone = ids.ToHashSet();
        // The pane must change when a multi-selection banner is up or the opened mail itself was
        // removed. Otherwise the open mail stays.
        var reselectNeeded = _showingMultiSelection
            || (_selectedThreadId.HasValue && gone.Contains(_selectedThreadId.Value));
        var firstRemovedIndex = -1;

        // Removing items fires SelectionChanged. The flag makes the handler return early, so a
        // removal never opens or clears a mail by itself.
        _syncingSelection = true;
        try
        {
            // Walk backwards so RemoveAt never shifts an index the loop has yet to visit. It also
            // leaves firstRemovedIndex at the lowest removed position, which is where the next row
            // slides up to.
            for (var i = MessageList.Items.Count - 1; i >= 0; i--)
            {
                if (MessageList.Items[i] is FrameworkElement { Tag: ThreadListItem thread }
                    && gone.Contains(thread.Id))
                {
                    MessageList.Items.RemoveAt(i);
                    firstRemovedIndex = i;
                }
            }
        }
        finally
        {
            _syncingSelection = false;
        }

        _folderThreads = _folderThreads.Where(t => !gone.Contains(t.Id)).ToList();
        // the page keeps its length: the next item slides up and fills the
        // removed slot instead of the list shrinking out from under the cursor
        _visibleCount = Math.Max(MessageList.Items.Count, Math.Min(_visibleCount, _folderThreads.Count));
        _selectedIds.ExceptWith(gone);

        EmptyState.Visibility = _folderThreads.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateLoadMoreFooter();
        UpdateListSubtitle();

        if (reselectNeeded)
        {
            _showingMultiSelection = false;
            ClearReadingPane();
            if (firstRemovedIndex >= 0 && MessageList.Items.Count > 0)
            {
                // select the row that slid into the removed slot
                MessageList.SelectedIndex = Math.Min(firstRemovedIndex, MessageList.Items.Count - 1);
            }
        }

        UpdateActionButtons();
    }

    /// <summary>
    /// Rows rebuild their content (flag/read visuals) but keep their place in
    /// the list. Only the action's own rows are touched, not the whole
    /// visible list.
    /// </summary>
    private void RefreshRows(IReadOnlyCollection<Guid> ids)
    {
        // Only the row content is replaced. Items stay in place, so selection and scroll position
        // are kept.
        foreach (var border in MessageList.Items.OfType<Border>().ToList())
        {
            if (border.Tag is ThreadListItem thread && ids.Contains(thread.Id))
            {
                border.Child = BuildThreadRowContent(thread);
            }
        }

        UpdateActionButtons();
    }
}
