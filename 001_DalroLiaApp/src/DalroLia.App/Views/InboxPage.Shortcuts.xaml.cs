using DalroLia.App.Controls;
using DalroLia.App.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using DalroLia.App.ViewModels;
using DalroLia.Core.Ai;
using DalroLia.Core.Email;
using DalroLia.Infrastructure.Email;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace DalroLia.App.Views;

public sealed partial class InboxPage : Page
{
    private const string ReadGlyph = "\uE8C3";
    private const string UnreadGlyph = "\uE715";
    private const string MoveGlyph = "\uE8DE";
    private const string ArchiveGlyph = "\uE7B8";
    private const string DeleteGlyph = "\uE74D";
    private const string FolderGlyph = "\uE8B7";

    private readonly IEmailInboxService _inbox;
    private readonly IEmailMailActionService _actions;
    private readonly IEmailAccountService _accounts;
    private readonly IEmailUnsubscribeService _unsubscribe;
    private readonly IEmailSearchService _search;
    private readonly IRemoteContentTrustService _remoteContent;
    private readonly StatusBannerController _banner;
    private Guid? _selectedThreadId;
    private Guid? _pinnedThreadId;
    private Guid? _selectedAccountId;
    private Guid? _unsubscribeMessageId;
    private bool _shellHooked;
    private string? _listFolderIdentity;
    private bool _loadingMore;
    private bool _autoLoadBlocked;
    private bool _syncing;
    private bool _partialReloading;
    private ThreadDetail? _detail;
    private Guid? _activeMessageId;
    private bool _syncingSelection;
    private bool _showingMultiSelection;
    private DispatcherQueueTimer? _searchDebounce;
    private bool IsSearching => !_searchQuery.IsEmpty;

    private const int MinServerSearchTermLength = 3;

    private bool _serverSearching;
    private int _serverSearchRunning;
    private int _serverSearchEpoch;
    private DispatcherQueueTimer? _serverDebounce;

    private TeamFilter _teamFilter = TeamFilter.All;

    private const int MaxBodyDownloads = 30;

    /// <summary>Whether the ALL-folders scope also searches on the server.</summary>
    private bool SearchesEverywhere => IsSearching && SearchAllToggle.IsChecked == true;

    /// <summary>
    /// At most one server page request is in flight. Scroll events share this task, and it is
    /// cleared once the load completes.
    /// </summary>
    private Task<DalroLia.Core.Email.OlderMailResult>? _serverPage;

    /// <summary>Account whose server page is in flight.</summary>
    private Guid _serverPageAccount;

    /// <summary>
    /// The conversation whose individual messages are listed.
    /// </summary>
    private Guid? _expandedThreadId;

    private DalroLia.App.Controls.HtmlEmailViewer? _activeViewer;

    // Stale-while-revalidate: a cached snapshot can land both before and after
    // the network refresh, so a token discards every result but the latest.
    private int _briefToken;

    // Brief is a per-user UI state (local settings).
    private const string BriefOpenKey = "ui.reading.briefOpen";
    /// <summary>
    /// Static, so the brief-open state and its loaded flag are shared by every InboxPage instance
    /// in the process.
    /// </summary>
    private static bool s_briefOpen;
    private static bool s_briefPrefLoaded;
private bool _keyboardMove;
    private bool _bundleHighlighted;
    private bool _undoHooked;
    private bool _undoWasHolding;
    private MailDateMatch? _offeredDate;
    private const string CopyGlyph = "\uE8C8";
    private const string FlagGlyph = "\uE7C1";
    private const string CopiedGlyph = "\uE73E";
    private static bool _darkLists;
    private void InitializeMailActions()
    {
        SearchBox.PlaceholderText = Strings.Get("Inbox_SearchPlaceholder");
        AutomationProperties.SetName(SearchBox, Strings.Get("Inbox_Search"));
        _rowMenu.Opening += RowMenu_Opening;
        // Hidden keeps the accelerator key tips out of tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        ReplyLabel.Text = Strings.Get("Reading_ReplyLabel");
        ReplyAllLabel.Text = Strings.Get("Reading_ReplyAllLabel");
        ForwardLabel.Text = Strings.Get("Reading_ForwardLabel");
        ReplyWithAiLabel.Text = Strings.Get("Reading_AiReply");
        // Delete and E carry no modifier, so they never fire while a text field has focus.
        AddShortcut(VirtualKey.Delete, VirtualKeyModifiers.None, () => _ = DeleteSelectedAsync());
        AddShortcut(VirtualKey.E, VirtualKeyModifiers.None, () => _ = ArchiveSelectedAsync());
        // Ctrl+Q and Ctrl+U omit inText, so unlike the reply combos they are ignored inside text
        // fields.
        AddShortcut(VirtualKey.Q, VirtualKeyModifiers.Control, () => _ = SetSeenAsync(ActionTargets(), true));
        AddShortcut(VirtualKey.U, VirtualKeyModifiers.Control, () => _ = SetSeenAsync(ActionTargets(), false));
        // inText: these Ctrl combos also fire while the caret is in a text field.
        AddShortcut(VirtualKey.R, VirtualKeyModifiers.Control,
            () => RunIfReadable(ReplyButton, () => Reply_Click(ReplyButton, new RoutedEventArgs())), inText: true);
        AddShortcut(VirtualKey.R, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift,
            () => RunIfReadable(ReplyAllButton, ReplyAll), inText: true);
        AddShortcut(VirtualKey.L, VirtualKeyModifiers.Control,
            () => RunIfReadable(ForwardButton, () => Forward_Click(ForwardButton, new RoutedEventArgs())), inText: true);
        AddShortcut(VirtualKey.N, VirtualKeyModifiers.Control,
            () => Compose_Click(ComposeButton, new RoutedEventArgs()), inText: true);
        AddShortcut(VirtualKey.F, VirtualKeyModifiers.Control,
            () => SearchBox.Focus(FocusState.Keyboard), inText: true);
        AddShortcut(VirtualKey.J, VirtualKeyModifiers.None, () => MoveSelection(1));
        AddShortcut(VirtualKey.K, VirtualKeyModifiers.None, () => MoveSelection(-1));
        UpdateActionButtons();
    }

