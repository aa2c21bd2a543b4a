/*
 * Hosts the app shell: a navigation menu whose items carry tags, a content frame that shows the
 * page for the selected tag, a mailbox sidebar and a splash overlay. Menu clicks, the Ctrl+K
 * command palette and the public Open methods mostly end in NavigateTo. NavigateTo turns a tag
 * into a page type and parameter through PageFor, remembers it as the current tag and selects the
 * matching menu item. The constructor builds a menu with only the fixed items;
 * StartModuleTrackingAsync must run afterwards to load the stored layout and module statuses, and
 * it rebuilds the menu whenever either changes. The sidebar reloads from the email service and
 * writes folder choices into InboxShellState.
 */
using System.Collections.ObjectModel;
using DalroLia.App.Navigation;
using DalroLia.App.Services;
using DalroLia.App.Views;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using DalroLia.Core.Modules;
using DalroLia.Core.Selleno;
using DalroLia.Infrastructure.Selleno;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;

namespace DalroLia.App;

/// <summary>
/// Das Hauptfenster: Modulnavigation (Heute, E-Mail, die eingebauten Module, Webmodule, Hilfe,
/// Einstellungen), der Rahmen der Seiten, die Postfach-Seitenleiste und der Startbildschirm.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Tags are the shared keys of Labels, PageFor and each NavigationViewItem.Tag; NavigateTo logs
    /// a tag that PageFor does not know and ignores it.
    /// </summary>
    private const string TodayTag = "today";
    private const string InboxTag = "inbox";
    private const string SettingsTag = "settings";
    private const string HelpTag = "help";

    /// <summary>Beschriftung und Symbol der festen Navigationseinträge.</summary>
    private static readonly Dictionary<string, (string Label, string Glyph)> Labels = new()
    {
        [TodayTag] = ("Heute", "\uE80F"),
        [InboxTag] = ("E-Mail", "\uE715"),
        ["automation"] = ("Automatisierung", "\uE945"),
        ["teams"] = ("Teams Chat", "\uE8BD"),
        ["whatsapp"] = ("WhatsApp", "\uE717"),
        ["calendar"] = ("Kalender", "\uE787"),
        ["books"] = ("Bücher", "\uE82D"),
        ["omers"] = ("Ömers Team", "\uE716"),
        ["mappe"] = ("Mappe", "\uE8B7"),
        ["selleno"] = ("Selleno", "\uE7BE"),
        ["bulk"] = ("Serienmail", "\uE89C"),
        [HelpTag] = ("Hilfe", "\uE897"),
        [SettingsTag] = ("Einstellungen", "\uE713"),
    };

    /// <summary>Module, die nur zeigen, solange ihre Zusatzfunktion aktiv ist.</summary>
    private static readonly Dictionary<string, OptionalModule> ModuleOfTag = new()
    {
        ["teams"] = OptionalModule.MicrosoftTenant,
        ["whatsapp"] = OptionalModule.WhatsAppCloud,
        ["calendar"] = OptionalModule.GoogleCalendar,
    };

    /// <summary>
    /// Set once in the constructor and read only by OpenMorningBriefingIfDueAsync.
    /// </summary>
    private readonly bool _startedInBackground;
    /// <summary>
    /// Expansion state of account rows in the sidebar, keyed by the row's Key. A click toggles it,
    /// and it is passed to FlattenMailboxes on every reload, so it survives the list being rebuilt.
    /// </summary>
    private readonly Dictionary<string, bool> _expanded = new(StringComparer.Ordinal);
    /// <summary>
    /// Optional modules reported inactive. RebuildNavigationAsync drops every tag whose ModuleOfTag
    /// entry is in this set. The set starts empty, so nothing is filtered until statuses arrive,
    /// and a module missing from the statuses counts as active.
    /// </summary>
    private HashSet<OptionalModule> _inactive = [];
    /// <summary>
    /// Last tag opened through NavigateTo or OpenSettingsSection. BuildNavigation selects it again
    /// after clearing the menu; otherwise a rebuild would leave no item highlighted.
    /// </summary>
    private string? _currentTag;

    public MainWindow(bool startedInBackground)
    {
        _startedInBackground = startedInBackground;
        InitializeComponent();
        // The sidebar is visible only while the frame shows InboxPage; every other page type
        // collapses it.
        ContentFrame.Navigated += (_, e) => MailboxList.Visibility =
            e.SourcePageType == typeof(InboxPage) ? Visibility.Visible : Visibility.Collapsed;
        // The reload sets MailboxList.ItemsSource, so it is queued onto the window's dispatcher.
        // The task is discarded; LoadMailboxesAsync catches and logs its own failures.
        InboxShellState.MailboxesChanged += (_, _) => DispatcherQueue.TryEnqueue(() => _ = LoadMailboxesAsync());
        InboxShellState.FolderChanged += (_, _) => DispatcherQueue.TryEnqueue(() => _ = LoadMailboxesAsync());
        // Empty module list and no layout: the menu holds only Today, E-Mail, Automation, Help and
        // Settings until the stored layout is loaded.
        BuildNavigation(Array.Empty<string>(), null);
        // Ctrl+K anywhere in the root grid opens the command palette.
        var palette = new KeyboardAccelerator { Key = Windows.System.VirtualKey.K, Modifiers = Windows.System.VirtualKeyModifiers.Control };
        palette.Invoked += Palette_Invoked;
        RootGrid.KeyboardAccelerators.Add(palette);
    }

    /// <summary>Blendet den Startbildschirm aus, auf Wunsch mit einer kurzen Überblendung.</summary>
    public async Task HideSplashAsync(bool animate = false)
    {
        // An overlay that is already collapsed returns at once, so repeated calls neither animate
        // nor wait.
        if (SplashOverlay.Visibility == Visibility.Collapsed)
        {
            return;
        }

        if (animate)
        {
            var fade = new DoubleAnimation { From = 1, To = 0, Duration = TimeSpan.FromMilliseconds(250) };
            Storyboard.SetTarget(fade, SplashOverlay);
            Storyboard.SetTargetProperty(fade, nameof(UIElement.Opacity));
            var board = new Storyboard();
            board.Children.Add(fade);
            // The TaskCompletionSource turns the storyboard's Completed event into something
            // awaitable, so the overlay collapses only after the 250 ms fade has finished.
            var done = new TaskCompletionSource();
            board.Completed += (_, _) => done.TrySetResult();
            board.Begin();
            await done.Task.ConfigureAwait(true);
        }

        // The fade only changes opacity; collapsing is what removes the overlay from layout.
        SplashOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Folgt der Modulaktivierung und der Modulanordnung: die Navigation zeigt nur aktive, nicht
    /// ausgeblendete Module in der gespeicherten Reihenfolge.
    /// </summary>
    public async Task StartModuleTrackingAsync()
    {
        // Both handlers are attached before the first status read, so a change that arrives during
        // the read is not lost. Each handler switches to the dispatcher before it touches
        // _inactive or the menu.
        var modules = App.Services.GetRequiredService<IModuleActivationService>();
        modules.ActiveModulesChanged += statuses => DispatcherQueue.TryEnqueue(() =>
        {
            _inactive = statuses.Where(s => !s.IsActive).Select(s => s.Module).ToHashSet();
            _ = RebuildNavigationAsync();
        });
        // Layout change notifications rebuild the menu as well.
        ModuleLayoutEvents.Changed += () => DispatcherQueue.TryEnqueue(() => _ = RebuildNavigationAsync());
        try
        {
            // If the status read fails, _inactive keeps its previous value (empty at the first
            // start). Every optional module then shows instead of the start failing.
            var statuses = await modules.GetStatusesAsync().ConfigureAwait(true);
            _inactive = statuses.Where(s => !s.IsActive).Select(s => s.Module).ToHashSet();
        }
        catch (Exception ex)
        {
            AppLog.Warning("Einstellungen", "Modulstatus beim Start nicht gelesen: " + ex.Message);
        }

        // The menu is rebuilt only after the statuses are known; the sidebar then loads without
        // being awaited.
        await RebuildNavigationAsync().ConfigureAwait(true);
        _ = LoadMailboxesAsync();
    }

    /// <summary>Der Start beginnt auf „Heute“.</summary>
    public void OpenHeuteOnColdStart() => NavigateTo(TodayTag);

    /// <summary>
    /// Einmal am Tag: liegt etwas für das Morgen-Briefing vor, zeigt das Fenster „Heute“. Ein Start im
    /// Hintergrund (Autostart) verbraucht das Briefing des Tages nicht.
    /// </summary>
    public async Task OpenMorningBriefingIfDueAsync()
    {
        // A background start returns before ConsumeFirstLaunchAsync, so the day's briefing stays
        // available for the next interactive start.
        if (_startedInBackground)
        {
            return;
        }

        var briefing = App.Services.GetRequiredService<IBriefingService>();
        if (!await briefing.ConsumeFirstLaunchAsync(DateTimeOffset.Now).ConfigureAwait(true))
        {
            return;
        }

        var lines = await briefing.LoadAsync(DateTimeOffset.Now).ConfigureAwait(true);
        // The briefing is consumed at this point even when its content turns out empty; the window
        // then stays on its current page.
        if (MorningBriefing.IsEmpty(lines))
        {
            return;
        }

        // Already on Today: nothing to do, no second navigation.
        if (ContentFrame.Content is not TodayPage)
        {
            NavigateTo(TodayTag);
        }
    }

    /// <summary>Öffnet das Modul hinter einem Navigations-Tag.</summary>
    public void NavigateTo(string tag)
    {
        // A null page means an unknown tag. It is logged, and the current tag and the menu
        // selection stay as they were.
        var (page, parameter) = PageFor(tag);
        if (page is null)
        {
            AppLog.Warning("Start", "Unbekanntes Navigationsziel: " + tag);
            return;
        }

        _currentTag = tag;
        SelectNavItem(tag);
        // Only a missing folder is seeded, so a folder chosen earlier, for example by OpenMailbox,
        // is kept.
        if (page == typeof(InboxPage) && InboxShellState.FolderKey is null)
        {
            // Noch kein Ordner gewählt: die Mailliste beginnt mit dem Posteingang aller Konten.
            InboxShellState.SelectFolder(InboxShellState.AllAccounts, InboxTag, string.Empty, string.Empty);
        }

        // 'omers' maps to the same InboxPage as 'inbox' in PageFor; this team filter request is
        // the only difference.
        if (tag == "omers")
        {
            // Ömers Team: die Mailliste mit den mir zugewiesenen Unterhaltungen.
            InboxShellState.RequestTeamFilter(TeamFilter.Mine);
        }

        // Same page type and same parameter as last time: instead of navigating again, the open
        // page applies the pending request. Example: with the inbox open, 'omers' arrives here
        // (InboxPage, null parameter both times) and applies TeamFilter.Mine. A Teams page opens
        // the chat set by OpenTeamsChat.
        if (ContentFrame.Content?.GetType() == page && Equals(parameter, _lastParameter))
        {
            if (ContentFrame.Content is TeamsChatPage teams)
            {
                teams.OpenRequestedChat();
            }
            else if (ContentFrame.Content is InboxPage inbox)
            {
                inbox.ApplyRequestedTeamFilter();
            }

            return;
        }

        // Updated only when a real page change follows.
        _lastParameter = parameter;
        // Web module pages are cached per tag. A cached page with KeepAlive is set straight as
        // Content instead of going through ContentFrame.Navigate, so the sidebar is collapsed here
        // explicitly. Whatsapp and selleno also pass their tag as parameter, but their
        // SiteWebViewPage is never stored in this cache.
        if (parameter is string key && _webModulePages.TryGetValue(key, out var kept) && kept.KeepAlive)
        {
            // „Seite im Hintergrund offen halten“: dieselbe Seite, die Webansicht lädt nicht neu.
            ContentFrame.Content = kept;
            MailboxList.Visibility = Visibility.Collapsed;
            return;
        }

        ContentFrame.Navigate(page, parameter);
        // Each newly opened WebModulePage is remembered under its tag, so a later visit can reuse
        // it when KeepAlive is set.
        if (ContentFrame.Content is WebModulePage opened)
        {
            _webModulePages[tag] = opened;
        }
    }

    /// <summary>
    /// Parameter of the last real navigation; together with the page type it decides whether
    /// NavigateTo reuses the open page.
    /// </summary>
    private object? _lastParameter;
    /// <summary>
    /// Tag-keyed WebModulePage instances, compared by ordinal string comparison.
    /// </summary>
    private readonly Dictionary<string, WebModulePage> _webModulePages = new(StringComparer.Ordinal);

    /// <summary>Öffnet ein Postfach-Ordner und, wenn angegeben, eine Konversation darin.</summary>
    public void OpenMailbox(Guid accountId, string folderKey, Guid? threadId)
    {
        // A thread request is recorded only when a thread id is given; the folder is selected in
        // every case.
        if (threadId is { } thread)
        {
            InboxShellState.RequestOpenThread(accountId, thread);
        }

        InboxShellState.SelectFolder(accountId, folderKey, string.Empty, string.Empty);
        // With the inbox already open, only the shared state changes. Otherwise NavigateTo opens
        // it, and because FolderKey was just set, NavigateTo does not replace it with the
        // all-accounts inbox.
        if (ContentFrame.Content is not InboxPage)
        {
            NavigateTo(InboxTag);
        }
    }

    /// <summary>Öffnet die Einstellungen an einem Abschnitt.</summary>
    public void OpenSettingsSection(string section)
    {
        // Settings skips NavigateTo and always navigates anew, even when SettingsPage is already
        // open; the section stays in SettingsFocus.Section. _lastParameter is reset to match the
        // null parameter that PageFor gives settings.
        SettingsFocus.Section = section;
        _lastParameter = null;
        _currentTag = SettingsTag;
        SelectNavItem(SettingsTag);
        ContentFrame.Navigate(typeof(SettingsPage));
    }

    /// <summary>Impressum oder Datenschutz.</summary>
    public void OpenLegal(string tab)
    {
        // An open LegalPage only switches tab; otherwise the tab becomes the navigation parameter.
        // This path does not change _currentTag or the menu selection.
        if (ContentFrame.Content is LegalPage legal)
        {
            legal.Show(tab);
            return;
        }

        ContentFrame.Navigate(typeof(LegalPage), tab);
    }

    public void OpenTeamsChat(Guid chatId)
    {
        // The chat id is left in TeamsChatNavigation. If the Teams page is already open,
        // NavigateTo calls OpenRequestedChat on it instead of navigating.
        TeamsChatNavigation.RequestedChatId = chatId;
        NavigateTo("teams");
    }

    /// <summary>Zeitleiste eines Kontakts.</summary>
    public void OpenPerson(string address) => ContentFrame.Navigate(typeof(PersonPage), address);

    /// <summary>Der Posteingang eines Kontos oder aller Konten, gefiltert auf die zurückgestellten Unterhaltungen.</summary>
    public void OpenSnoozedInbox(Guid? accountId)
    {
        // The filter is requested before the folder is opened; a null account selects
        // InboxShellState.AllAccounts.
        InboxShellState.RequestTeamFilter(TeamFilter.Snoozed);
        OpenMailbox(accountId ?? InboxShellState.AllAccounts, InboxTag, null);
    }

    /// <summary>
    /// Öffnet eine Selleno-Stunde, -Aufgabe oder -Seite über ein BrowserTicket: in der Selleno-Ansicht
    /// oder, mit <paramref name="external"/>, im Standardbrowser.
    /// </summary>
    public async Task OpenSellenoResourceAsync(SellenoResource resource, bool external)
    {
        // No token means no Selleno connection, so the integrations section of the settings opens
        // instead.
        var (baseUrl, token) = await App.Services.GetRequiredService<SellenoSyncService>().GetConnectionAsync().ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(token))
        {
            OpenSettingsSection("integrations");
            return;
        }

        using var client = new SellenoBrowserTicketClient(baseUrl);
        var open = new SellenoResourceOpen();
        // If the ticket request fails or gives no URL, the Selleno dashboard at the base address
        // is opened instead, so the user still gets a page.
        if (!await open.OpenResourceAsync(resource, client, token).ConfigureAwait(true) || open.WebViewUrl is not { } url)
        {
            AppLog.Warning("Selleno", "Selleno-Ziel nicht freigegeben; die Startseite öffnet.");
            open.OpenDashboard(baseUrl);
            url = open.WebViewUrl!;
        }

        await OpenSellenoUrlAsync(url, external).ConfigureAwait(true);
    }

    /// <summary>Öffnet eine Selleno-Seite (auf die gespeicherte Adresse umgesetzt) in der Selleno-Ansicht.</summary>
    public async Task OpenSellenoPageAsync(string? url)
    {
        var (baseUrl, _) = await App.Services.GetRequiredService<SellenoSyncService>().GetConnectionAsync().ConfigureAwait(true);
        // Rebase maps the URL onto the stored base address; a null result falls back to the base
        // address itself.
        await OpenSellenoUrlAsync(SellenoLinks.Rebase(url, baseUrl) ?? baseUrl, external: false).ConfigureAwait(true);
    }

    private async Task OpenSellenoUrlAsync(string url, bool external)
    {
        // An address that does not parse as absolute is ignored without a message.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var target))
        {
            return;
        }

        if (external)
        {
            // External opens go to the system's default handler for the URI.
            await Windows.System.Launcher.LaunchUriAsync(target);
            return;
        }

        // Opens or reuses the SiteWebViewPage for 'selleno'; the target is handed to it only if
        // the frame really holds that page type.
        NavigateTo("selleno");
        (ContentFrame.Content as SiteWebViewPage)?.OpenTarget(target);
    }

    // ---------------------------------------------------------------- navigation

    private static (Type? Page, object? Parameter) PageFor(string tag) => tag switch
    {
        TodayTag => (typeof(TodayPage), null),
        InboxTag or "omers" => (typeof(InboxPage), null),
        SettingsTag => (typeof(SettingsPage), null),
        HelpTag => (typeof(HelpPage), null),
        "teams" => (typeof(TeamsChatPage), null),
        "automation" => (typeof(AutomationPage), null),
        "calendar" => (typeof(CalendarPage), null),
        "books" => (typeof(BooksPage), null),
        "mappe" => (typeof(MappePage), null),
        "bulk" => (typeof(BulkMailPage), null),
        "whatsapp" or "selleno" => (typeof(SiteWebViewPage), tag),
        _ when WebModules.IdFromTag(tag) is not null => (typeof(WebModulePage), tag),
        _ => (null, null),
    };

    /// <summary>
    /// Loads the stored layout and filters it twice: tags the user hid, and optional modules listed
    /// in _inactive. Example: order [teams, books, bulk] with bulk hidden and MicrosoftTenant
    /// inactive leaves [books]. A failure is logged and the current menu stays.
    /// </summary>
    private async Task RebuildNavigationAsync()
    {
        try
        {
            var settings = App.Services.GetRequiredService<SettingsService>();
            var layout = await new ModuleLayoutStore(key => settings.GetPlainAsync(key), settings.SavePlainAsync).LoadAsync().ConfigureAwait(true);
            var tags = layout.Order
                .Where(tag => !layout.IsHidden(tag))
                .Where(tag => !ModuleOfTag.TryGetValue(tag, out var module) || !_inactive.Contains(module))
                .ToList();
            BuildNavigation(tags, layout);
        }
        catch (Exception ex)
        {
            AppLog.Error("Start", "Navigation konnte nicht aufgebaut werden.", ex);
        }
    }

    /// <summary>
    /// Clears and refills both menu collections. Today, E-Mail and Automation always lead and Help
    /// and Settings always sit in the footer, whatever moduleTags holds. Each module tag takes its
    /// label from Labels, or else from the web module whose NavTag matches; a tag found in neither
    /// is skipped.
    /// </summary>
    private void BuildNavigation(IReadOnlyList<string> moduleTags, ModuleLayoutState? layout)
    {
        Nav.MenuItems.Clear();
        Nav.FooterMenuItems.Clear();
        Nav.MenuItems.Add(Item(TodayTag, Labels[TodayTag].Label, Labels[TodayTag].Glyph));
        Nav.MenuItems.Add(Item(InboxTag, Labels[InboxTag].Label, Labels[InboxTag].Glyph));
        Nav.MenuItems.Add(Item("automation", Labels["automation"].Label, Labels["automation"].Glyph));
        foreach (var tag in moduleTags)
        {
            if (Labels.TryGetValue(tag, out var label))
            {
                Nav.MenuItems.Add(Item(tag, label.Label, label.Glyph));
            }
            else if (layout?.WebModules.FirstOrDefault(m => WebModules.NavTag(m) == tag) is { } web)
            {
                Nav.MenuItems.Add(Item(tag, web.Title, web.Glyph));
            }
        }

        Nav.FooterMenuItems.Add(Item(HelpTag, Labels[HelpTag].Label, Labels[HelpTag].Glyph));
        Nav.FooterMenuItems.Add(Item(SettingsTag, Labels[SettingsTag].Label, Labels[SettingsTag].Glyph));
        // Restores the highlight that clearing the menu removed.
        if (_currentTag is not null)
        {
            SelectNavItem(_currentTag);
        }
    }

    private static NavigationViewItem Item(string tag, string label, string glyph) => new()
    {
        Tag = tag,
        Content = label,
        Icon = new FontIcon { Glyph = glyph },
    };

    /// <summary>
    /// Searches the main and the footer items by Tag. With no match, SelectedItem becomes null and
    /// no item is highlighted.
    /// </summary>
    private void SelectNavItem(string tag) =>
        Nav.SelectedItem = Nav.MenuItems.Concat(Nav.FooterMenuItems)
            .OfType<NavigationViewItem>()
            .FirstOrDefault(item => item.Tag as string == tag);

    private void Nav_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        // Any other tag goes straight to NavigateTo.
        if (args.InvokedItemContainer?.Tag is "selleno")
        {
            // Selleno beginnt an der gespeicherten Adresse, ohne sie an der Standardadresse.
            _ = OpenSellenoPageAsync(null);
        }
        else if (args.InvokedItemContainer?.Tag is string tag)
        {
            NavigateTo(tag);
        }
    }

    // ---------------------------------------------------------------- command palette (Strg+K)

    /// <summary>Die Befehlspalette: Mails, Teams-Chats, Bücher, Einstellungen und WhatsApp durchsuchen und öffnen.</summary>
    private async void Palette_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Marked handled first, so the key press is not processed further.
        args.Handled = true;
        IReadOnlyList<PaletteItem> items;
        try
        {
            // If the items cannot be loaded, the palette does not open; the failure is only
            // logged.
            items = await App.Services.GetRequiredService<ICommandPaletteService>().LoadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppLog.Warning("Start", "Befehlspalette nicht geladen: " + ex.Message);
            return;
        }

        var box = new AutoSuggestBox { PlaceholderText = "Mails, Chats, Bücher, Einstellungen …", DisplayMemberPath = nameof(PaletteItem.Title) };
        var dialog = new ContentDialog { Title = "Suchen", Content = box, CloseButtonText = "Schließen", XamlRoot = Content.XamlRoot };
        // Found flattens the groups from CommandPalette.Search into one suggestion list; the empty
        // query fills the initial list.
        List<PaletteItem> Found(string text) => CommandPalette.Search(text, items).SelectMany(g => g.Items).ToList();
        box.ItemsSource = Found(string.Empty);
        box.TextChanged += (_, e) =>
        {
            // Only typing refreshes the suggestions; text that changes for any other reason, such
            // as picking a suggestion, leaves the list alone.
            if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput) box.ItemsSource = Found(box.Text);
        };
        PaletteItem? chosen = null;
        box.QuerySubmitted += (_, e) =>
        {
            // Enter without a picked suggestion takes the first match for the typed text. With no
            // match, chosen stays null and nothing opens.
            chosen = e.ChosenSuggestion as PaletteItem ?? Found(box.Text).FirstOrDefault();
            dialog.Hide();
        };
        // The chosen item opens only after the dialog has closed.
        await dialog.ShowAsync();
        if (chosen is not null)
        {
            OpenPaletteItem(chosen);
        }
    }

    private void OpenPaletteItem(PaletteItem item)
    {
        // The meaning of Arg depends on Kind: 'mail' needs exactly 'accountGuid|threadGuid',
        // 'teams' a chat Guid, 'settings' a section name. Unparsable args and unknown kinds do
        // nothing; for example, 'a|b|c' matches no two-part pattern.
        switch (item.Kind)
        {
            case "mail" when item.Arg.Split('|') is [var account, var thread]
                             && Guid.TryParse(account, out var accountId) && Guid.TryParse(thread, out var threadId):
                OpenMailbox(accountId, InboxTag, threadId);
                break;
            case "teams" when Guid.TryParse(item.Arg, out var chatId):
                OpenTeamsChat(chatId);
                break;
            case "book":
                NavigateTo("books");
                break;
            case "settings":
                OpenSettingsSection(item.Arg);
                break;
            case "whatsapp":
                NavigateTo("whatsapp");
                break;
        }
    }

    // ---------------------------------------------------------------- mailbox sidebar

    private async Task LoadMailboxesAsync()
    {
        try
        {
            // Finds the sidebar key of the folder selected in InboxShellState by account id and
            // folder key among the account children, so the list can mark it; null if none
            // matches.
            var roots = await App.Services.GetRequiredService<IEmailInboxService>().GetAccountTreeAsync().ConfigureAwait(true);
            var selected = roots.SelectMany(account => account.Children)
                .FirstOrDefault(folder => folder.AccountId == InboxShellState.AccountId && folder.FolderKey == InboxShellState.FolderKey)
                ?.Key;
            MailboxList.ItemsSource = InboxSidebarItem.FlattenMailboxes(roots, _expanded, selected);
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", "Postfachliste nicht geladen: " + ex.Message);
        }
    }

    private void MailboxList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not InboxSidebarItem item)
        {
            return;
        }

        // An account row only toggles its expansion and reloads the whole list.
        if (item.IsAccount)
        {
            _expanded[item.Key] = !item.IsExpanded;
            _ = LoadMailboxesAsync();
            return;
        }

        // A folder row records the selection together with its own title and the title of its
        // account row, looked up in the current list; an empty string if that row is missing.
        if (item.IsFolder && item.AccountId is { } accountId && item.FolderKey is { } folderKey)
        {
            var account = (MailboxList.ItemsSource as ObservableCollection<InboxSidebarItem>)?
                .FirstOrDefault(row => row.IsAccount && row.AccountId == accountId)?.Title ?? string.Empty;
            InboxShellState.SelectFolder(accountId, folderKey, item.Title, account);
        }
    }

    /// <summary>Kontextmenü der Seitenleiste: Ordner im Konto anlegen, Server-Ordner umbenennen oder löschen.</summary>
    private void MailboxList_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // Only rows with an account id get a menu; the pattern also captures the element the
        // flyout is anchored to.
        if (e.OriginalSource is not FrameworkElement { DataContext: InboxSidebarItem { AccountId: { } accountId } item } target)
        {
            return;
        }

        var menu = new MenuFlyout();
        if (item.IsAccount)
        {
            menu.Items.Add(FolderMenuItem("Neuer Ordner …", async () =>
            {
                if (await AskFolderNameAsync("Neuer Ordner", string.Empty) is { } name)
                    await RunFolderActionAsync(folders => folders.CreateAsync(accountId, name));
            }));
        }
        else if (item.IsFolder && item.FolderKey is { } folderKey && MailboxFolderPolicy.CanRename(folderKey))
        {
            menu.Items.Add(FolderMenuItem("Umbenennen …", async () =>
            {
                if (await AskFolderNameAsync("Ordner umbenennen", item.Title) is { } name)
                    await RunFolderActionAsync(folders => folders.RenameAsync(accountId, folderKey, name), folderKey);
            }));
            menu.Items.Add(FolderMenuItem("Löschen", async () =>
            {
                // Deleting asks for confirmation first, with Cancel as the default button.
                var confirm = new ContentDialog
                {
                    Title = "Ordner löschen",
                    Content = $"„{item.Title}“ mit allen Mails darin auf dem Server löschen?",
                    PrimaryButtonText = "Löschen",
                    CloseButtonText = "Abbrechen",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = Content.XamlRoot,
                };
                if (await confirm.ShowAsync() == ContentDialogResult.Primary)
                    await RunFolderActionAsync(folders => folders.DeleteAsync(accountId, folderKey), folderKey);
            }));
        }

        // A row with no applicable action shows no menu and leaves the event unhandled.
        if (menu.Items.Count > 0)
        {
            menu.ShowAt(target, e.GetPosition(target));
            e.Handled = true;
        }
    }

    private static MenuFlyoutItem FolderMenuItem(string text, Func<Task> action)
    {
        var item = new MenuFlyoutItem { Text = text };
        // The click awaits the action; RunFolderActionAsync turns service failures into a dialog.
        item.Click += async (_, _) => await action();
        return item;
    }

    private async Task<string?> AskFolderNameAsync(string title, string current)
    {
        var box = new TextBox { Text = current, PlaceholderText = "Ordnername" };
        var dialog = new ContentDialog
        {
            Title = title,
            Content = box,
            PrimaryButtonText = "OK",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };
        // Cancel or blank input gives null; otherwise the name trimmed, for example "  Archiv "
        // becomes "Archiv".
        return await dialog.ShowAsync() == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(box.Text)
            ? box.Text.Trim()
            : null;
    }

    /// <summary>Führt die Ordneraktion aus; war der Ordner offen, zeigt die Liste danach den Posteingang.</summary>
    private async Task RunFolderActionAsync(Func<IMailboxFolderService, Task> action, string? folderKey = null)
    {
        try
        {
            var folders = App.Services.GetRequiredService<IMailboxFolderService>();
            // The service call runs on the thread pool; ConfigureAwait(true) brings the rest back
            // to the UI context for the state changes and the dialog.
            await Task.Run(() => action(folders)).ConfigureAwait(true);
            // After renaming or deleting the open folder, the selection would still point at the
            // old key, so it falls back to the inbox of the open account. Creating a folder passes
            // no key and skips this.
            if (folderKey is not null && InboxShellState.FolderKey == folderKey && InboxShellState.AccountId is { } open)
            {
                InboxShellState.SelectFolder(open, InboxTag, string.Empty, InboxShellState.AccountLabel);
            }

            // The constructor listens to this event and reloads the sidebar.
            InboxShellState.NotifyMailboxesChanged();
        }
        catch (Exception ex)
        {
            AppLog.Error("E-Mail", "Ordneraktion fehlgeschlagen.", ex);
            await new ContentDialog
            {
                Title = "Ordner",
                Content = ex.Message,
                CloseButtonText = "OK",
                XamlRoot = Content.XamlRoot,
            }.ShowAsync();
        }
    }
}
