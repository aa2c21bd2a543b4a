/*
 * Builds the settings page. The constructor resolves its services from the app container, fills
 * localized labels, sets toggles from current state and attaches their handlers. The Loaded
 * handler then reads stored values one after another before loading accounts and modules. A button
 * bar switches between section cards through ShowSection, which also saves the chosen section
 * under SettingsTabKey so RestoreSettingsTabAsync can reopen it. Below 900 pixels of width, the
 * bar moves above the content. The module layout part reads order, hidden flags and web modules
 * through a ModuleLayoutStore over the plain settings, draws one row per tag, and after a move or
 * edit raises ModuleLayoutEvents and rebuilds the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Win32;
using DalroLia.App.Navigation;
using DalroLia.App.Services;
using DalroLia.Core.Ai;
using DalroLia.Core.Data;
using DalroLia.Core.Email;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Modules;

namespace DalroLia.App.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Id of the card currently shown. The arrow-key handler looks it up in NavItems to find its
    /// neighbours, and ShowSection only stores ids found there, with accounts as the fallback.
    /// </summary>
    private string _settingsSection = "accounts";
    /// <summary>
    /// Semaphore with an initial and maximum count of one, so a second waiter blocks until the
    /// first holder releases.
    /// </summary>
    private readonly SemaphoreSlim _reloadGate = new(1, 1);
    private readonly SettingToggleGate _notificationsGate = new();
    private readonly SettingToggleGate _remoteContentGate = new();
    /// <summary>
    /// Keyed by OptionalModule, so each module maps to at most one row.
    /// </summary>
    private readonly Dictionary<OptionalModule, ModuleRow> _moduleRows = new();

    /// <summary>
    /// GetRequiredService throws if a type is not registered, so the page cannot be built unless
    /// all six services resolve.
    /// </summary>
    public SettingsPage()
    {
        _settings = App.Services.GetRequiredService<SettingsService>();
        _accounts = App.Services.GetRequiredService<IEmailAccountService>();
        _credentials = App.Services.GetRequiredService<IEmailCredentialStore>();
        _notifications = App.Services.GetRequiredService<MailNotificationService>();
        _remoteContent = App.Services.GetRequiredService<IRemoteContentTrustService>();
        _modules = App.Services.GetRequiredService<IModuleActivationService>();
        // Controls named in XAML exist only after this call, so every label and toggle access
        // below must come after it.
        InitializeComponent();
        WireLegalCard();
        BuildSettingsNav();
        WhatsAppHeaderText.Text = Strings.Get("Settings_WhatsAppHeader");
        WhatsAppInfoText.Text = Strings.Get("Settings_WhatsAppInfo");
        NotificationsToggle.Header = Strings.Get("Settings_Notifications");
        NotificationsToggle.OnContent = Strings.Get("Settings_NotificationsOn");
        NotificationsToggle.OffContent = Strings.Get("Settings_NotificationsOff");
        NotificationsHintText.Text = Strings.Get("Settings_NotificationsHint");
        PrivacyHeaderText.Text = Strings.Get("Settings_PrivacyHeader");
        RemoteContentToggle.Header = Strings.Get("Settings_RemoteContentAutoLoad");
        RemoteContentToggle.OnContent = Strings.Get("Settings_NotificationsOn");
        RemoteContentToggle.OffContent = Strings.Get("Settings_NotificationsOff");
        RemoteContentHintText.Text = Strings.Get("Settings_RemoteContentHint");
        TrustedSendersExpander.Header = Strings.Get("Settings_TrustedSenders");
        ModulesHeaderText.Text = Strings.Get("Settings_ModulesHeader");
        ModulesHintText.Text = Strings.Get("Settings_ModulesHint");
        WireLegalCard();
        NotificationsToggle.Toggled += NotificationsToggle_Toggled;
        // Each IsOn here is assigned before the matching Toggled handler is attached, so setting
        // the initial state does not run the handler and write the value back.
        AutostartToggle.IsOn = BackgroundHost.IsAutostartEnabled();
        CloseToTrayToggle.IsOn = BackgroundHost.CloseToTray;
        AutostartToggle.Toggled += AutostartToggle_Toggled;
        CloseToTrayToggle.Toggled += CloseToTrayToggle_Toggled;
        CompactListToggle.IsOn = ListDensity.Compact;
        CompactListToggle.Toggled += CompactListToggle_Toggled;
        NewestFirstToggle.IsOn = ReadingOrder.NewestFirst;
        NewestFirstToggle.Toggled += NewestFirstToggle_Toggled;
        // Not awaited, because a constructor cannot await. The stored reading order is fetched in
        // the background and may arrive after the page is already shown.
        LoadReadingOrderAsync();
        RemoteContentToggle.Toggled += RemoteContentToggle_Toggled;
        ThemeCombo.Items.Add(Strings.Get("Settings_ThemeLight"));
        ThemeCombo.Items.Add(Strings.Get("Settings_ThemeDark"));
        ThemeCombo.Items.Add(Strings.Get("Settings_ThemeSystem"));
        // Index 2 is the third entry added above, the system theme, which is the default until
        // LoadThemeAsync runs. The selection handler is attached only afterwards, so this default
        // is not treated as a user choice.
        ThemeCombo.SelectedIndex = 2;
        ThemeCombo.SelectionChanged += ThemeCombo_SelectionChanged;
        WireAttention();
        WireIntegrations();
        // Asynchronous loading waits for the Loaded event. The constructor sets up only
        // synchronous state.
        Loaded += SettingsPage_Loaded;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
    }

    /// <summary>
    /// Async void because it is an event handler. The loads run in sequence, so a slow one delays
    /// all later ones. Only the block from the database path to the credential hints is inside try.
    /// An exception there goes to StatusText and skips the rest of that block, while exceptions
    /// from the first eight loads are not caught here.
    /// </summary>
    private async void SettingsPage_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadNotificationsAsync();
        await LoadAttentionAsync();
        await LoadIntegrationsAsync();
        await LoadRemoteContentAsync();
        await LoadThemeAsync();
        await LoadSnippetsAsync();
        await LoadBlockedSendersAsync();
        await LoadLayoutAsync();
        try
        {
            DbPathText.Text = "Pfad: " + DatabaseBootstrap.GetDefaultDatabasePath();
            // Only the presence of each key is checked. The key text itself is not put into the
            // box; the placeholder only signals that a key exists.
            if (await _settings.HasKeyAsync("ai.anthropic.api_key"))
            {
                AnthropicKeyBox.PlaceholderText = "•••• gespeichert (neu eingeben zum Überschreiben)";
            }
            if (await _settings.HasKeyAsync("ai.xai.api_key"))
            {
                XaiKeyBox.PlaceholderText = "•••• gespeichert (neu eingeben zum Überschreiben)";
            }
            if (await _settings.HasKeyAsync("ai.openai_compatible.api_key"))
            {
                OpenAiKeyBox.PlaceholderText = "•••• gespeichert (neu eingeben zum Überschreiben)";
            }
            if (await _settings.HasKeyAsync("ai.groq.api_key"))
            {
                GroqKeyBox.PlaceholderText = Strings.Get("Settings_KeyStored");
            }

            // A missing base URL comes back null and is shown as an empty box.
            OpenAiBaseUrlBox.Text = await _settings.GetPlainAsync("ai.openai_compatible.base_url") ?? string.Empty;
            await LoadModelsAsync();
            GoogleCalClientIdBox.Text = await _settings.GetPlainAsync("calendar.google.client_id") ?? string.Empty;

            // Without a stored choice, the provider selection falls back to auto.
            var preferred = await _settings.GetPlainAsync("ai.preferred_provider") ?? "auto";
            SelectPreferredProvider(preferred);

            // The || short-circuits: once one key is found, the remaining lookups are not awaited.
            var hasKey = await _settings.HasKeyAsync("ai.anthropic.api_key")
                || await _settings.HasKeyAsync("ai.xai.api_key")
                || await _settings.HasKeyAsync("ai.openai_compatible.api_key");
            // The banner collapses when any of the three keys exists or the provider is demo,
            // compared case-insensitively. For example, "Demo" with no keys hides it, while "auto"
            // with no keys shows it.
            AiSetupBanner.Visibility = hasKey || string.Equals(preferred, "demo", StringComparison.OrdinalIgnoreCase)
                ? Visibility.Collapsed
                : Visibility.Visible;

            // A notice from the add-account page is shown only when one is returned. Null leaves
            // the text hidden.
            var notice = AddAccountPage.TakeSavedNotice();
            if (notice != null)
            {
                AccountNoticeText.Text = notice;
                AccountNoticeText.Visibility = Visibility.Visible;
            }

            // Accounts reload only if every step above succeeded, because an earlier exception
            // jumps to the catch.
            await ReloadAccountsAsync();
            await RefreshCredentialHintsAsync();
        }
        catch (Exception exception)
        {
            StatusText.Text = "Einstellungen laden: " + exception.Message;
        }
        // This call is outside the try, so modules still refresh after a failure in the settings
        // block.
        await RefreshModulesAsync();
    }

    /// <summary>
    /// First throws if id is not in NavItems, so callers must pass a known id. The Tag keeps the id
    /// so ShowSection can match the selected button, and the lambda captures id for this button.
    /// </summary>
    private void AddNavButton(string id)
    {
        var title = NavItems.First(item => item.Id == id).Title;
        var button = new Button
        {
            Content = title,
            Tag = id,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8)
        };
        button.Click += (_, _) => ShowSection(id);
        SettingsNav.Children.Add(button);
    }

    private void ShowSection(string id)
    {
        // Unknown ids fall back to accounts instead of leaving every card hidden.
        if (NavItems.All(item => item.Id != id))
        {
            id = "accounts";
        }

        _settingsSection = id;
        // Each card is visible only for its own id. A new section needs a line here as well as an
        // entry in NavItems.
        SetCard(AccountsCard, id == "accounts");
        SetCard(AppearanceCard, id == "appearance");
        SetCard(AttentionCard, id == "attention");
        SetCard(RemoteCard, id == "remote");
        SetCard(TeamsSection, id == "teams");
        SetCard(WhatsAppSection, id == "whatsapp");
        SetCard(CalendarSection, id == "calendar");
        SetCard(ModulesCard, id == "modules");
        SetCard(IntegrationsCard, id == "integrations");
        SetCard(AiCard, id == "ai");
        SetCard(SnippetsCard, id == "snippets");
        SetCard(BlockedCard, id == "blocked");
        SetCard(LegalCard, id == "legal");
        SetCard(DatabaseCard, id == "database");
        // The log expander belongs to the database section and shares its visibility.
        LogExpander.Visibility = id == "database" ? Visibility.Visible : Visibility.Collapsed;

        // The highlight is recomputed for all buttons by comparing the Tag set in AddNavButton.
        // The selected button gets coral with on-navy text; the others get the card background
        // with navy text.
        foreach (var button in SettingsNav.Children.OfType<Button>())
        {
            var selected = (string)button.Tag == id;
            button.Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[selected ? "CoralBrush" : "CardBrush"];
            button.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[selected ? "OnNavyBrush" : "NavyBrush"];
        }

        // The discarded task means a failed save is not observed here. The UI switches immediately
        // without waiting for storage.
        _ = _settings.SavePlainAsync(SettingsTabKey, id);
    }

    private static void SetCard(FrameworkElement element, bool show)
        => element.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

    /// Stellt den zuletzt geöffneten Einstellungsreiter wieder her, sofern nicht gerade ein
    /// bestimmter Bereich angefordert wurde.
    private async Task RestoreSettingsTabAsync()
    {
        try
        {
            var section = await _settings.GetPlainAsync(SettingsTabKey);
            // A pending request in SettingsFocus.Section takes priority, so the stored tab applies
            // only when no request is set. An empty stored value also leaves the current section
            // as it is.
            if (!string.IsNullOrWhiteSpace(section) && string.IsNullOrWhiteSpace(SettingsFocus.Section))
            {
                ShowSection(section);
            }
        }
        catch (Exception exception)
        {
            // A failure is only logged, and the page stays on the section already shown.
            AppLog.Error("Einstellungen", "Einstellungsreiter nicht geladen", exception);
        }
    }

    private void SettingsRoot_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The early return below means the layout is rearranged only when the width crosses 900.
        // For example, 1200 to 1000 does nothing, while 950 to 880 switches to the stacked layout.
        var narrow = e.NewSize.Width < 900;
        if (narrow == _narrowNav)
        {
            return;
        }

        _narrowNav = narrow;
        if (narrow)
        {
            // Nav-Leiste wird zur obersten Zeile, der Inhalt rückt einspaltig in die zweite Zeile.
            SettingsNavColumn.Width = new GridLength(1, GridUnitType.Star);
            Grid.SetColumn(SettingsNavCard, 0);
            Grid.SetColumnSpan(SettingsNavCard, 2);
            Grid.SetRow(SettingsNavCard, 0);
            Grid.SetRowSpan(SettingsNavCard, 1);
            Grid.SetColumn(SettingsScroller, 0);
            Grid.SetColumnSpan(SettingsScroller, 2);
            Grid.SetRow(SettingsScroller, 1);
            Grid.SetRowSpan(SettingsScroller, 1);
            SettingsNavCard.Margin = new Thickness(16, 16, 16, 0);
            // Caps the stacked bar at 180 pixels. The wide branch lifts the cap again with
            // PositiveInfinity.
            SettingsNavCard.MaxHeight = 180;
        }
        else
        {
            // Wide layout: a fixed 220-pixel bar column spanning both rows on the left, with the
            // content in column 1 across both rows. The margin and height cap from the narrow
            // layout are reset.
            SettingsNavColumn.Width = new GridLength(220);
            Grid.SetColumn(SettingsNavCard, 0);
            Grid.SetColumnSpan(SettingsNavCard, 1);
            Grid.SetRow(SettingsNavCard, 0);
            Grid.SetRowSpan(SettingsNavCard, 2);
            Grid.SetColumn(SettingsScroller, 1);
            Grid.SetColumnSpan(SettingsScroller, 1);
            Grid.SetRow(SettingsScroller, 0);
            Grid.SetRowSpan(SettingsScroller, 2);
            SettingsNavCard.Margin = new Thickness(16, 16, 8, 16);
            SettingsNavCard.MaxHeight = double.PositiveInfinity;
        }
    }

    /// Pfeil hoch/runter innerhalb der Bereichsleiste springt zum davor/danach liegenden
    /// Eintrag.
    private void SettingsNav_Key(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Neighbours come from NavItems order. If the current id were missing, IndexOf would
        // return -1, so Down goes to the first entry and Up is ignored. At either end the key is
        // left unhandled.
        var ids = NavItems.Select(item => item.Id).ToList();
        var index = ids.IndexOf(_settingsSection);
        if (e.Key == Windows.System.VirtualKey.Down && index < ids.Count - 1)
        {
            ShowSection(ids[index + 1]);
            // Setting Handled stops the key from bubbling on to parent elements.
            e.Handled = true;
        }
        else if (e.Key == Windows.System.VirtualKey.Up && index > 0)
        {
            ShowSection(ids[index - 1]);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Maps a requested section name to a card id. Notifications and theme both live on the
    /// appearance card, known ids pass through, and anything else, including null, falls back to
    /// accounts.
    /// </summary>
    private static string SectionId(string section) => section switch
    {
        "notifications" or "theme" => "appearance",
        "accounts" or "appearance" or "attention" or "remote" or "teams" or "whatsapp" or "calendar"
            or "modules" or "integrations" or "ai" or "snippets" or "blocked" or "legal" or "database" => section,
        _ => "accounts",
    };

    /// <summary>
    /// Each access builds a new store over the plain settings get and save, so no store instance is
    /// kept between calls.
    /// </summary>
    private ModuleLayoutStore LayoutStore => new(
        key => _settings.GetPlainAsync(key),
        (key, value) => _settings.SavePlainAsync(key, value));

    private async Task LoadLayoutAsync()
    {
        try
        {
            // The panel is cleared only after loading succeeds, so a failed load leaves the old
            // rows in place.
            var state = await LayoutStore.LoadAsync();
            LayoutPanel.Children.Clear();
            for (var index = 0; index < state.Order.Count; index++)
            {
                var tag = state.Order[index];
                // A tag equal to a web module's nav tag gets that module. Other tags are built-in
                // and get null.
                var web = state.WebModules.FirstOrDefault(module => WebModules.NavTag(module) == tag);
                // Index and count decide which move buttons are enabled. With three entries, the
                // first row's up button and the third row's down button are disabled.
                LayoutPanel.Children.Add(BuildLayoutRow(tag, web, state, index, state.Order.Count));
            }
        }
        catch (Exception exception)
        {
            AppLog.Error("Einstellungen", "Modulliste konnte nicht geladen werden.", exception);
        }
    }

    /// <summary>
    /// Builds one grid row: a stretching text column, then five auto columns for the visibility
    /// toggle, up, down, edit and remove.
    /// </summary>
    private UIElement BuildLayoutRow(string tag, WebModule? web, ModuleLayoutState state, int index, int count)
    {
        var navy = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["NavyBrush"];
        var muted = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["NavyMidBrush"];

        var title = new TextBlock
        {
            Text = web?.Title ?? BuiltInLabels.GetValueOrDefault(tag, tag),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = navy,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var subtitle = new TextBlock
        {
            FontSize = 12,
            Foreground = muted,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Text = web != null
                ? $"{web.Url} · {(web.OwnProfile ? "eigenes Profil" : "gemeinsames Profil")}{(web.KeepAlive ? " · bleibt im Hintergrund" : string.Empty)}"
                : tag == "bulk"
                    ? "Zusatzmodul: Serienmails an Listen aus CSV oder XLSX · auf „Sichtbar“ stellen zum Einblenden"
                    : ModuleLayout.HideableBuiltInTags.Contains(tag) ? "Eingebaut" : "Eingebaut · wird oben ein- und ausgeschaltet"
        };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(title);
        text.Children.Add(subtitle);

        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var slot = 0; slot < 5; slot++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        row.Children.Add(text);
        // Next free column. It advances even when no toggle is added, so up and down always sit in
        // columns 2 and 3.
        var column = 1;

        if (web != null || ModuleLayout.HideableBuiltInTags.Contains(tag))
        {
            var visible = new ToggleSwitch
            {
                IsOn = !state.IsHidden(tag),
                OnContent = "Sichtbar",
                OffContent = "Versteckt",
                MinWidth = 0,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The change is saved and announced, but the rows are not rebuilt because only this
            // toggle's state changed.
            visible.Toggled += async (_, _) => await SetVisibleAsync(tag, visible.IsOn);
            Grid.SetColumn(visible, column++);
            row.Children.Add(visible);
        }
        else
        {
            column++;
        }

        // Moves use the order captured when this row was built. LayoutChangedAsync then rebuilds
        // every row, so the next click works on current state.
        var up = IconButton("\uE70E", "Nach oben", index > 0, async () => await MoveAsync(state.Order, tag, -1));
        Grid.SetColumn(up, column++);
        row.Children.Add(up);

        var down = IconButton("\uE70D", "Nach unten", index < count - 1, async () => await MoveAsync(state.Order, tag, +1));
        Grid.SetColumn(down, column++);
        row.Children.Add(down);

        if (web != null)
        {
            var edit = IconButton("\uE70F", "Bearbeiten", true, async () => await EditWebModuleAsync(web));
            Grid.SetColumn(edit, column++);
            row.Children.Add(edit);
            var remove = IconButton("\uE74D", "Entfernen", true, async () => await RemoveWebModuleAsync(web));
            // Last column, so column is not advanced.
            Grid.SetColumn(remove, column);
            row.Children.Add(remove);
        }

        return row;
    }

    /// <summary>
    /// Builds one icon button. Its tooltip carries the label, since the content is only an icon. A
    /// disabled button does not raise Click, so its action cannot run.
    /// </summary>
    private static Button IconButton(string glyph, string tooltip, bool enabled, Func<Task> action)
    {
        var button = new Button
        {
            Content = new FontIcon { Glyph = glyph, FontSize = 14 },
            Padding = new Thickness(8, 6, 8, 6),
            MinWidth = 36,
            IsEnabled = enabled,
            VerticalAlignment = VerticalAlignment.Center
        };
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(button, tooltip);
        button.Click += async (_, _) => await action();
        return button;
    }

    private async Task MoveAsync(IReadOnlyList<string> order, string tag, int delta)
    {
        // ModuleLayout.Move computes the new order from the tag and delta, -1 for up and +1 for
        // down. The order is saved before the change is raised and the rows reload.
        await LayoutStore.SaveOrderAsync(ModuleLayout.Move(order, tag, delta));
        await LayoutChangedAsync();
    }

    private async Task SetVisibleAsync(string tag, bool visible)
    {
        await LayoutStore.SetHiddenAsync(tag, !visible);
        // Listeners are notified immediately, but the layout panel here is not rebuilt.
        ModuleLayoutEvents.Raise();
    }

    private async Task LayoutChangedAsync()
    {
        // The event is raised before the local reload, so other views react even if the reload
        // here fails and is only logged.
        ModuleLayoutEvents.Raise();
        await LoadLayoutAsync();
    }

    /// <summary>
    /// Passing null opens the dialog in add mode.
    /// </summary>
    private async void AddWebModule_Click(object sender, RoutedEventArgs e) => await EditWebModuleAsync(null);

    private async Task EditWebModuleAsync(WebModule? existing)
    {
        var title = new TextBox
        {
            Header = "Titel", Text = existing?.Title ?? string.Empty,
            PlaceholderText = "z. B. Trello Boards"
        };
        var url = new TextBox
        {
            Header = "Adresse (URL)", Text = existing?.Url ?? "https://",
            PlaceholderText = "https://"
        };
        var chip = new CheckBox
        {
            Content = "Im Modulstreifen anzeigen",
            IsChecked = existing?.ShowChip ?? false
        };
        var description = new TextBox
        {
            Header = "Hinweis (optional)", Text = existing?.Description ?? string.Empty,
            PlaceholderText = "erscheint in Klammern neben dem Titel"
        };
        var ownProfile = new CheckBox
        {
            Content = "Eigenes Profil und Anmeldung (statt „Für Anmeldung tauglich“)",
            IsChecked = existing?.OwnProfile ?? false
        };
        var keepAlive = new CheckBox
        {
            Content = "Seite im Hintergrund offen halten (statt sie bei jedem Umschalten neu zu laden)",
            IsChecked = existing?.KeepAlive ?? false
        };

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(title);
        panel.Children.Add(url);
        panel.Children.Add(description);
        panel.Children.Add(chip);
        panel.Children.Add(ownProfile);
        panel.Children.Add(keepAlive);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = existing == null ? "Webmodul hinzufügen" : "Webmodul bearbeiten",
            PrimaryButtonText = "Speichern",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Primary,
            Content = panel
        };

        // Cancelling or closing the dialog changes nothing.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        // Nur Titel und Adresse sind Pflicht, der Hinweis bleibt einfach leer.
        if (string.IsNullOrWhiteSpace(title.Text) || string.IsNullOrWhiteSpace(url.Text))
        {
            StatusText.Text = "Titel und Adresse müssen angegeben werden.";
            return;
        }

        // An existing module keeps its Id, so the upsert replaces it. A new module gets a fresh
        // Guid in format N, without dashes. The stored URL is the Url of WebModule.Of applied to
        // the input, and a blank hint becomes null.
        var module = (existing ?? new WebModule() with { Id = Guid.NewGuid().ToString("N") }) with
        {
            Title = title.Text.Trim(),
            Url = WebModule.Of(url.Text!).Url,
            ShowChip = chip.IsChecked == true,
            Description = string.IsNullOrWhiteSpace(description.Text) ? null : description.Text.Trim(),
            OwnProfile = ownProfile.IsChecked == true,
            KeepAlive = keepAlive.IsChecked == true
        };
        var tag = WebModules.NavTag(module);

        // The upsert runs first, and the state is reloaded afterwards so the order check sees the
        // current list.
        await LayoutStore.UpsertWebModuleAsync(module);
        // Ein neues Modul landet unten.
        var state = await LayoutStore.LoadAsync();
        // A tag already present keeps its place; otherwise it is appended. For example, order [a,
        // b] with new tag x becomes [a, b, x].
        var order = state.Order.Contains(tag) ? state.Order : state.Order.Concat([tag]).ToList();
        await LayoutStore.SaveOrderAsync(order);
        await LayoutChangedAsync();
        StatusText.Text = $"Webmodul „{module.Title}“ gespeichert.";
    }

    private async Task DeleteWebModuleAsync(WebModule module)
    {
        // DefaultButton is Close, so pressing Enter cancels instead of removing.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Webmodul entfernen?",
            Content = $"„{module.Title}" + " · " + ModuleLayout.Host(module.Url) + "“",
            PrimaryButtonText = "Entfernen",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Close
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        // The module is removed by its nav tag, then listeners are notified and the rows are
        // rebuilt.
        await LayoutStore.RemoveWebModuleAsync(WebModules.NavTag(module));
        await LayoutChangedAsync();
        StatusText.Text = $"Webmodul „{module.Title}" + " · " + ModuleLayout.Host(module.Url) + "“ entfernt.";
    }
}
