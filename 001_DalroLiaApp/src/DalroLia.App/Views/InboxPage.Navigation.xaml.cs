/*
 * Builds several parts of the mail inbox page: a warning box in a message header for phishing
 * findings, the undo-send bar and its Escape shortcut, the follow-up reminder menus, page setup
 * and navigation hooks, keyboard selection in the message list, and the offer to add a date found
 * in a message to the calendar. The page subscribes to the shell's FolderChanged and the undo
 * controller's Changed events when navigated to and unsubscribes when navigated away. Both events
 * lead back to LoadSelectedFolderAsync or UpdateUndoBar. Follow-up actions write through
 * IFollowUpService and then reload the folder, so the list shows the new state.
 */
using System.Windows.Input;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using DalroLia.App.Navigation;
using DalroLia.App.Services;
using DalroLia.Core.Calendar;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using DalroLia.Core.Teams;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;

namespace DalroLia.App.Views;

public sealed partial class InboxPage : Page
{
    private static void AppendSafetyCore(StackPanel header, MessageViewModel msg)
    {
        // The sender's display name, address and HTML body are analysed together; with no findings
        // the header gets nothing added, not even an empty box.
        var findings = PhishingHints.Analyze(msg.FromDisplay, msg.FromAddress, msg.BodyHtml);
        if (findings.Count == 0) return;
        var stack = new StackPanel { Spacing = 4 };
        foreach (var f in findings)
        {
            // One line per finding: a display-name spoof uses the name text and any other kind
            // uses the link text, both showing what was displayed against the real host.
            stack.Children.Add(new TextBlock
            {
                Text = f.Kind == PhishingKind.DisplayNameSpoof
                    ? Strings.Format("Reading_PhishName", f.Shown, f.ActualHost)
                    : Strings.Format("Reading_PhishLink", f.Shown, f.ActualHost),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 122, 31, 18)),
            });
        }
        // The findings sit in a bordered box with only a 3-pixel left edge, added after whatever
        // the header already holds.
        header.Children.Add(new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 232, 224)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 242, 107, 58)),
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(10, 8, 10, 8),
            Child = stack,
        });
    }
}
// MARK: Zurücknehmen

public sealed partial class InboxPage
{
    private void EnsureUndoHook()
    {
        // The flag keeps repeated navigations from subscribing twice; OnNavigatedFrom clears it,
        // so the next visit subscribes again.
        if (_undoHooked) return;
        _undoHooked = true;
        App.Services.GetRequiredService<UndoSendController>().Changed += OnUndoChanged;
    }

    /// <summary>
    /// Changed may be raised from any thread, so the update is queued onto the page's dispatcher
    /// before the bar is touched.
    /// </summary>
    private void OnUndoChanged(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(UpdateUndoBar);

    private void UpdateUndoBar()
    {
        var undo = App.Services.GetRequiredService<UndoSendController>();
        var holding = undo.IsHolding;
        UndoBar.Visibility = holding ? Visibility.Visible : Visibility.Collapsed;

        // Gerade abgelaufen: Ergebnis melden (ungültige Empfänger o.ä.).
        if (_undoWasHolding && !holding)
        {
            var error = undo.Error;
            if (error is not null)
                ShowStatus("Senden fehlgeschlagen: " + error, AppLogLevel.Error, persist: true);
            else if (undo.DraftId is null)
            {
                ShowStatus("Gesendet.", AppLogLevel.Info, persist: true);
                // After a real send, mailbox counts and the current folder are refreshed so the
                // sent message shows up.
                InboxShellState.NotifyMailboxesChanged();
                _ = LoadSelectedFolderAsync();
            }
        }
        _undoWasHolding = holding;
    }

    private void Inbox_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only Escape while a send is being held is handled; any other key passes through
        // untouched.
        if (e.Key != Windows.System.VirtualKey.Escape) return;
        var undo = App.Services.GetRequiredService<UndoSendController>();
        if (!undo.IsHolding) return;
        // In der Suche Esc bedeutet "Suche leeren" — nicht zurücknehmen.
        if (SearchBox.FocusState != FocusState.Unfocused &&
            !string.IsNullOrEmpty(SearchBox.Text)) return;
        // When Cancel fails the message has already left, so the key stays unhandled and other
        // controls still receive it.
        if (!undo.Cancel()) return;
        e.Handled = true;
        // The controller still holds the draft id after cancelling, and that id is what
        // OpenHeldDraft reads.
        OpenHeldDraft(undo);
    }

