/*
 * Fills and saves the settings page: the account list with its missing-credential hints, the
 * display and startup switches, external content and trusted senders, AI providers, keys and
 * models, optional modules and the Google client ID. Load methods write stored values into
 * controls while a flag or a gate is set, so the change events this raises are not saved again.
 * The notification, external-content and module switches go through a gate. After saving,
 * CompleteSave decides the state the switch should show. API keys go to the ISecretVault under
 * ModelCatalogService.SecretKeyFor; all other values are plain settings in _settings.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DalroLia.App.Services;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Entities;
using DalroLia.Core.Modules;
using DalroLia.Infrastructure.Ai;
using DalroLia.Infrastructure.Secrets;

namespace DalroLia.App.Views;

// Konten, Schalter, externe Inhalte, KI-Schlüssel und Modelle, Module: die Teile, die die übrigen Teile aufrufen.
public sealed partial class SettingsPage
{
    /// <summary>
    /// Shown in place of a saved key. The key itself is never written back into the box.
    /// </summary>
    private const string KeyStoredPlaceholder = "•••• gespeichert (neu eingeben zum Überschreiben)";
    /// <summary>
    /// Maps each account id to its hint line. ReloadAccountsAsync fills the map and
    /// RefreshCredentialHintsAsync reads it, so hints only cover accounts from the last reload.
    /// </summary>
    private readonly Dictionary<Guid, TextBlock> _credentialHints = new();
    /// <summary>
    /// True while LoadReadingOrderAsync sets the switches, so their Toggled handlers do not save.
    /// </summary>
    private bool _togglesLoading;
    /// <summary>
    /// True while SelectPreferredProvider sets the combo box, so SelectionChanged does not save.
    /// </summary>
    private bool _providerLoading;

    // MARK: Konten

    private void AddAccount_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(AddAccountPage));

    private async Task ReloadAccountsAsync()
    {
        // Each call takes a new number. An older call that finishes later sees a different number
        // after the await and leaves the panel untouched, so overlapping reloads only show the
        // newest list.
        var epoch = ++_reloadEpoch;
        var accounts = await _accounts.ListEmailAccountsAsync();
        if (epoch != _reloadEpoch) return;

        AccountsPanel.Children.Clear();
        // The hints are cleared together with the rows, so ids of deleted accounts are no longer
        // checked.
        _credentialHints.Clear();
        if (accounts.Count == 0)
        {
            AccountsPanel.Children.Add(new TextBlock { Text = "Noch kein Konto eingerichtet.", FontSize = 12 });
            return;
        }

        foreach (var account in accounts)
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Shows the address alone when the display name is empty or equals the address.
            // Otherwise it shows "Name · address".
            text.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(account.DisplayName) || account.DisplayName == account.AddressOrId
                    ? account.AddressOrId : account.DisplayName + " · " + account.AddressOrId,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            text.Children.Add(new TextBlock { Text = account.Provider.ToString(), FontSize = 12, Opacity = 0.7 });
            var hint = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
            text.Children.Add(hint);
            _credentialHints[account.Id] = hint;
            row.Children.Add(text);

            // The "N" format (32 hex digits, no hyphens) is used both as the navigation parameter
            // for editing and as the Tag of the delete button.
            var id = account.Id.ToString("N");
            var edit = new Button { Content = "Bearbeiten", VerticalAlignment = VerticalAlignment.Center };
            edit.Click += (_, _) => Frame.Navigate(typeof(AddAccountPage), id);
            Grid.SetColumn(edit, 1);
            row.Children.Add(edit);

            var delete = new Button { Content = "Löschen", Tag = id, VerticalAlignment = VerticalAlignment.Center };
            delete.Click += DeleteAccount_Click;
            Grid.SetColumn(delete, 2);
            row.Children.Add(delete);
            AccountsPanel.Children.Add(row);
        }
    }

    /// <summary>Markiert Konten, deren Zugangsdaten im Tresor fehlen.</summary>
    private async Task RefreshCredentialHintsAsync()
    {
        // ToList takes a snapshot, because a reload during the awaits can clear the dictionary.
        foreach (var (accountId, hint) in _credentialHints.ToList())
        {
            var credentials = await _credentials.TryGetAsync(accountId);
            // Credentials that are missing (null) show the hint. Otherwise the hint is emptied and
            // hidden.
            hint.Text = credentials is null ? "Zugangsdaten fehlen – bitte „Bearbeiten“ und neu anmelden." : string.Empty;
            hint.Visibility = credentials is null ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    // MARK: Benachrichtigungen, Darstellung, Start

    private async Task LoadNotificationsAsync()
    {
        try
        {
            var enabled = await _notifications.IsEnabledAsync();
            // The gate receives the stored value before IsOn is set, so the Toggled event raised
            // by that assignment finds a gate that already knows the value.
            _notificationsGate.Load(enabled);
            NotificationsToggle.IsOn = enabled;
        }
        catch (Exception ex)
        {
            AppLog.Error("Einstellungen", "Benachrichtigungen nicht geladen", ex);
        }
    }

    private async void NotificationsToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_notificationsGate.TryBeginSave(NotificationsToggle.IsOn)) return;
        var ok = false;
        try
        {
            await _notifications.SetEnabledAsync(NotificationsToggle.IsOn);
            ok = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            AppLog.Warning("Einstellungen", "Benachrichtigungen nicht gespeichert: " + ex.Message);
        }
        finally
        {
            // The switch shows whatever CompleteSave returns for the outcome, so a failed save can
            // move it back.
            NotificationsToggle.IsOn = _notificationsGate.CompleteSave(ok);
        }
    }

    private async Task LoadReadingOrderAsync()
    {
        // Stops both switch handlers from saving the values that are only being loaded here.
        _togglesLoading = true;
        try
        {
            await ReadingOrder.LoadAsync(_settings);
            await ListDensity.LoadAsync(_settings);
            NewestFirstToggle.IsOn = ReadingOrder.NewestFirst;
            CompactListToggle.IsOn = ListDensity.Compact;
        }
        catch (Exception ex)
        {
            AppLog.Warning("Einstellungen", "Lesereihenfolge nicht geladen: " + ex.Message);
        }
        finally
        {
            _togglesLoading = false;
        }
    }

    private async void NewestFirstToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_togglesLoading) return;
        await SaveToggleAsync(() => ReadingOrder.SaveAsync(_settings, NewestFirstToggle.IsOn), "Lesereihenfolge");
    }

    private async void CompactListToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_togglesLoading) return;
        await SaveToggleAsync(() => ListDensity.SaveAsync(_settings, CompactListToggle.IsOn), "Listendichte");
    }

    /// <summary>
    /// Unlike the two switches above, this handler checks no loading flag.
    /// </summary>
    private async void CloseToTrayToggle_Toggled(object sender, RoutedEventArgs e) =>
        await SaveToggleAsync(() => BackgroundHost.SaveCloseToTrayAsync(_settings, CloseToTrayToggle.IsOn), "Im Infobereich weiterlaufen");

    private void AutostartToggle_Toggled(object sender, RoutedEventArgs e)
    {
        try
        {
            // Autostart is set directly, synchronously, and not through _settings.
            BackgroundHost.SetAutostart(AutostartToggle.IsOn);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Autostart: " + ex.Message;
            AppLog.Warning("Einstellungen", "Autostart nicht geändert: " + ex.Message);
        }
    }

    /// <summary>
    /// Shared error handling for simple switches: the label and message go to StatusText and the
    /// log. The switch itself is not reset.
    /// </summary>
    private async Task SaveToggleAsync(Func<Task> save, string label)
    {
        try
        {
            await save();
        }
        catch (Exception ex)
        {
            StatusText.Text = label + ": " + ex.Message;
            AppLog.Warning("Einstellungen", $"{label} nicht gespeichert: {ex.Message}");
        }
    }

    // MARK: Externe Inhalte

    private async Task LoadRemoteContentAsync()
    {
        try
        {
            var autoLoad = await _remoteContent.IsAutoLoadEnabledAsync();
            _remoteContentGate.Load(autoLoad);
            RemoteContentToggle.IsOn = autoLoad;
            // An error while loading the trusted senders also lands in the catch below and is
            // logged with the same message.
            await ReloadTrustedSendersAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Einstellungen", "Externe Inhalte: Einstellung nicht geladen", ex);
        }
    }

    private async void RemoteContentToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_remoteContentGate.TryBeginSave(RemoteContentToggle.IsOn)) return;
        var ok = false;
        try
        {
            await _remoteContent.SetAutoLoadEnabledAsync(RemoteContentToggle.IsOn);
            ok = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            AppLog.Warning("Einstellungen", "Externe Inhalte nicht gespeichert: " + ex.Message);
        }
        finally
        {
            RemoteContentToggle.IsOn = _remoteContentGate.CompleteSave(ok);
        }
    }

    private async Task ReloadTrustedSendersAsync()
    {
        var trusted = await _remoteContent.ListAsync();
        TrustedSendersPanel.Children.Clear();
        if (trusted.Count == 0)
        {
            TrustedSendersPanel.Children.Add(new TextBlock { Text = "Keine vertrauten Absender.", FontSize = 12 });
            return;
        }

        foreach (var sender in trusted)
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Domain entries get a leading "@". For example, Value "example.org" with Kind Domain
            // is shown as "@example.org".
            row.Children.Add(new TextBlock
            {
                Text = (sender.Kind == TrustedSenderKind.Domain ? "@" : string.Empty) + sender.Value,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // A copy of the id per loop iteration, used by the click lambda.
            var id = sender.Id;
            var remove = new Button { Content = new FontIcon { Glyph = "\uE74D", FontSize = 14 }, Padding = new Thickness(8) };
            ToolTipService.SetToolTip(remove, "Nicht mehr vertrauen");
            remove.Click += async (_, _) =>
            {
                try
                {
                    await _remoteContent.RemoveAsync(id);
                    // After a removal the whole list is rebuilt from the store.
                    await ReloadTrustedSendersAsync();
                }
                catch (Exception ex)
                {
                    StatusText.Text = ex.Message;
                }
            };
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);
            TrustedSendersPanel.Children.Add(row);
        }
    }

    // MARK: KI: Anbieter, Schlüssel, Modelle

    private static readonly (ModelSource Source, string Label, string ModelKey)[] ModelSources =
    [
        (ModelSource.Anthropic, "Anthropic", "ai.anthropic.model"),
        (ModelSource.Xai, "xAI (Grok)", "ai.xai.model"),
        (ModelSource.OpenAiCompatible, "OpenAI-kompatibel", "ai.openai_compatible.model"),
        (ModelSource.Groq, "Groq (Rechtschreibung)", "ai.groq.model"),
    ];

    private void SelectPreferredProvider(string preferred)
    {
        _providerLoading = true;
        try
        {
            var items = ProviderCombo.Items.OfType<ComboBoxItem>().ToList();
            // Compares the Tag case-insensitively with the trimmed value. " XAI " matches the tag
            // "xai". Without a match, the first entry is selected.
            ProviderCombo.SelectedItem = items.FirstOrDefault(i =>
                    string.Equals((string)i.Tag, preferred?.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? items.First();
        }
        finally
        {
            _providerLoading = false;
        }
    }

    private async void ProviderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_providerLoading || ProviderCombo.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
        try
        {
            // "auto" is stored as an empty string. The banner is updated because its visibility
            // depends on this value.
            await _settings.SavePlainAsync("ai.preferred_provider", tag == "auto" ? string.Empty : tag);
            await UpdateAiSetupBannerAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private async void SaveAiKeys_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var vault = App.Services.GetRequiredService<ISecretVault>();
            var saved = new List<ModelSource>();
            foreach (var (box, source) in new[]
                     {
                         (AnthropicKeyBox, ModelSource.Anthropic), (XaiKeyBox, ModelSource.Xai),
                         (OpenAiKeyBox, ModelSource.OpenAiCompatible), (GroqKeyBox, ModelSource.Groq),
                     })
            {
                var key = box.Password?.Trim();
                // Empty boxes are skipped, so only newly typed keys are saved. Keys already in the
                // vault stay untouched.
                if (string.IsNullOrEmpty(key)) continue;
                await vault.SaveAsync(ModelCatalogService.SecretKeyFor(source), key);
                // The box is emptied and the placeholder shows that a key is stored.
                box.Password = string.Empty;
                box.PlaceholderText = KeyStoredPlaceholder;
                saved.Add(source);
            }

            // The base URL is only saved when it is not empty. Clearing the box does not remove a
            // stored URL.
            var baseUrl = OpenAiBaseUrlBox.Text?.Trim();
            if (!string.IsNullOrEmpty(baseUrl))
                await _settings.SavePlainAsync("ai.openai_compatible.base_url", baseUrl);

            // Die Modellliste des Anbieters gleich holen, damit man ein Modell wählen kann.
            var catalog = App.Services.GetRequiredService<ModelCatalogService>();
            foreach (var source in saved)
            {
                // A failed model refresh is logged for that provider only. The other providers and
                // the status message still run.
                try { await catalog.RefreshAsync(source); }
                catch (Exception ex) { AppLog.Warning("Einstellungen", $"Modelle ({source}) nicht geladen: {ex.Message}"); }
            }

            await LoadModelsAsync();
            await UpdateAiSetupBannerAsync();
            StatusText.Text = saved.Count == 0 ? "Kein neuer Schlüssel eingegeben." : $"{saved.Count} Schlüssel gespeichert.";
            if (saved.Count > 0) AppLog.Info("Einstellungen", "API-Schlüssel gespeichert: " + string.Join(", ", saved));
        }
        catch (Exception ex)
        {
            AppLog.Error("Einstellungen", "API-Schlüssel nicht gespeichert", ex);
            StatusText.Text = "Schlüssel nicht gespeichert: " + ex.Message;
        }
    }

    private async void DeleteKey_Click(object sender, RoutedEventArgs e)
    {
        // The Tag of the button that was clicked chooses the key. An unknown tag matches no case,
        // and only the model list is reloaded.
        switch ((sender as FrameworkElement)?.Tag as string)
        {
            case "anthropic":
                await DeleteKeyAsync("ai.anthropic.api_key", AnthropicKeyBox, string.Empty, "Anthropic", providerTag: "anthropic");
                break;
            case "xai":
                await DeleteKeyAsync("ai.xai.api_key", XaiKeyBox, string.Empty, "xAI", providerTag: "xai");
                break;
            case "openai_compatible":
                // Only the OpenAI-compatible case also passes the base URL box. The Groq case
                // passes no provider tag.
                await DeleteKeyAsync("ai.openai_compatible.api_key", OpenAiKeyBox, string.Empty, "OpenAI-kompatibel", OpenAiBaseUrlBox, "openai_compatible");
                break;
            case "groq":
                await DeleteKeyAsync("ai.groq.api_key", GroqKeyBox, string.Empty, "Groq");
                break;
        }
        // Rebuilding the model list removes the combo box of a provider whose key is now gone.
        await LoadModelsAsync();
    }

    private async Task UpdateAiSetupBannerAsync()
    {
        // Only Anthropic, xAI and OpenAI-compatible keys count; a Groq key alone does not hide the
        // banner. The || stops querying at the first key found.
        var anyKey = await _settings.HasKeyAsync("ai.anthropic.api_key")
            || await _settings.HasKeyAsync("ai.xai.api_key")
            || await _settings.HasKeyAsync("ai.openai_compatible.api_key");
        var mode = await _settings.GetPlainAsync("ai.preferred_provider") ?? string.Empty;
        // The banner is hidden when any of these keys exists, or when the preferred provider is
        // "demo" (in any letter case).
        AiSetupBanner.Visibility = anyKey || string.Equals(mode, "demo", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>Je Anbieter mit Schlüssel eine Modellauswahl aus der zwischengespeicherten Modellliste.</summary>
    private async Task LoadModelsAsync()
    {
        // Rebuilds the panel from scratch, so providers whose key was removed lose their combo
        // box.
        ModelsPanel.Children.Clear();
        var catalog = App.Services.GetRequiredService<ModelCatalogService>();
        foreach (var (source, label, modelKey) in ModelSources)
        {
            // A provider without a non-empty secret in the vault gets no combo box.
            if (!await _settings.HasKeyAsync(ModelCatalogService.SecretKeyFor(source))) continue;
            var models = await catalog.GetCachedAsync(source);
            var current = await _settings.GetPlainAsync(modelKey);
            var combo = new ComboBox { Header = "Modell · " + label, MinWidth = 320 };
            foreach (var model in models) combo.Items.Add(model);
            // A stored model missing from the cached list is added so it can still be shown. With
            // an empty list and "model-x" stored, the combo box has exactly that one entry.
            if (!string.IsNullOrWhiteSpace(current) && !models.Contains(current)) combo.Items.Add(current);
            // The selection is set before the handler is attached, so it triggers no save.
            combo.SelectedItem = current;
            combo.PlaceholderText = models.Count == 0 ? "Noch keine Modellliste geladen" : "Standard des Anbieters";
            combo.SelectionChanged += async (_, _) =>
            {
                // current is updated inside the lambda, so choosing the same model again does not
                // save it again.
                if (combo.SelectedItem is string chosen && chosen != current)
                {
                    current = chosen;
                    await _settings.SavePlainAsync(modelKey, chosen);
                }
            };
            ModelsPanel.Children.Add(combo);
        }
    }

    // MARK: Module

    private static string ModuleLabel(OptionalModule module) => module switch
    {
        OptionalModule.MicrosoftTenant => "Microsoft 365 (Teams, Outlook-Kalender)",
        OptionalModule.GoogleCalendar => "Google Kalender",
        OptionalModule.WhatsAppCloud => "WhatsApp",
        _ => module.ToString(),
    };

    /// <summary>
    /// Every module other than Microsoft and Google maps to "whatsapp".
    /// </summary>
    private static string ModuleTag(OptionalModule module) => module switch
    {
        OptionalModule.MicrosoftTenant => "teams",
        OptionalModule.GoogleCalendar => "calendar",
        _ => "whatsapp",
    };

    /// <summary>
    /// IsActive takes precedence. Otherwise a disabled module shows "Ausgeschaltet", and an enabled
    /// but inactive one shows that it is not set up yet.
    /// </summary>
    private static string ModuleStatusText(ModuleStatus status) =>
        status.IsActive ? "Aktiv"
        : !status.IsEnabled ? "Ausgeschaltet"
        : "Eingeschaltet · noch nicht eingerichtet";

    private async Task RefreshModulesAsync()
    {
        try
        {
            // The statuses are refreshed before they are read, so the rows show current values.
            await _modules.RefreshAsync();
            var statuses = await _modules.GetStatusesAsync();
            ModulesPanel.Children.Clear();
            // BuildModuleRow adds each grid to the panel itself. _moduleRows only keeps the row
            // per module.
            _moduleRows.Clear();
            foreach (var status in statuses)
            {
                var row = BuildModuleRow(status);
                // The gate learns the stored state right after the switch is created with that
                // state, before the user can change it.
                row.Gate.Load(status.IsEnabled);
                _moduleRows[status.Module] = row;
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Einstellungen", "Module nicht geladen", ex);
            StatusText.Text = "Module: " + ex.Message;
        }
    }

    private ModuleRow BuildModuleRow(ModuleStatus status)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = ModuleLabel(status.Module), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        var statusText = new TextBlock { Text = ModuleStatusText(status), FontSize = 12, Opacity = 0.7 };
        text.Children.Add(statusText);
        grid.Children.Add(text);

        var toggle = new ToggleSwitch { IsOn = status.IsEnabled, OnContent = "Ein", OffContent = "Aus", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(toggle);

        var tag = ModuleTag(status.Module);
        var open = new Button { Content = "Öffnen", IsEnabled = status.IsActive, VerticalAlignment = VerticalAlignment.Center };
        // Opens the module page by its tag. The button is only enabled while the module is active.
        open.Click += (_, _) => (App.MainWindowInstance as MainWindow)?.NavigateTo(tag);
        Grid.SetColumn(open, 2);
        grid.Children.Add(open);
        ModulesPanel.Children.Add(grid);

        var row = new ModuleRow { Module = status.Module, Status = statusText, Toggle = toggle, Open = open };
        toggle.Toggled += async (_, _) =>
        {
            // Same gate pattern as the notification switch: the gate can reject the event, and
            // then nothing is saved.
            if (!row.Gate.TryBeginSave(toggle.IsOn)) return;
            var ok = false;
            try
            {
                await _modules.SetEnabledAsync(row.Module, toggle.IsOn);
                ok = true;
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
                AppLog.Warning("Einstellungen", $"Modul {row.Module} nicht umgeschaltet: {ex.Message}");
            }
            finally
            {
                toggle.IsOn = row.Gate.CompleteSave(ok);
            }
            // After the save, whether it succeeded or not, the status is read again and the text
            // and open button are updated.
            var now = (await _modules.GetStatusesAsync()).FirstOrDefault(s => s.Module == row.Module);
            if (now is not null)
            {
                row.Status.Text = ModuleStatusText(now);
                row.Open.IsEnabled = now.IsActive;
            }
        };
        return row;
    }

    // MARK: Kalender, Signaturen

    private async void GoogleCalSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // An empty box is saved as an empty client ID. Afterwards the module list is rebuilt
            // from _modules.
            await _settings.SavePlainAsync("calendar.google.client_id", GoogleCalClientIdBox.Text?.Trim() ?? string.Empty);
            StatusText.Text = "Google Client-ID gespeichert.";
            await RefreshModulesAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void Signatures_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(SignaturesPage));
}
