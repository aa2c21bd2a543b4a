/*
 * Shows Teams chats for the connected Microsoft accounts, using ITeamsChatService for status, the
 * flat chat list and the per-account tree. Reloads come from navigation, a requested chat, polling
 * updates and theme changes. All of them pass through a one-permit semaphore, so only one
 * ReloadCoreAsync runs at a time. List changes made by code happen inside BeginProgrammatic scopes
 * on the shared selection state, so they are not taken as user picks. Entering the page refreshes
 * the AI panel, subscribes to polling, applies any requested chat and reloads. Leaving it
 * unsubscribes and cancels a pending authorization.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using DalroLia.App.Controls;
using DalroLia.App.Navigation;
using DalroLia.App.Services;
using DalroLia.Core.Ai;
using DalroLia.Core.Chat;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Teams;
using Windows.Data.Pdf;
using Windows.Graphics;
using Windows.Storage.Streams;
using Windows.System;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace DalroLia.App.Views;

/// <summary>Read-only Teams chat viewer for synced Microsoft accounts.</summary>
public sealed partial class TeamsChatPage : Page
{
    /// <summary>Thread bubble shading tracks the app theme, not the process appearance API.</summary>
    private static bool _darkLists;

    private readonly ITeamsChatService _teams;
    private readonly IReplySuggestionService _suggestions;
    private readonly TeamsPollingService _polling;
    /// <summary>
    /// Cancelled when the page is navigated away from.
    /// </summary>
    private CancellationTokenSource? _authorizeCts;
    private Guid? _editingMessageId;
    private readonly ObservableCollection<TeamsChatListItem> _chats = [];

    private readonly ObservableCollection<TeamsLocalAttachment> _pendingFiles = [];
    /// <summary>
    /// Expand state per tree row key, compared ordinally, so it survives tree rebuilds because
    /// Flatten reads it each time.
    /// </summary>
    private readonly Dictionary<string, bool> _treeExpanded = new(StringComparer.Ordinal);
    private IReadOnlyList<ChatTreeNode> _accountTree = [];
    private IReadOnlyList<TeamsM365Account> _accounts = [];
    private IReadOnlyList<TeamsAccountIssue> _issues = [];
    private readonly TeamsSelectionState _selection = new();
    private readonly TeamsMessageViewState _messageView = new();
    private readonly ObservableCollection<ChatSidebarItem> _treeRows = [];
    /// <summary>
    /// One permit, so overlapping reload requests queue up and run one after another.
    /// </summary>
    private readonly SemaphoreSlim _reloadGate = new(1, 1);
    private string _originalSuggestion = string.Empty;
    private Guid? _pendingSuggestionId;
    private bool _busy;
    private TeamsMessageViewModel? _replyTarget;

    private readonly Dictionary<Guid, (FrameworkElement Row, Border Bubble)> _bubbles = [];

    private TeamsEmojiPicker? _composePicker;

    private Flyout? _composeFlyout;

    private TeamsEmojiPicker? _reactionPicker;

    private Flyout? _reactionFlyout;
    private TeamsMessageViewModel? _reactionTarget;
    private IReadOnlyList<string> _recentEmojis = [];

    /// <summary>Creates the view and binds tree + active thread.</summary>
    public TeamsChatPage()
    {
        _teams = App.Services.GetRequiredService<ITeamsChatService>();
        _suggestions = App.Services.GetRequiredService<IReplySuggestionService>();
        _polling = App.Services.GetRequiredService<TeamsPollingService>();
        InitializeComponent();
        ChatList.ItemsSource = _chats;
        AccountTreeList.ItemsSource = _treeRows;
        PendingFilesList.ItemsSource = _pendingFiles;
        AccountPicker.DisplayMemberPath = nameof(TeamsM365Account.Label);
        AiTitleText.Text = Strings.Get("Teams_AiTitle");
        AiStatusText.Text = Strings.Get("Teams_AiHint");
        SuggestionBox.PlaceholderText = Strings.Get("Teams_AiPlaceholder");
        ComposeBox.PlaceholderText = Strings.Get("Teams_ComposePlaceholder");
        EmptyTitleText.Text = Strings.Get("Teams_EmptyTitle");
        EmptyHintText.Text = Strings.Get("Teams_EmptyHint");
        DetailTitle.Text = Strings.Get("Teams_SelectChat");
        DetailMeta.Text = Strings.Get("Teams_DetailHint");
        StatusText.Text = Strings.Get("Teams_Loading");
        SubtitleText.Text = Strings.Get("Teams_Subtitle");
        StatusBanner.Visibility = Visibility.Visible;
        EmojiButton.Click += EmojiButton_Click;
        // The theme is captured before the handler is attached, so the first change is compared
        // against the real start value. The handler reloads only when the dark state actually
        // flips. The field is static and therefore shared by every instance of this page.
        _darkLists = ActualTheme == ElementTheme.Dark;
        ActualThemeChanged += (_, _) =>
        {
            var dark = ActualTheme == ElementTheme.Dark;
            if (dark == _darkLists)
                return;
            _darkLists = dark;
            _ = ReloadAsync();
        };
    }

    /// <summary>
    /// Maps the nullable id onto the selection state: a value selects that chat, and null clears
    /// the selection.
    /// </summary>
    private Guid? _selectedChatId
    {
        get => _selection.SelectedChatId;
        set
        {
            if (value is { } id)
                _selection.Select(id);
            else
                _selection.Clear();
        }
    }

    /// <summary>Shows or hides the AI suggestion panel from the active provider state.</summary>
    private async Task RefreshAiPanelAsync()
    {
        // Starts false, so an exception from the resolver hides the panel. The panel shows only
        // when at least one available provider is not Demo, which means an empty list also hides
        // it.
        var real = false;
        try
        {
            var kinds = await App.Services.GetRequiredService<IAiProviderResolver>().ListAvailableAsync().ConfigureAwait(true);
            real = kinds.Any(kind => kind != AiProviderKind.Demo);
        }
        catch (Exception ex) { AppLog.Warning("E-Mail", "KI-Provider nicht ermittelt: " + ex.Message); }
        AiPanel.Visibility = real ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <inheritdoc />
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _ = RefreshAiPanelAsync();
        // Paired with the unsubscribe in OnNavigatedFrom, so a page that has been left no longer
        // reloads on poll results.
        _polling.Updated += OnPollingUpdated;
        _ = InitializeAsync();
    }

    /// <inheritdoc />
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _polling.Updated -= OnPollingUpdated;
        _authorizeCts?.Cancel();
        base.OnNavigatedFrom(e);
    }

    private void OnPollingUpdated(object? sender, TeamsSyncResult result)
    {
        // The reload runs through this page's dispatcher queue, where controls may be touched.
        // Nothing awaits the lambda, so failures are caught and logged here.
        _ = DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                await ReloadAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLog.Warning("Teams", "Teams-Ansicht nicht aktualisiert: " + ex.Message);
            }
        });
    }

    /// <summary>Honours a chat requested from another page (e.g. Settings).</summary>
    public void OpenRequestedChat()
    {
        // Consume takes the pending request, so the same chat is not opened twice. The reload
        // scrolls to the end of the thread.
        if (TeamsChatNavigation.Consume() is { } requested)
        {
            _selectedChatId = requested;
            _ = ReloadAsync(scrollToEnd: true);
        }
    }

    private async Task InitializeAsync()
    {
        try
        {
            // A request made before navigation is applied before the first reload, so that reload
            // restores it. Recent emojis load first.
            if (TeamsChatNavigation.Consume() is { } requested)
                _selectedChatId = requested;
            await LoadRecentEmojisAsync().ConfigureAwait(true);
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppLog.Error("Teams", "Teams-Ansicht laden", ex);
            ShowStatus(Strings.Format("Teams_LoadFailed", ex.Message));
        }
    }

    private async Task ReloadAsync(bool scrollToEnd = false)
    {
        // Released in finally, so a reload that throws does not block every later one.
        await _reloadGate.WaitAsync().ConfigureAwait(true);
        try
        {
            await ReloadCoreAsync(scrollToEnd).ConfigureAwait(true);
        }
        finally
        {
            _reloadGate.Release();
        }
    }

    private async Task ReloadCoreAsync(bool scrollToEnd)
    {
        var status = await _teams.GetStatusAsync().ConfigureAwait(true);
        _accounts = status.Accounts;
        _issues = status.Issues;

        // With no accounts the tree rows are cleared in a programmatic scope, so the emptied list
        // is not taken as a user deselection. The method then shows setup and returns without
        // listing chats.
        if (status.AccountCount == 0)
        {
            _accountTree = [];
            using (_selection.BeginProgrammatic())
            {
                _treeRows.Clear();
            }
            ShowIssues();
            ShowSetupState();
            return;
        }

        ShowWorkspaceState(status);
        ShowIssues();

        var items = await _teams.ListChatsAsync().ConfigureAwait(true);
        // The flat list is synced even when the tree is shown, because the status count and the
        // flat-list fallback in RestoreSelectionAsync both read _chats.
        using (_selection.BeginProgrammatic())
        {
            TeamsListSync.SyncChats(_chats, items);
            ReselectOpenChatInFlatList();
            // Holds an extra suppression past this scope, until the list's layout pass has run.
            ReleaseAfterLayout();
        }

        if (status.AccountCount > 1)
        {
            // Mehrere Konten: kompakte, sortierbare Konto-Baumansicht.
            ListHeaderText.Text = Strings.Get("Teams_ListAccounts");
            ChatList.Visibility = Visibility.Collapsed;
            AccountTreeList.Visibility = Visibility.Visible;

            var tree = await _teams.GetAccountTreeAsync().ConfigureAwait(true);
            _accountTree = tree;
            RefreshAccountTreeList();
            EmptyPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Ein Konto: flache, kompakte Chat-Liste.
            ListHeaderText.Text = Strings.Get("Teams_ListChats");
            AccountTreeList.Visibility = Visibility.Collapsed;
            _accountTree = [];
            using (_selection.BeginProgrammatic())
            {
                _treeRows.Clear();
            }
            // With one account an empty chat list shows the empty panel instead of the list.
            ChatList.Visibility = _chats.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            EmptyPanel.Visibility = _chats.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // The last sync appears in local time, e.g. " · " plus a date like 05.03.2024 14:30 passed
        // to the format string. When no sync time exists it adds nothing.
        var last = status.LastSyncAt is { } when
            ? " · " + Strings.Format("Teams_StatusLastSync", when.ToLocalTime().ToString("dd.MM.yyyy HH:mm")) : "";
        ShowStatus(Strings.Format("Teams_StatusChats", _chats.Count) + last);

        // The selection is restored only after both lists are populated, so the chat's row or item
        // can be found.
        if (_selectedChatId is { } chatId)
            await RestoreSelectionAsync(chatId, scrollToEnd).ConfigureAwait(true);
    }

    private void ReleaseAfterLayout()
    {
        // Opens a suppression and disposes it from a low-priority dispatcher callback. Selection
        // events that the list raises during layout after a sync therefore still count as
        // programmatic. If enqueueing fails, the suppression is disposed at once, so it cannot
        // stay open.
        var suppression = _selection.BeginProgrammatic();
        if (!DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, suppression.Dispose))
            suppression.Dispose();
    }

    private void ReselectOpenChatInFlatList()
    {
        // Does nothing when no chat is selected or the chat is no longer in the list. It assigns
        // only on a change, so no redundant selection event fires.
        if (_selectedChatId is not { } id)
            return;
        var item = _chats.FirstOrDefault(c => c.Id == id);
        if (item is not null && !ReferenceEquals(ChatList.SelectedItem, item))
            ChatList.SelectedItem = item;
    }

    private void ReselectOpenChatInTree()
    {
        // A null row clears the tree selection when nothing is selected or the chat has no visible
        // row, for example when it sits inside a collapsed account.
        var row = _selectedChatId is { } id ? _treeRows.FirstOrDefault(r => r.ChatId == id) : null;
        if (!ReferenceEquals(AccountTreeList.SelectedItem, row))
            AccountTreeList.SelectedItem = row;
    }

    private async Task RestoreSelectionAsync(Guid chatId, bool scrollToEnd)
    {
        // True only when the message view is not already showing this chat, so messages are
        // reloaded on a switch but not on a refresh of the open chat.
        var forceMessages = !_messageView.IsShowing(chatId);
        // The visible list decides where the chat is looked up. If it is missing there, the detail
        // pane is cleared.
        if (AccountTreeList.Visibility == Visibility.Visible)
        {
            var row = _treeRows.FirstOrDefault(r => r.ChatId == chatId);
            if (row is not null)
            {
                using (_selection.BeginProgrammatic())
                {
                    ReselectOpenChatInTree();
                    ReleaseAfterLayout();
                }
                // In tree mode the account label is found from the row's AccountId, while the
                // flat-list branch takes it from the item itself.
                await LoadChatDetailAsync(
                    chatId,
                    FindAccountLabel(row.AccountId),
                    forceMessages,
                    scrollToEnd).ConfigureAwait(true);
            }
            else
                ClearDetail();
        }
        else
        {
            var item = _chats.FirstOrDefault(c => c.Id == chatId);
            if (item is not null)
                await LoadChatDetailAsync(chatId, item.AccountLabel, forceMessages, scrollToEnd).ConfigureAwait(true);
            else
                ClearDetail();
        }
    }

    private void RefreshAccountTreeList()
    {
        // Flatten leaves out the children of collapsed nodes according to _treeExpanded. The sync
        // matches rows by Key and uses SameContentAs to decide whether a matched row needs
        // replacing.
        var flat = ChatSidebarItem.Flatten(_accountTree, _treeExpanded);
        using (_selection.BeginProgrammatic())
        {
            TeamsListSync.Sync(
                _treeRows,
                flat,
                r => r.Key,
                (a, b) => a.SameContentAs(b));
            ReselectOpenChatInTree();
            ReleaseAfterLayout();
        }
    }

    private void ToggleTreeNode(ChatSidebarItem row)
    {
        // Chat rows have no expand state. For header rows the stored value is the inverse of the
        // row's current state: an expanded row stores false and the rebuild hides its children.
        if (row.IsChat)
            return;
        _treeExpanded[row.Key] = !row.IsExpanded;
        RefreshAccountTreeList();
    }
}