    private void UndoSend_Click(object sender, RoutedEventArgs e)
    {
        var undo = App.Services.GetRequiredService<UndoSendController>();
        // Same cancel as the Escape shortcut, but a failure is reported, because the user clicked
        // deliberately.
        if (!undo.Cancel())
        {
            ShowStatus("Die Nachricht ist bereits auf dem Weg.", AppLogLevel.Warning, persist: true);
            return;
        }
        OpenHeldDraft(undo);
    }

    private void OpenHeldDraft(UndoSendController undo)
    {
        // Without a draft id there is nothing to reopen, so no navigation happens.
        if (undo.DraftId is not { } id) return;
        Frame.Navigate(typeof(ComposePage),
            new ComposeNavArgs { AccountId = undo.AccountId, DraftId = id });
    }
    private void OpenNewsletterFolder(ThreadListItem bundle)
    {
        // The account comes from the bundle unless its id is Guid.Empty, then from the shell's
        // current account, and finally from the all-accounts entry.
        var aid = bundle.AccountId != Guid.Empty ? bundle.AccountId : InboxShellState.AccountId ?? InboxShellState.AllAccounts;
        // The shell's label wins when it has text; otherwise the bundle's label is used.
        var label = string.IsNullOrWhiteSpace(InboxShellState.AccountLabel) ? bundle.AccountLabel : InboxShellState.AccountLabel;
        InboxShellState.SelectFolder(aid, "newsletter", InboxFolderPlacement.DisplayTitle("newsletter"), label);
    }

}

// MARK: Erinnerung

public sealed partial class InboxPage
{
    private void FollowUpMenu_Opening(object? sender, object e)
    {
        // The menu is rebuilt on every opening, so each offered time is worked out from the
        // current clock.
        FollowUpMenu.Items.Clear();
        foreach (var (label, at) in FollowUpOptions.For(DateTime.Now))
        {
            // Each entry shows its label and the resulting time as abbreviated weekday, day.month.
            // and hour:minute.
            var item = new MenuFlyoutItem { Text = $"{label}  ·  {at:ddd dd.MM. HH:mm}" };
            item.Click += async (_, _) => await SetFollowUpAsync(new DateTimeOffset(at));
            FollowUpMenu.Items.Add(item);
        }

        FollowUpMenu.Items.Add(new MenuFlyoutSeparator());
        var pick = new MenuFlyoutItem { Text = "Datum wählen …" };
        pick.Click += async (_, _) => await RemindIfNoReplyWithDialogAsync();
        FollowUpMenu.Items.Add(pick);

        // Eine aufhebbare Erinnerung gibt's nur, wo an der Nachricht eine steht.
        var current = _folderThreads.FirstOrDefault(t => t.Id == _selectedThreadId)?.FollowUpUntil;
        if (current is not null)
        {
            var clear = new MenuFlyoutItem { Text = "Erinnerung aufheben" };
            clear.Click += async (_, _) => await ClearFollowUpAsync();
            FollowUpMenu.Items.Add(clear);
        }
    }

