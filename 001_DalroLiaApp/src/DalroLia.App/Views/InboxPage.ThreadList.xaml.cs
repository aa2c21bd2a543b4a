/*
 * Builds, pages and renders the thread list in the middle column of the inbox page. ReloadAsync
 * reads the email accounts, switches between the setup and workspace states, loads the density and
 * reading-order settings, and then hands off to LoadSelectedFolderAsync. That method loads the
 * threads for the account and folder held in InboxShellState into _folderThreads and renders the
 * first _visibleCount rows. Scrolling or the load-more button grows that window one local page of
 * 50 at a time through AppendRows. Once every local thread is shown, LoadMoreAsync fetches older
 * mail from the server through one shared task from StartServerPage and reloads the list. Results
 * that arrive after the account, folder or search changed are dropped.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using DalroLia.App.Navigation;
using DalroLia.App.Services;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using WinRT.Interop;
using Windows.Storage.Pickers;

namespace DalroLia.App.Views;

/// <summary>
///     Apple-Mail-artiger Posteingang: Ordnerleiste · Mailanzeige · Leseansicht.
/// </summary>
public sealed partial class InboxPage
{
    /// <summary>
    /// Accounts are listed on a thread-pool thread through Task.Run. Any exception, including one
    /// from the folder load, is shown in the status bar and not rethrown.
    /// </summary>
    private async Task ReloadAsync()
    {
        try
        {
            var accounts = await Task.Run(() => _accounts.ListEmailAccountsAsync());
            // With no accounts, the cached threads and the rows are cleared and the setup state is
            // shown. The shell is still notified so that its mailbox list can empty too.
            if (accounts.Count == 0)
            {
                _folderThreads = [];
                MessageList.Items.Clear();
                ShowSetupState();
                InboxShellState.NotifyMailboxesChanged();
                return;
            }

            ShowWorkspaceState();
            // Both settings are loaded before any row is built, because BuildThreadRow and
            // BuildThreadRowContent read ListDensity.Compact.
            await ListDensity.LoadAsync(App.Services.GetRequiredService<SettingsService>());
            await ReadingOrder.LoadAsync(App.Services.GetRequiredService<SettingsService>());
            _ownAddresses = accounts.Select(a => a.AddressOrId).ToList();

            // With one account the subtitle shows that account's address. With three accounts it
            // starts with "3 Konten". The time is the local clock in HH:mm format.
            SubtitleText.Text = accounts.Count == 1
                ? $"1 Konto · {accounts[0].AddressOrId} · zuletzt geladen {DateTime.Now:HH:mm}"
                : $"{accounts.Count} Konten · Apple Mail 3-Pane · {DateTime.Now:HH:mm}";

            InboxShellState.NotifyMailboxesChanged();
            await LoadSelectedFolderAsync();
        }
        catch (Exception ex)
        {
            ShowStatus("Fehler beim Laden: " + ex.Message, AppLogLevel.Error, true);
        }
    }

    private async Task LoadSelectedFolderAsync()
    {
        // Without an account, or with a blank folder key, the list is emptied and nothing is
        // loaded.
        if (InboxShellState.AccountId is not { } accountId || string.IsNullOrWhiteSpace(InboxShellState.FolderKey))
        {
            _folderThreads = [];
            RefreshMessageList();
            return;
        }

        try
        {
            // The identity joins the account Guid in "N" format (32 hex digits, no hyphens) and
            // the folder key with a colon. Paging, the pinned thread and the scroll position are
            // reset only when this identity changes, so reloading the same folder keeps the user's
            // place.
            var identity = $"{accountId:N}:{InboxShellState.FolderKey}";
            if (!string.Equals(identity, _listFolderIdentity, StringComparison.Ordinal))
            {
                _listFolderIdentity = identity;
                _pinnedThreadId = null;
                _visibleCount = 50;
                _autoLoadBlocked = false;
                _lastAutoLoadExtent = -1;
                // Jumps to the top without animation, because the last argument disables it.
                MessageListScroller.ChangeView(null, 0, null, true);
                HideStatus();
            }

            var folderKey = InboxShellState.FolderKey!;
            // The search text is captured before the await so that the stale-result check below
            // can tell whether the query changed meanwhile.
            var searchText = _searchQuery.ToString();
            // ConfigureAwait(true) resumes on the UI thread, which is needed because everything
            // after this line touches controls.
            var threads = await LoadViewThreadsAsync(accountId, folderKey).ConfigureAwait(true);

            // Während des Ladens kann der Nutzer den Ordner gewechselt haben —
            // dann veraltete Ergebnisse verwerfen statt die Ansicht zu ersetzen.
            if (InboxShellState.AccountId != accountId
                || InboxShellState.FolderKey != folderKey
                || searchText != _searchQuery.ToString())
                return;

            _folderThreads = threads;
            ListHeaderText.Text = InboxShellState.FolderTitle.ToUpperInvariant();
            UpdateListSubtitle();

            // A pending thread id that the shell holds for this account becomes the thread to open
            // when it is found in the loaded list.
            var pendingId = InboxShellState.TakePendingThread(accountId);
            ThreadListItem? target = null;
            if (pendingId is { } pending)
            {
                target = _folderThreads.FirstOrDefault(t => t.Id == pending);
                if (target is null)
                {
                    // Nicht in der geladenen Seite (z. B. ältere Ruhende-Mail):
                    // Kartenklick wählt genau diese Unterhaltung aus.
                    _pinnedThreadId = pending;
                    RefreshMessageList();
                    await ShowThreadAsync(pending, accountId, InboxShellState.AccountLabel).ConfigureAwait(true);
                    return;
                }
            }

            // The open thread is dropped from the selection only when no target was chosen, the
            // thread is not in the new list and it is not the pinned one.
            if (target is null
                && _selectedThreadId is { } openId
                && _folderThreads.All(t => t.Id != openId)
                && _pinnedThreadId != openId)
            {
                // Die offene Unterhaltung gehört nicht mehr zum neuen Ordner.
                _selectedIds.Remove(openId);
                ClearReadingPane();
            }

            if (target is not null)
            {
                _selectedThreadId = target.Id;
                _selectedIds = [target.Id];
                // Finds the target's index and widens the window to include it. For example, index
                // 72 with a window of 50 raises _visibleCount to 73, so the row is rendered and
                // can be selected.
                var position = _folderThreads.Select((t, i) => (t, i)).FirstOrDefault(x => x.t.Id == target.Id).i;
                if (position >= _visibleCount) _visibleCount = position + 1;
            }

            RefreshMessageList();
            if (target is not null)
            {
                // The shell's account label is preferred, and the thread's own label is used when
                // that one is blank.
                var sender = string.IsNullOrWhiteSpace(InboxShellState.AccountLabel)
                    ? target.AccountLabel : InboxShellState.AccountLabel;
                await ShowThreadAsync(target.Id, target.AccountId, sender).ConfigureAwait(true);
            }
            else
            {
                if (_folderThreads.Count == 0)
                {
                    // During a search the message comes from the resource format with the query.
                    // Otherwise it names the folder. The reading pane is cleared only if no pinned
                    // thread is being shown.
                    EmptyStateText.Text = IsSearching
                        ? Strings.Format("Inbox_SearchEmpty", searchText)
                        : "„" + InboxShellState.FolderTitle + "“ ist leer. Synchronisieren lädt Mails vom Konto.";
                    if (_pinnedThreadId is null) ClearReadingPane();
                }
            }
        }
        catch (Exception ex)
        {
            ShowStatus("Ordner konnte nicht geladen werden: " + ex.Message, AppLogLevel.Error, true);
        }
    }

    private void RefreshMessageList()
    {
        // _syncingSelection is raised while the items are cleared, as it is in AppendRows, so any
        // selection changes these rebuilds cause happen while the flag is set. The finally block
        // lowers it even if Clear throws.
        _syncingSelection = true;
        try { MessageList.Items.Clear(); }
        finally { _syncingSelection = false; }

        if (_folderThreads.Count == 0)
        {
            EmptyState.Visibility = Visibility.Visible;
            UpdateLoadMoreFooter();
            return;
        }

        EmptyState.Visibility = Visibility.Collapsed;
        // Renders rows from 0 up to the smaller of the window and the list size. For example, 120
        // threads with a window of 50 render rows 0 to 49.
        AppendRows(0, Math.Min(_visibleCount, _folderThreads.Count));
        UpdateLoadMoreFooter();
    }

    /// <summary>Rendert eine Seite — Apple Mail behält Scrollposition und Auswahl.</summary>
    private void AppendRows(int from, int to)
    {
        _syncingSelection = true;
        try
        {
            // The loop checks both the end index and the list count, so callers may pass an end
            // index beyond the list. Ids in _selectedIds are selected again on their new rows,
            // which keeps the selection across a rebuild.
            for (var i = from; i < to && i < _folderThreads.Count; i++)
            {
                var row = BuildThreadRow(_folderThreads[i]);
                MessageList.Items.Add(row);
                if (_selectedIds.Contains(_folderThreads[i].Id))
                {
                    MessageList.SelectedItems.Add(row);
                }
            }
        }
        finally
        {
            _syncingSelection = false;
        }
    }

    /// <summary>
    /// Ob ältere Mails vom Server nachgeladen werden können: nur ein ausdrückliches
    /// false vom Server beendet das Nachladen, ein unbekannter Stand gilt als möglich.
    /// </summary>
    private bool CanLoadOlderFromServer(out Guid accountId)
    {
        // The out value is Guid.Empty when no account is set. Server paging is offered only
        // outside a search, only for the inbox and newsletter folders, and only when ServerHasMore
        // is missing or true for the account.
        accountId = InboxShellState.AccountId ?? Guid.Empty;
        return !IsSearching
               && InboxShellState.AccountId is { } id && id != Guid.Empty
               && InboxShellState.FolderKey is "inbox" or "newsletter"
               && (!ServerHasMore.TryGetValue(accountId, out var more) || more);
    }

    private void UpdateLoadMoreFooter()
    {
        // The button shows when more rows exist locally or on the server, and the list is not
        // loading. "Keine weiteren Nachrichten" appears only when nothing more exists and the list
        // is not empty. The whole footer is hidden only when the list is empty, nothing is loading
        // and the server offers nothing more.
        var localMore = _visibleCount < _folderThreads.Count;
        var serverMore = CanLoadOlderFromServer(out _);
        LoadMoreProgress.IsActive = _loadingMore;
        LoadMoreProgress.Visibility = _loadingMore ? Visibility.Visible : Visibility.Collapsed;
        LoadMoreButton.Visibility = (!_loadingMore && (localMore || serverMore)) ? Visibility.Visible : Visibility.Collapsed;
        LoadMoreText.Text = _loadingMore
            ? "Lade ältere Nachrichten…"
            : (localMore || serverMore || _folderThreads.Count == 0) ? string.Empty : "Keine weiteren Nachrichten";
        LoadMoreFooter.Visibility = _folderThreads.Count == 0 && !_loadingMore && !serverMore
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Apple-Mail-Verhalten: lokale Seite und ältere Serverseiten folgen der
    /// Scrollbewegung. Am Bottom-Threshold weiterhin automatisch mehrere Seiten,
    /// bis Inhalt nach unten scrollbar wird oder keine zusätzlichen Daten kommen.
    /// </summary>
    private void MessageListScroller_ViewChanged(
        object? sender,
        ScrollViewerViewChangedEventArgs e)
    {
        // Lokale 50er-Seiten wachsen nahtlos; der Button bleibt nur Rückweg.
        var extent = MessageListScroller.ScrollableHeight;
        // The prefetch check runs on every view change, including intermediate ones. Auto-loading
        // waits for a final view, a positive offset and a scroll extent larger than the one that
        // last triggered a load.
        MaybePrefetchServerPage();
        if (e.IsIntermediate || _autoLoadBlocked || _loadingMore
            || extent <= 0 || MessageListScroller.VerticalOffset <= 0 || extent <= _lastAutoLoadExtent)
            return;
        // Loads when the offset is within 160 of the bottom. For example, with an extent of 2000
        // and an offset of 1850 a load starts, and the next one waits until the extent grows past
        // 2000.
        if (MessageListScroller.VerticalOffset >= extent - 160)
        {
            _lastAutoLoadExtent = extent;
            _ = LoadMoreAsync();
        }
    }

    /// <summary>
    /// Hintergrund-Prefetch: kurz vor der lokalen Grenze wird die nächste
    /// Serverseite bereits geholt; das Ergebnis holt das Nachladen beim Scrollen ab.
    /// </summary>
    private void MaybePrefetchServerPage()
    {
        // A prefetch starts only if no server task exists, auto-loading is not blocked, at most 25
        // loaded threads lie beyond the window and server paging is allowed.
        if (_serverPage is not null || _autoLoadBlocked
            || _folderThreads.Count - _visibleCount > 25
            || !CanLoadOlderFromServer(out var accountId)) return;

        var viewport = MessageListScroller.ViewportHeight;
        var remaining = MessageListScroller.ScrollableHeight - MessageListScroller.VerticalOffset;
        // The remaining scroll distance must be at most the larger of 600 and two viewport
        // heights. For example, a viewport of 500 gives a threshold of 1000.
        if (MessageListScroller.VerticalOffset <= 0 || remaining > Math.Max(600, viewport * 2))
            return;

        StartServerPage(accountId);
    }

    /// <summary>
    /// Eine Serverseitenabfrage je Ordner: parallele Scroll-Events teilen sich den
    /// Task, sonst holt jedes frei werdende Tick dieselbe Seite doppelt.
    /// </summary>
    private Task<OlderMailResult> StartServerPage(Guid accountId)
    {
        // A running task for the same account is shared with the caller. For a different account a
        // new task for 50 older mails replaces it. LoadMoreAsync clears _serverPage once the task
        // is awaited.
        if (_serverPage is not null && _serverPageAccount == accountId) return _serverPage;
        _serverPageAccount = accountId;
        _serverPage = Task.Run(() => _inbox.LoadOlderAsync(accountId, 50));
        return _serverPage;
    }

    private void LoadMore_Click(object sender, RoutedEventArgs e)
    {
        // A click clears the block and the extent memory, so auto-loading can resume after an
        // error or an empty page.
        _autoLoadBlocked = false;
        _lastAutoLoadExtent = -1;
        _ = LoadMoreAsync();
    }

    private async Task LoadMoreAsync()
    {
        // _loadingMore is set only on the server path. The local path runs without an await, so it
        // cannot be re-entered.
        if (_loadingMore)
            return;

        if (_visibleCount < _folderThreads.Count)
        {
            // Genau eine Seite je Schritt — bereits gerenderte Zeilen bleiben
            // stehen, die Scrollposition ist stabil.
            var from = _visibleCount;
            // NextVisibleCount computes the new window from the current window, the list size and
            // a page size of 50. Only the new rows are appended.
            _visibleCount = MailPaging.NextVisibleCount(_visibleCount, _folderThreads.Count, 50);
            AppendRows(from, _visibleCount);
            UpdateLoadMoreFooter();
            return;
        }

        // Lokal vollständig: erst jetzt die nächste Seite ältere Mails vom Server.
        if (!CanLoadOlderFromServer(out var accountId) || InboxShellState.FolderKey is not { } folderKey)
        {
            UpdateLoadMoreFooter();
            return;
        }

        _loadingMore = true;
        UpdateLoadMoreFooter();
        try
        {
            // Captured before the fetch, so the row count afterwards can be compared with it.
            var shownBefore = Math.Min(_visibleCount, _folderThreads.Count);
            OlderMailResult page;
            try
            {
                page = await StartServerPage(accountId).ConfigureAwait(true);
            }
            finally
            {
                // Cleared in finally so that the next fetch starts a new task, even when this one
                // failed.
                _serverPage = null;
            }
            // Storing HasMore makes CanLoadOlderFromServer stop offering server pages once the
            // server reports false.
            ServerHasMore[accountId] = page.HasMore;

            // Fehler beim Nachladen: automatisches Laden anhalten und den Fehler anzeigen.
            if (page.Error is not null)
            {
                _autoLoadBlocked = true;
                ShowStatus("Ältere Nachrichten konnten nicht geladen werden — " + page.Error,
                    AppLogLevel.Error, true);
            }

            // Während des Downloads kann der Nutzer den Ordner gewechselt haben —
            // die geladene Seite gehört dann nicht mehr hierher.
            if (InboxShellState.AccountId != accountId || InboxShellState.FolderKey != folderKey)
                return;

            var previous = _folderThreads;
            // After the fetch the whole folder view is read again through LoadViewThreadsAsync,
            // not merged from the page. The window then advances by one more page.
            var threads = await LoadViewThreadsAsync(accountId, folderKey).ConfigureAwait(true);
            _folderThreads = threads;
            _visibleCount = MailPaging.NextVisibleCount(_visibleCount, _folderThreads.Count, 50);

            var shownAfter = Math.Min(_visibleCount, _folderThreads.Count);
            // If no additional rows became visible, auto-loading is blocked so that scrolling does
            // not fetch again and again. A button click unblocks it.
            if (shownAfter <= shownBefore)
            {
                _autoLoadBlocked = true;
            }

            // Unveränderten Präfix stehen lassen und nur neue Zeilen anhängen —
            // die Liste springt nicht unter dem Nutzer weg.
            if (shownBefore > 0 && SamePrefix(previous, _folderThreads, shownBefore))
            {
                AppendRows(shownBefore, shownAfter);
                UpdateLoadMoreFooter();
            }
            else
            {
                RefreshMessageList();
            }

            UpdateListSubtitle();
        }
        catch (Exception ex)
        {
            // A thrown error blocks auto-loading just like an error reported in the page result.
            _autoLoadBlocked = true;
            ShowStatus("Ältere Nachrichten konnten nicht geladen werden: " + ex.Message,
                AppLogLevel.Error, true);
        }
        finally
        {
            // The finally block always resets the loading flag and the footer, whether the fetch
            // returned early, succeeded or threw.
            _loadingMore = false;
            UpdateLoadMoreFooter();
        }
    }

    /// <summary>
    /// Returns false if either list is shorter than the count. Otherwise it compares the first
    /// count items by id, message count, unread count and flag. Other fields, such as subject or
    /// snippet, are not compared.
    /// </summary>
    private static bool SamePrefix(
        IReadOnlyList<ThreadListItem> before,
        IReadOnlyList<ThreadListItem> after,
        int count)
    {
        if (before.Count < count || after.Count < count) return false;
        for (var i = 0; i < count; i++)
        {
            if (before[i].Id != after[i].Id
                || before[i].MessageCount != after[i].MessageCount
                || before[i].UnreadCount != after[i].UnreadCount
                || before[i].IsFlagged != after[i].IsFlagged)
                return false;
        }

        return true;
    }

    private Border BuildThreadRow(ThreadListItem thread)
    {
        // The Tag carries the thread for the row. Drafts and newsletter bundles get no context
        // menu. The padding differs only vertically between compact (7) and normal (10).
        return new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            BorderBrush = Brush(201, 216, 230),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = ListDensity.Compact ? new Thickness(14, 7, 14, 7) : new Thickness(14, 10, 14, 10),
            Child = BuildThreadRowContent(thread),
            Tag = thread,
            ContextFlyout = thread.IsDraft || thread.IsNewsletterBundle ? null : _rowMenu
        };
    }

    /// <summary>
    /// Zeile der Mailanzeige: oben Absender, Markierung und Datum, darunter Betreff,
    /// Vorschau und Badges; in der normalen Dichte mit Avatar links.
    /// </summary>
    private UIElement BuildThreadRowContent(ThreadListItem thread)
    {
        var compact = ListDensity.Compact;

        var unread = thread.UnreadCount > 0;
        var displaySender = DalroLia.Core.Email.ThreadListDisplay.Sender(thread);
        // When searching across all accounts, the account label is appended so that rows from
        // different accounts can be told apart.
        if (IsSearching && SearchAllToggle.IsChecked == true)
        {
            displaySender = $"{displaySender} · {thread.AccountLabel}";
        }

        var sender = new TextBlock
        {
            Text = displaySender,
            FontSize = 13,
            FontWeight = unread ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Brush(23, 41, 58), TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1
        };
        Highlight(sender);

        var date = new TextBlock
        {
            Text = thread.LastMessageLabel, FontSize = 11,
            Foreground = unread ? Brush(242, 107, 58) : Brush(90, 107, 122),
            VerticalAlignment = VerticalAlignment.Center
        };

        // Four columns: an unread dot in column 0, the sender stretching in column 1, an optional
        // flag in column 2 and the date in column 3.
        var top = new Grid { ColumnSpacing = 6 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (unread)
        {
            top.Children.Add(new Ellipse
            {
                Width = 8, Height = 8, Fill = Brush(242, 107, 58),
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        Grid.SetColumn(sender, 1);
        top.Children.Add(sender);

        if (thread.IsFlagged)
        {
            var flag = new FontIcon
            {
                Glyph = "\uE7C1",
                FontSize = 12,
                Foreground = Brush(209, 52, 56),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(flag, 2);
            top.Children.Add(flag);
        }

        Grid.SetColumn(date, 3);
        top.Children.Add(date);

        var subject = new TextBlock
        {
            Text = thread.Subject, FontSize = 13,
            FontWeight = unread ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
            Foreground = Brush(23, 41, 58), TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1
        };
        Highlight(subject);

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(top);
        text.Children.Add(subject);
        if (!compact && !string.IsNullOrWhiteSpace(thread.Snippet))
        {
            var snippet = new TextBlock
            {
                Text = thread.Snippet, FontSize = 12, Foreground = Brush(90, 107, 122),
                TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1
            };
            Highlight(snippet);
            text.Children.Add(snippet);
        }

        // Eine Badge-Zeile: Wiedervorlage · Keine Antwort · Team-Status.
        var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Both time badges are evaluated against the current UTC time when the row is built. They
        // change only when the row is rendered again.
        if (thread.IsWoken(DateTimeOffset.UtcNow))
        {
            badges.Children.Add(new TextBlock
            {
                Text = "⏰ Wiedervorlage", FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Brush(242, 107, 58)
            });
        }

        if (thread.IsFollowUpDue(DateTimeOffset.UtcNow))
        {
            badges.Children.Add(new TextBlock
            {
                Text = "Keine Antwort", FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Brush(242, 107, 58)
            });
        }

        // Open team items are orange, done items are green, and any other state is gray-blue.
        if (!string.IsNullOrEmpty(thread.TeamBadge))
        {
            badges.Children.Add(new TextBlock
            {
                Text = thread.TeamBadge, FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = thread.TeamState == TeamStatus.Open ? Brush(242, 107, 58)
                    : thread.TeamState == TeamStatus.Done ? Brush(46, 139, 87) : Brush(90, 107, 133),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1
            });
        }

        if (badges.Children.Count > 0) text.Children.Add(badges);
        // Compact rows return the text stack without an avatar.
        if (compact) return text;

        // Regular: Text rechts neben dem Avatar.
        var root = new Grid { ColumnSpacing = 12 };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(BuildAvatar(displaySender, thread));
        Grid.SetColumn(text, 1);
        root.Children.Add(text);
        return root;
    }

    private static UIElement BuildAvatar(string sender, ThreadListItem thread)
    {
        // The avatar color and the initials are both derived from the displayed sender string. In
        // a search across all accounts this string includes the account label.
        var (r, g, b) = DalroLia.Core.Email.ThreadListDisplay.AvatarColor(sender);
        return new Grid
        {
            Width = 38, Height = 38, VerticalAlignment = VerticalAlignment.Top,
            Children =
            {
                new Ellipse { Fill = Brush(r, g, b) },
                // Entwurfs-Marker statt Initialen.
                new TextBlock
                {
                    Text = thread.IsDraft ? "✎" : DalroLia.Core.Email.ThreadListDisplay.Initials(sender),
                    FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = Brush(255, 255, 255),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };
    }

    /// <summary>Markiert die Suchbegriffe in einem TextBlock (TextHighlighter).</summary>
    private void Highlight(TextBlock block)
    {
        // Existing highlighters are cleared first, so highlighting the same block again does not
        // stack up marks.
        block.TextHighlighters.Clear();
        var matches = _searchQuery.FindMatches(block.Text);
        if (matches.Count == 0)
        {
            return;
        }

        var highlighter = new TextHighlighter
        {
            Background = new SolidColorBrush(
                Windows.UI.Color.FromArgb(255, 255, 224, 138)),
            Foreground = Brush(23, 41, 58)
        };
        // FindMatches yields start and length pairs. All of them go into one highlighter with a
        // yellow background.
        foreach (var (start, length) in matches)
        {
            highlighter.Ranges.Add(new TextRange { StartIndex = start, Length = length });
        }

        block.TextHighlighters.Add(highlighter);
    }
}