    /// <summary>
    /// Runs <paramref name="action"/> only while this page is actually the one
    /// on screen — invisible accelerators would otherwise fire from any page.
    /// Bare keys additionally stand down while the caret is typing in a text field.
    /// </summary>
    private void AddShortcut(VirtualKey key, VirtualKeyModifiers modifiers, Action action, bool inText = false)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accelerator.Invoked += (_, args) =>
        {
            // Rechecks the held keys so a combo runs only with exactly its own modifiers. R is
            // registered both as Ctrl+R and Ctrl+Shift+R, and this check keeps the two apart. The
            // page must also be on screen (WorkspaceGrid visible), and shortcuts without inText
            // stand down while a text field has focus.
            if (!ModifiersMatch(modifiers) || WorkspaceGrid.Visibility != Visibility.Visible
                || (!inText && IsTextInputFocused()))
            {
                return;
            }

            // Handled is set only when the action runs. A skipped shortcut leaves the key event to
            // the focused control, so typing E in the search box still types an E.
            args.Handled = true;
            action();
        };
        KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>
    /// The modifiers the combo requires must all be held, and nothing else.
    /// </summary>
    private static bool ModifiersMatch(VirtualKeyModifiers required)
    {
        bool control = KeyIsDown(VirtualKey.Control);
        bool shift = KeyIsDown(VirtualKey.Shift);
        bool menu = KeyIsDown(VirtualKey.Menu);
        // The Windows key counts as held if either the left or the right key is down. Menu is the
        // Alt key.
        bool win = KeyIsDown(VirtualKey.LeftWindows) || KeyIsDown(VirtualKey.RightWindows);
        // Every modifier must match in both directions. For example, Control required with Shift
        // also held gives false, and Control required with nothing held also gives false.
        return required.HasFlag(VirtualKeyModifiers.Control) == control
            && required.HasFlag(VirtualKeyModifiers.Shift) == shift
            && required.HasFlag(VirtualKeyModifiers.Menu) == menu
            && required.HasFlag(VirtualKeyModifiers.Windows) == win;
    }

    private static bool KeyIsDown(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    /// <summary>True while focus is in an editable control, so bare keys don't hijack typing.</summary>
    private bool IsTextInputFocused()
    {
        // Before the page is in a visual tree XamlRoot is null. Focus then counts as not in a text
        // field.
        return XamlRoot is not null
               && FocusManager.GetFocusedElement(XamlRoot) is TextBox or RichEditBox or PasswordBox or AutoSuggestBox;
    }

    /// <summary>Runs a reading-pane action only when its button is available.</summary>
    private void RunIfReadable(Button button, Action action)
    {
        // Keyboard reply and forward need both an enabled button and a visible action bar.
        // Otherwise the key press does nothing.
        if (button.IsEnabled && DetailActions.Visibility == Visibility.Visible) action();
    }

    /// <summary>Threads the user has ticked, excluding unsupported multi-selection targets.</summary>
    private List<ThreadListItem> SelectedThreads()
    {
        // Rows are FrameworkElements whose Tag holds the thread. Drafts and newsletter bundles
        // never count as targets, and their rows also get no context menu.
        return MessageList.SelectedItems.OfType<FrameworkElement>()
            .Select(e => e.Tag)
            .OfType<ThreadListItem>()
            .Where(t => !t.IsDraft && !t.IsNewsletterBundle)
            .ToList();
    }

    /// <summary>
    /// What a toolbar action applies to: every ticked thread, or — with nothing
    /// ticked — the conversation open in the reading pane.
    /// </summary>
    private IReadOnlyList<ThreadListItem> ActionTargets()
    {
        // While a newsletter bundle is highlighted, toolbar actions get an empty list and do
        // nothing.
        if (_bundleHighlighted) return [];

        var selected = SelectedThreads();
        if (selected.Count > 0) return selected;

        // The fallback to the open conversation applies only if it is in the loaded folder list. A
        // pinned thread outside the loaded page yields an empty list.
        if (_selectedThreadId is { } id
            && _folderThreads.FirstOrDefault(t => t.Id == id) is { } current)
        {
            return [current];
        }

        return [];
    }
}