    /// <summary>
    /// Offers the same choices as the toolbar menu for a context menu. The targets only decide
    /// whether the clear entry appears; the clicks act on ActionTargets() at the moment of
    /// clicking.
    /// </summary>
    private MenuFlyoutSubItem BuildFollowUpSubMenu(IReadOnlyList<ThreadListItem> targets)
    {
        var sub = new MenuFlyoutSubItem
        {
            Text = "Erinnere mich, wenn keine Antwort kommt",
            Icon = new FontIcon { Glyph = "\uE787" },
        };
        foreach (var (label, at) in FollowUpOptions.For(DateTime.Now))
        {
            var item = new MenuFlyoutItem { Text = $"{label}  ·  {at:ddd dd.MM. HH:mm}" };
            item.Click += async (_, _) => await SetFollowUpAsync(new DateTimeOffset(at));
            sub.Items.Add(item);
        }

        sub.Items.Add(new MenuFlyoutSeparator());
        var pick = new MenuFlyoutItem { Text = "Datum wählen …" };
        pick.Click += async (_, _) => await RemindIfNoReplyWithDialogAsync();
        sub.Items.Add(pick);

        // The clear entry appears when any one of the targets carries a reminder.
        if (targets.Any(t => t.FollowUpUntil is not null))
        {
            var clear = new MenuFlyoutItem { Text = "Erinnerung aufheben" };
            clear.Click += async (_, _) => await ClearFollowUpAsync();
            sub.Items.Add(clear);
        }
        return sub;
    }

    private async Task SetFollowUpAsync(DateTimeOffset until)
    {
        // Acts on the multi-selection, and falls back to the selected thread when that is empty;
        // with neither, nothing happens.
        var ids = ActionTargets().Select(t => t.Id).ToList();
        if (ids.Count == 0 && _selectedThreadId is { } current) ids.Add(current);
        if (ids.Count == 0) return;
        try
        {
            var follow = App.Services.GetRequiredService<IFollowUpService>();
            // Sets are awaited one at a time. If one fails, the ones before it stay set, the
            // reload is skipped and the error is shown instead.
            foreach (var id in ids) await follow.SetAsync(id, until);
            ShowStatus($"Erinnerung bis {until.LocalDateTime:ddd dd.MM. HH:mm}, falls keine Antwort kommt.",
                AppLogLevel.Debug, persist: true);
            await LoadSelectedFolderAsync();
        }
        catch (Exception ex)
        {
            ShowStatus("Erinnerung fehlgeschlagen: " + ex.Message, AppLogLevel.Error, persist: true);
        }
    }

    private async Task ClearFollowUpAsync()
    {
        // Only targets that carry a reminder are cleared. With none, the selected thread is tried,
        // and an empty list still leads to a reload.
        var ids = ActionTargets().Where(t => t.FollowUpUntil is not null)
            .Select(t => t.Id).ToList();
        if (ids.Count == 0 && _selectedThreadId is { } current) ids.Add(current);
        try
        {
            var follow = App.Services.GetRequiredService<IFollowUpService>();
            foreach (var id in ids) await follow.ClearAsync(id);
            await LoadSelectedFolderAsync();
        }
        catch (Exception ex)
        {
            ShowStatus("Erinnerung aufheben fehlgeschlagen: " + ex.Message, AppLogLevel.Error, persist: true);
        }
    }

    private async void BlockSender_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing while no thread is selected.
        if (_selectedThreadId is { } id) await ToggleBlockSenderAsync(id);
    }
}
public sealed partial class InboxPage
{
    private readonly MenuFlyout _rowMenu = new();
    private readonly Dictionary<Guid, IReadOnlyList<MailFolderInfo>> _folderCache = new();

    // MARK: Routing
    private readonly HashSet<Guid> _folderPrefetch = new();

    // MARK: Mehrfachauswahl
    private HashSet<Guid> _selectedIds = new();

    // MARK: Ansichten und Sortieren
    private IReadOnlyList<string> _ownAddresses = Array.Empty<string>();

    // MARK: Suche
    private MailSearchQuery _searchQuery = MailSearchQuery.Parse(null);
    private IReadOnlyCollection<Guid> _serverHits = Array.Empty<Guid>();
    private string _lastAutoServerQuery = string.Empty;
    private DateTime _lastAutoServerAt = DateTime.MinValue;

