/*
 * Builds the inbox page's row context menu and move menus, handles the search box and team filter
 * chips, opens reply-all composition and starts drags of message rows. The row menu is rebuilt on
 * every opening. Its read and flag items call ActionTargets again when clicked, while the snooze,
 * follow-up, block and team items keep the list from opening time. Move menus share _folderCache
 * with PrefetchFolders, which fills it in the background and uses _folderPrefetch so each account
 * has at most one prefetch running. Search typing is debounced before ApplySearchAsync runs.
 * LoadViewThreadsAsync then applies the team filter, newsletter bundling and follow-up pinning, in
 * that order.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;

namespace DalroLia.App.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using DalroLia.App.Navigation;
using DalroLia.App.Services;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;

public sealed partial class InboxPage : Page
{
    private void RowMenu_Opening(object sender, object e)
    {
        // Ein Rechtsklick zählt zur Auswahl, wenn die Zeile schon dazugehört; sonst gilt ausschließlich
        // die angeklickte Zeile.
        if (_rowMenu.Target is Microsoft.UI.Xaml.FrameworkElement { Tag: ThreadListItem clicked } && !_selectedIds.Contains(clicked.Id))
        {
            MessageList.SelectedItems.Clear();
            MessageList.SelectedItems.Add(clicked);
        }

        // Items are cleared before the early return, so with no targets the menu opens empty
        // instead of showing entries built for an earlier row.
        var targets = ActionTargets();
        _rowMenu.Items.Clear();
        if (targets.Count == 0) return;

        // Mark read wins as soon as any target has unread messages; only a fully read selection
        // gets mark unread. Example: targets with UnreadCount 0 and 3 give mark read for both.
        var markRead = targets.Any(t => t.UnreadCount > 0);
        _rowMenu.Items.Add(MenuItem(markRead ? "Inbox_MenuMarkRead" : "Inbox_MenuMarkUnread",
            markRead ? "\uE8C3" : "\uE715", markRead ? "Strg+Q" : "Strg+U", () => SetSeenAsync(ActionTargets(), markRead)));

        // A mixed selection is flagged as a whole rather than toggled per row; unflag appears only
        // when every target is already flagged.
        var flag = targets.Any(t => !t.IsFlagged);
        _rowMenu.Items.Add(MenuItem(flag ? "Inbox_Flag" : "Inbox_Unflag", "\uE7C1", null, () => SetFlaggedAsync(ActionTargets(), flag)));
        _rowMenu.Items.Add(new MenuFlyoutSeparator());

        // Both submenus receive the list from opening time, so their clicks act on the rows that
        // were targeted when the menu opened.
        _rowMenu.Items.Add(BuildSnoozeSubMenu(targets));
        _rowMenu.Items.Add(BuildFollowUpSubMenu(targets));
        if (targets.Count == 1)
        {
            var mute = new MenuFlyoutItem { Text = Strings.Get("Reading_BlockSender"), Icon = new FontIcon { Glyph = "\uE8F8" } };
            // The task is discarded, so the click handler returns at once and does not wait for
            // the block to finish.
            mute.Click += (_, _) => _ = ToggleBlockSenderAsync(targets[0].Id);
            _rowMenu.Items.Add(mute);
        }
        // The team entry needs exactly one target that is not a draft; its id and subject are
        // captured here for the dialog.
        if (targets.Count == 1 && !targets[0].IsDraft)
        {
            var single = targets[0];
            var teamItem = new MenuFlyoutItem { Text = "Team: Status, Zuweisung, Notizen …", Icon = new FontIcon { Glyph = "\uE716" } };
            teamItem.Click += async (_, _) => await OpenTeamDialogAsync(single.Id, single.Subject).ConfigureAwait(true);
            _rowMenu.Items.Add(teamItem);
        }
        _rowMenu.Items.Add(new MenuFlyoutSeparator());

        var move = new MenuFlyoutSubItem { Text = Strings.Get("Inbox_Move"), Icon = new FontIcon { Glyph = "\uE8DE" } };
        // The call is not awaited, so the submenu is added at once and its entries fill in once
        // the folders are available.
        FillMoveMenuAsync(move.Items);
        _rowMenu.Items.Add(move);

        // Archive is hidden only when every target already maps to the archive folder key.
        // Example: one archived row and one inbox row still show archive.
        if (!targets.All(t => InboxFolderPlacement.FolderKeyFor(t) == "archive"))
            _rowMenu.Items.Add(MenuItem("Inbox_MenuArchive", "\uE7B8", "E", () => ArchiveSelectedAsync()));
        // The label switches to the confirmation text only when IsInTrash holds for every target.
        _rowMenu.Items.Add(MenuItem(targets.All(IsInTrash) ? "Inbox_DeleteConfirmYes" : "Inbox_MenuDelete", "\uE74D", "Entf", () => DeleteSelectedAsync()));
    }

    private MenuFlyoutSubItem BuildSnoozeSubMenu(IReadOnlyList<ThreadListItem> targets)
    {
        var item = new MenuFlyoutSubItem { Text = "Zurückstellen", Icon = new FontIcon { Glyph = "\uE916" } };
        // Options are computed from local time, and each entry shows its label plus the target
        // time as weekday, day.month and hours:minutes.
        foreach (var (label, at) in LaterOptions.For(DateTime.Now))
        {
            var entry = new MenuFlyoutItem { Text = $"{label}  ·  {at:ddd dd.MM. HH:mm}" };
            entry.Click += (_, _) => _ = SnoozeSelectedAsync(at, targets);
            item.Items.Add(entry);
        }
        item.Items.Add(new MenuFlyoutSeparator());
        var custom = new MenuFlyoutItem { Text = "Datum und Uhrzeit wählen …" };
        custom.Click += (_, _) => _ = SnoozeWithDialogAsync(targets);
        item.Items.Add(custom);
        // The clear entry appears if any target is snoozed, but it clears all targets' ids,
        // including the ones that are not snoozed.
        if (targets.Any(t => t.SnoozedUntil is not null))
        {
            var clear = new MenuFlyoutItem { Text = "Wiedervorlage aufheben" };
            clear.Click += (_, _) => _ = ClearSnoozeForAsync(targets.Select(t => t.Id).ToArray());
            item.Items.Add(clear);
        }
        return item;
    }

    /// <summary>
    /// Snoozes are cleared one after another and the folder is reloaded once at the end; if a
    /// ClearAsync call throws, the remaining ids and the reload are skipped.
    /// </summary>
    private async Task ClearSnoozeForAsync(IReadOnlyList<Guid> threadIds)
    {
        var snooze = App.Services.GetRequiredService<ISnoozeService>();
        foreach (var id in threadIds) await snooze.ClearAsync(id).ConfigureAwait(true);
        await LoadSelectedFolderAsync().ConfigureAwait(true);
    }

    private static MenuFlyoutItem MenuItem(string key, string glyph, string? shortcut, Action click)
    {
        var item = new MenuFlyoutItem { Text = Strings.Get(key), Icon = new FontIcon { Glyph = glyph } };
        // This only sets the shortcut text shown in the menu; no keyboard accelerator is attached
        // here.
        if (shortcut is not null) item.KeyboardAcceleratorTextOverride = shortcut;
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>
    /// The move flyout is refilled on every opening, so it follows the current selection and
    /// account.
    /// </summary>
    private void MoveFlyout_Opening(object sender, object e) => FillMoveMenuAsync(MoveFlyout.Items);

    /// <summary>Füllt ein Verschieben-Menü mit den Ordnern des Kontos der Auswahl; die Ordnerliste wird je Konto
    /// einmal geholt und danach aus dem Zwischenspeicher genommen.</summary>
    private async Task FillMoveMenuAsync(IList<MenuFlyoutItemBase> items)
    {
        // Clearing first keeps repeated openings from stacking entries.
        items.Clear();
        var accountIds = ActionTargets().Select(t => t.AccountId).Distinct().ToList();
        // Moving needs all targets in one account; an empty selection also gives a count of zero
        // and shows the one-account hint.
        if (accountIds.Count != 1)
        {
            items.Add(Placeholder(Strings.Get("Inbox_MoveOneAccount")));
            return;
        }

        var accountId = accountIds[0];
        if (!_folderCache.TryGetValue(accountId, out var folders))
        {
            items.Add(Placeholder(Strings.Get("Inbox_MoveLoading")));
            try
            {
                // Task.Run keeps the load off the calling thread, and ConfigureAwait(true) resumes
                // on the captured context before items and the cache are touched.
                folders = await Task.Run(() => _actions.ListFoldersAsync(accountId)).ConfigureAwait(true);
                _folderCache[accountId] = folders;
            }
            catch (Exception ex)
            {
                AppLog.Error("E-Mail", "Ordnerliste konnte nicht geladen werden.", ex);
                items.Clear();
                // The exception message is shown as a disabled entry. Nothing is cached, so the
                // next opening tries again.
                items.Add(Placeholder(ex.Message));
                return;
            }
            items.Clear();
        }

        if (folders.Count == 0)
        {
            items.Add(Placeholder(Strings.Get("Inbox_MoveNoFolders")));
            return;
        }

        foreach (var folder in folders)
        {
            var entry = new MenuFlyoutItem
            {
                Text = MoveMenuLabel(folder),
                Icon = new FontIcon
                {
                    Glyph = folder.Role switch
                    {
                        MailFolderRole.Inbox => "\uE715",
                        MailFolderRole.Trash => "\uE74D",
                        MailFolderRole.Archive => "\uE7B8",
                        _ => "\uE8B7"
                    }
                }
            };
            // The tooltip shows the full name even where the label uses a display title for a
            // standard role.
            ToolTipService.SetToolTip(entry, folder.FullName);
            var chosen = folder;
            entry.Click += (_, _) => MoveSelectedAsync(chosen);
            items.Add(entry);
        }
    }

    /// <summary>
    /// A disabled item that shows status text in place of folders and cannot be clicked.
    /// </summary>
    private static MenuFlyoutItem Placeholder(string text)
    {
        var item = new MenuFlyoutItem { Text = text };
        item.IsEnabled = false;
        return item;
    }

    /// <summary>
    /// Inbox, trash and archive use their display titles; every other folder is labelled with its
    /// full name.
    /// </summary>
    private static string MoveMenuLabel(MailFolderInfo folder) => folder.Role switch
    {
        MailFolderRole.Inbox => InboxFolderPlacement.DisplayTitle("inbox"),
        MailFolderRole.Trash => InboxFolderPlacement.DisplayTitle("trash"),
        MailFolderRole.Archive => InboxFolderPlacement.DisplayTitle("archive"),
        _ => folder.FullName
    };

    private void PrefetchFolders(Guid accountId)
    {
        // The method returns when the account is already cached, or when Add returns false because
        // a prefetch for it is still running.
        if (_folderCache.ContainsKey(accountId) || !_folderPrefetch.Add(accountId)) return;
        // The dispatcher queue is captured up front so the result is written back on the page's
        // thread, not the pool thread.
        var queue = DispatcherQueue;
        _ = Task.Run(async () =>
        {
            IReadOnlyList<MailFolderInfo>? folders = null;
            try
            {
                folders = await _actions.ListFoldersAsync(accountId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed prefetch is only logged; the menu path loads the list again when it is
                // opened.
                AppLog.Warning("E-Mail", $"Ordnerliste konnte nicht vorgeladen werden: {ex.Message}");
            }
            queue.TryEnqueue(() =>
            {
                // The in-flight mark is removed whatever the outcome, so a later call can retry
                // after a failure.
                _folderPrefetch.Remove(accountId);
                if (folders is not null) _folderCache[accountId] = folders;
            });
        });
    }
    private void ReplyAll_Click(object sender, RoutedEventArgs e) => ReplyAll();

    private void ReplyAll()
    {
        // Reply-all needs loaded detail, a selected thread and a selected account; if any is
        // missing it returns silently.
        if (_detail is null || _selectedThreadId is not { } t || _selectedAccountId is not { } a) return;
        var target = ReplyRecipients.ReplyTarget(_detail.Messages, null);
        if (target is null) return;
        var (to, cc) = ReplyRecipients.ReplyAll(target, _ownAddresses);
        // The prefix is added only when absent, ignoring case. Example: "RE: Offer" stays as is,
        // while "Offer" becomes "Re: Offer".
        var subject = _detail.Subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? _detail.Subject : "Re: " + _detail.Subject;
        Frame.Navigate(typeof(ComposePage), new ComposeNavArgs
        {
            AccountId = a,
            ReplyToThreadId = t,
            To = string.IsNullOrWhiteSpace(to) ? null : to,
            Cc = string.IsNullOrWhiteSpace(cc) ? null : cc,
            Subject = subject,
            AutoSuggest = false
        });
    }

    private async Task<IReadOnlyList<ThreadListItem>> LoadViewThreadsAsync(Guid accountId, string folderKey)
    {
        // "flagged" is handled apart from real folders: locally all threads are loaded and then
        // filtered, and in search it passes no folder key and filters the hits afterwards.
        var flagged = folderKey == "flagged";
        IReadOnlyList<ThreadListItem> items;
        if (!IsSearching)
        {
            // Guid.Empty stands for all accounts and is passed on as null.
            var all = await Task.Run(() => _inbox.GetThreadsAsync(accountId == Guid.Empty ? null : accountId)).ConfigureAwait(true);
            items = flagged
                ? FlaggedMail.Filter(all, accountId)
                : InboxFolderPlacement.Filter(all, accountId, folderKey);
        }
        else
        {
            var request = BuildSearchRequest(accountId, flagged ? null : folderKey);
            items = await Task.Run(() => _search.SearchLocalAsync(request)).ConfigureAwait(true);
            if (flagged) items = FlaggedMail.Filter(items, accountId);
        }
        // The team filter runs on both paths, before bundling and pinning.
        items = TeamFilters.Apply(items, _teamFilter, _ownAddresses);
        // Gebündelte Sammelschreiben unter einer Zeile – nur im Posteingang und nicht bei der Suche.
        if (!IsSearching && folderKey == "inbox")
            items = NewsletterBundle.Collapse(items);
        // Fällige Wiedervorlagen werden oben angeheftet.
        return FollowUpList.PinDue(items, DateTimeOffset.UtcNow);
    }

    private void FilterChip_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Taps from other senders, or on the chip that is already active, are ignored so the
        // folder is not reloaded for nothing.
        if (sender is not Border { Tag: TeamFilter value } || value == _teamFilter) return;
        _teamFilter = value;
        ApplyChipStyles();
        _ = LoadSelectedFolderAsync();
    }

    private void ApplyChipStyles()
    {
        // Only borders that sit directly inside the StackPanel rows of FilterChips are styled.
        foreach (var border in FilterChips.Children.OfType<StackPanel>().SelectMany(row => row.Children.OfType<Border>()))
        {
            var on = border.Tag is TeamFilter value && value == _teamFilter;
            // The active chip gets a different background and a white, semi-bold label; the other
            // chips go back to the normal look.
            border.Background = on ? Brush(242, 107, 58) : Brush(236, 242, 248);
            if (border.Child is TextBlock label)
            {
                label.Foreground = on ? Brush(255, 255, 255) : Brush(23, 41, 58);
                label.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }
    }

    /// <summary>
    /// Die Anfrage, die das Suchfeld stellt: Text, Konto und Ordner. <paramref name="folderKey"/> ist
    /// <c>null</c>, wenn die Suche ordnerübergreifend laufen soll.
    /// </summary>
    private MailSearchRequest BuildSearchRequest(Guid? accountId, string? folderKey) => new()
    {
        Text = _searchQuery.ToString(),
        AccountId = accountId is { } id && id != Guid.Empty ? id : null,
        FolderKey = folderKey,
        AllFolders = SearchAllToggle.IsChecked == true,
        IncludeThreadIds = _serverHits
    };

    /// <summary>
    /// Den Untertitel aus dem gerade Angezeigten ableiten.
    /// </summary>
    private void UpdateListSubtitle()
    {
        // Im Suchbrowser steht neben der Trefferzahl auch, ob sie aus allen Konten und Ordnern kommt oder nur aus dem
        // ausgewählten Ordner.
        if (IsSearching)
        {
            // An all-places search adds no scope; otherwise account and folder are appended after
            // the result count.
            var scope = SearchesEverywhere ? string.Empty
                : " · " + InboxShellState.AccountLabel + " · " + InboxShellState.FolderTitle;
            SubtitleText.Text = Strings.Format("Inbox_SearchResults", _searchQuery, _folderThreads.Count) + scope;
            return;
        }
        SubtitleText.Text = $"{InboxShellState.AccountLabel} · {InboxShellState.FolderTitle} · {_folderThreads.Count} Nachricht(en)";
    }

    private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Text set by code is ignored; only typing starts a search.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
        // Server search is offered only while none is running and the parsed query is not empty.
        ServerSearchButton.IsEnabled = !_serverSearching && !MailSearchQuery.Parse(sender.Text).IsEmpty;
        // Die Eingabe wird erst kurz nach dem letzten Tastenanschlag ausgewertet.
        if (_searchDebounce is null)
        {
            // The timer is created once, on first input, and fires a single time per start.
            _searchDebounce = DispatcherQueue.CreateTimer();
            _searchDebounce.Interval = TimeSpan.FromMilliseconds(250);
            _searchDebounce.IsRepeating = false;
            _searchDebounce.Tick += (_, _) => ApplySearchAsync(false);
        }
        // Stop followed by Start restarts the 250 ms window. Example: three keystrokes 100 ms
        // apart give one search, 250 ms after the third.
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private void SearchBox_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // Submitting stops any pending debounce so the local search does not run twice, then
        // applies it at once and schedules a server search.
        _searchDebounce?.Stop();
        ApplySearchAsync(false);
        ScheduleServerSearch(true);
    }

    // ---------------- Drag and drop ----------------

    /// <summary>Mehrere Nachrichten lassen sich gesammelt ablegen; ohne Auswahl zieht man nur die Zeile selbst mit.</summary>
    private void MessageList_DragItemsStarting(object sender, DragItemsStartingEventArgs e)
    {
        var entries = DragEntries(e.Items);
        // With no threads to carry, the drag is cancelled so no empty payload is written.
        if (entries.Count == 0) { e.Cancel = true; return; }
        MessageDragPayload.Write(e.Data, MessageDrag.Format(entries));
    }

    private void MessageList_DragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args) => MessageDrag.End();

    private List<(Guid AccountId, Guid ThreadId)> DragEntries(IList<object>? draggedItems)
    {
        // Example: with A and B selected, dragging B carries A and B, while dragging an unselected
        // C carries only C.
        var dragged = ThreadsOf(draggedItems);
        var selected = ThreadsOf(MessageList.SelectedItems);
        // If the dragged items yield no threads, the current selection is used as it stands.
        if (dragged.Count == 0) return selected;
        // Gehört eine gezogene Zeile zur Auswahl, wird die ganze Auswahl gezogen.
        return dragged.Any(item => selected.Any(other => other.ThreadId == item.ThreadId)) ? selected : dragged;
    }
}