    // MARK: Übersetzen
    private readonly Dictionary<Guid, string> _translations = new();
    private IReadOnlyList<ThreadListItem> _folderThreads = Array.Empty<ThreadListItem>();
    /// <summary>
    /// The first batch shows 50 threads of the loaded folder list.
    /// </summary>
    private int _visibleCount = 50;
    private double _lastAutoLoadExtent = -1;
    private string _detailAccountLabel = string.Empty;
    private readonly HashSet<Guid> _expandedMessages = new();
    private readonly Dictionary<Guid, MessageCardParts> _cards = new();

    /// <summary>
    /// InitializeComponent must run first, because the banner controller and the chip and list
    /// setup use controls from the XAML.
    /// </summary>
    public InboxPage()
    {
        InitializeComponent();
        _banner = new StatusBannerController(StatusBanner, StatusText, StatusCloseButton, "E-Mail");
        _inbox = App.Services.GetRequiredService<IEmailInboxService>();
        _accounts = App.Services.GetRequiredService<IEmailAccountService>();
        _unsubscribe = App.Services.GetRequiredService<IEmailUnsubscribeService>();
        _remoteContent = App.Services.GetRequiredService<IRemoteContentTrustService>();
        _actions = App.Services.GetRequiredService<IEmailMailActionService>();
        _search = App.Services.GetRequiredService<IEmailSearchService>();
        InitializeMailActions();
        BuildFilterChips();
        HookListTheme();
        // PreviewKeyDown tunnels from the page down to its children, so Escape reaches the undo
        // logic before a focused child control can handle it.
        PreviewKeyDown += Inbox_PreviewKeyDown;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        EnsureShellHooks();
        EnsureUndoHook();
        // Syncs the bar and _undoWasHolding with the controller's current state before the first
        // Changed event arrives.
        UpdateUndoBar();
        TakeRequestedTeamFilter();
        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Both handlers point at long-lived event sources, so they are removed here to stop the
        // page from being updated while it is not shown.
        if (_shellHooked)
        {
            InboxShellState.FolderChanged -= OnShellFolderChanged;
            _shellHooked = false;
        }
        if (_undoHooked)
        {
            App.Services.GetRequiredService<UndoSendController>().Changed -= OnUndoChanged;
            _undoHooked = false;
        }
    }

    private void EnsureShellHooks()
    {
        if (_shellHooked) return;
        _shellHooked = true;
        InboxShellState.FolderChanged += OnShellFolderChanged;
    }

    private void OnShellFolderChanged(object? sender, EventArgs e)
    {
        // A team filter requested elsewhere is picked up before the reload, so the reloaded list
        // already uses it.
        TakeRequestedTeamFilter();
        _ = LoadSelectedFolderAsync();
    }

    public void ApplyRequestedTeamFilter()
    {
        TakeRequestedTeamFilter();
        _ = LoadSelectedFolderAsync();
    }

    private void TakeRequestedTeamFilter()
    {
        // When the shell has no filter waiting, the current one and the chip styles stay as they
        // are.
        if (InboxShellState.TakeTeamFilter() is not { } filter) return;
        _teamFilter = filter;
        ApplyChipStyles();
    }
}

// MARK: Listenaktionen

public sealed partial class InboxPage
{
    private void MoveSelection(int delta)
    {
        if (WorkspaceGrid.Visibility != Visibility.Visible || MessageList.Items.Count == 0) return;
        var index = MessageList.SelectedIndex;
        // With nothing selected, moving down starts just above the first item and moving up starts
        // on it, so either direction lands on index 0 first.
        if (index < 0) index = delta > 0 ? -1 : 0;
        // Clamped to the list bounds; for example, with 10 items, index 8 plus 5 stays at 9.
        var target = Math.Clamp(index + delta, 0, MessageList.Items.Count - 1);
        // The flag is set only during the assignment, and the finally resets it even if a
        // selection handler throws.
        _keyboardMove = true;
        try { MessageList.SelectedIndex = target; }
        finally { _keyboardMove = false; }
    }

    private void Attachments_Click(object sender, RoutedEventArgs e) =>
        Frame.Navigate(typeof(AttachmentOverviewPage));
}
public sealed partial class InboxPage
{
    private void UpdateCalendarOffer(ThreadDetail detail)
    {
        // Die angezeigte Nachricht, sonst die neueste — nur was man sieht.
        var message = detail.Messages.FirstOrDefault(m => m.Id == _activeMessageId)
                      ?? detail.Messages.LastOrDefault();

        var body = message?.BodyText;
        // Messages with only HTML are turned into plain text, so the date search sees the same
        // words the reader sees.
        if (string.IsNullOrWhiteSpace(body) && !string.IsNullOrWhiteSpace(message?.BodyHtml))
            body = EmailHtml.ToPlainText(message.BodyHtml!);

        // The result is kept in _offeredDate, because AddToCalendar_Click uses it later instead of
        // searching again.
        _offeredDate = MailDateFinder.Find(body, DateTime.Now);

        // Die Schaltfläche erscheint erst, wo ein Termin vorgeschlagen wird.
        CalendarButton.Visibility = _offeredDate is null ? Visibility.Collapsed : Visibility.Visible;
        // The tooltip is set only when a date was found; when none is found the button is hidden,
        // so an older tooltip is never visible.
        if (_offeredDate is { } match)
            ToolTipService.SetToolTip(CalendarButton, $"In Kalender eintragen · {match.StartLocal:dd.MM.yyyy HH:mm}");
    }

    private async void AddToCalendar_Click(object sender, RoutedEventArgs e)
    {
        if (_offeredDate is not { } match) return;
        try
        {
            // Ohne Microsoft-365-Konto gibt es keinen Kalender, in den man einträgt —
            // das sagen, statt kommentarlos nichts zu tun.
            var accountSource = App.Services.GetRequiredService<DalroLia.Core.Teams.IMicrosoft365AccountSource>();
            var accounts = await accountSource.ListAsync();
            // Prefers the Microsoft 365 account linked to the selected mail account and falls back
            // to the first one listed.
            var own = accounts.FirstOrDefault(a => a.MailAccountId == _selectedAccountId) ?? accounts.FirstOrDefault();
            if (own is null)
            {
                ShowStatus("Kein Microsoft-365-Konto angemeldet. Der Termin kann nicht angelegt werden.", AppLogLevel.Warning, persist: true);
                return;
            }
            var credentials = await App.Services.GetRequiredService<DalroLia.Core.Teams.IMicrosoft365CredentialSource>()
                .GetCredentialsAsync(own);
            // An account without usable credentials gets the same message as having no account.
            if (credentials is null)
            {
                ShowStatus("Kein Microsoft-365-Konto angemeldet. Der Termin kann nicht angelegt werden.", AppLogLevel.Warning, persist: true);
                return;
            }
            // An empty subject becomes "Termin"; the match's source, start and end go along
            // unchanged.
            await App.Services.GetRequiredService<IGraphCalendarClient>()
                .CreateEventAsync(credentials,
                    string.IsNullOrWhiteSpace(DetailSubject.Text) ? "Termin" : DetailSubject.Text,
                    match.Source, match.StartLocal, match.EndLocal);
            ShowStatus($"Termin eingetragen: {match.StartLocal:dd.MM.yyyy HH:mm}.", AppLogLevel.Info, persist: true);
        }
        catch (Exception ex)
        {
            // Any failure from listing accounts, getting credentials or creating the event ends up
            // in the error banner.
            ShowStatus(ex.Message, AppLogLevel.Error, persist: true);
        }
    }
}
