/*
 * Implements the settings page sections for VIP senders, the Selleno integration, legal links,
 * theme choice, text snippets, blocked senders and the section navigation. Each list works the
 * same way: a handler writes a change through a fresh database context from a factory or through a
 * service, then calls the matching load method, which clears its panel and rebuilds every row in
 * code. Handlers share a few page fields: _sellenoBusy keeps Selleno calls from overlapping,
 * _themeReady stops a programmatic theme selection from being saved, and _editingSnippetId records
 * which snippet the editor holds. Failures are caught and shown in the section's status text,
 * usually with a log entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using DalroLia.App.Services;
using DalroLia.Core.Calendar;
using DalroLia.Core.Data;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using DalroLia.Core.Teams;
using DalroLia.Infrastructure.Selleno;
using DalroLia.Infrastructure.Teams;

namespace DalroLia.App.Views;

/// <summary>
/// Settings: accounts, VIP list, snippets, blocked senders, integrations,
/// appearance and legal links.
/// </summary>
public sealed partial class SettingsPage : Page
{
    private async void VipAdd_Click(object sender, RoutedEventArgs e)
    {
        // The address is normalized before it is checked or stored, so two inputs that normalize
        // to the same value hit the same row and do not create a duplicate.
        string? address = RemoteContentPolicy.NormalizeAddress(VipAddressBox.Text);
        if (address is null)
        {
            // When normalization yields null, only a hint is shown and nothing is written.
            AttentionStatusText.Text = Strings.Get("Settings_VipAddress");
            return;
        }
        // A blank or whitespace name becomes null, which the update branch reads as "keep the
        // current name".
        string? name = string.IsNullOrWhiteSpace(VipNameBox.Text) ? null : VipNameBox.Text.Trim();
        try
        {
            // The factory is resolved and invoked once per operation, and await using disposes
            // this context after the save and the reload.
            var db = App.Services.GetRequiredService<Func<VelrorixDbContext>>()();
            await using (db)
            {
                // This is an upsert keyed on the normalized address: a new address adds a row, and
                // a known one only updates its display name.
                var existing = await db.VipSenders.FirstOrDefaultAsync(v => v.Address == address).ConfigureAwait(true);
                if (existing is null)
                {
                    db.VipSenders.Add(new VipSender { Address = address, DisplayName = name });
                }
                else
                {
                    // For example, if the stored name is "Ana" and the name box is empty, "Ana"
                    // stays; if the box holds "Bo", the name becomes "Bo".
                    existing.DisplayName = name ?? existing.DisplayName;
                }
                // The input boxes are cleared only after the save succeeds, so after an exception
                // the typed values stay for a retry.
                await db.SaveChangesAsync().ConfigureAwait(true);
                VipAddressBox.Text = string.Empty;
                VipNameBox.Text = string.Empty;
                AttentionStatusText.Text = string.Empty;
                await ReloadVipsAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            AttentionStatusText.Text = ex.Message;
            DalroLia.Core.Diagnostics.AppLog.Warning("Einstellungen", "VIP nicht gespeichert: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads every VIP sender untracked because the rows are only displayed, then rebuilds VipList
    /// with one grid per sender, ordered by address. If the query throws, the exception reaches the
    /// caller before the list is cleared, so the old rows stay.
    /// </summary>
    private async Task ReloadVipsAsync()
    {
        var db = App.Services.GetRequiredService<Func<VelrorixDbContext>>()();
        await using (db)
        {
            List<VipSender> rows = await db.VipSenders
                .AsNoTracking()
                .OrderBy(v => v.Address)
                .ToListAsync()
                .ConfigureAwait(true);
            VipList.Children.Clear();
            foreach (VipSender row in rows)
            {
                var grid = new Grid { ColumnSpacing = 8 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                string label = string.IsNullOrWhiteSpace(row.DisplayName) ? row.Address : row.DisplayName + " · " + row.Address;
                grid.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                var remove = new Button
                {
                    Padding = new Thickness(8),
                    MinWidth = 36,
                    Content = new FontIcon
                    {
                        Glyph = "\uE74D",
                        FontSize = 14,
                        FontFamily = (FontFamily)Application.Current.Resources["SymbolThemeFontFamily"],
                    },
                };
                string removeTip = Strings.Get("Settings_VipRemove");
                ToolTipService.SetToolTip(remove, removeTip);
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(remove, removeTip);
                // The id is copied into a local so each remove handler captures its own row's id
                // and not the loop variable.
                Guid id = row.Id;
                remove.Click += async (_, _) =>
                {
                    try
                    {
                        var write = App.Services.GetRequiredService<Func<VelrorixDbContext>>()();
                        await using (write)
                        {
                            // The row is looked up again by id in a new context; if it is already
                            // gone, for example after a double click, nothing is deleted but the
                            // list is still reloaded.
                            var victim = await write.VipSenders.FirstOrDefaultAsync(v => v.Id == id).ConfigureAwait(true);
                            if (victim is not null)
                            {
                                write.VipSenders.Remove(victim);
                                await write.SaveChangesAsync().ConfigureAwait(true);
                            }
                            // The reload replaces every row, including the button whose handler is
                            // running here.
                            await ReloadVipsAsync().ConfigureAwait(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        AttentionStatusText.Text = ex.Message;
                        DalroLia.Core.Diagnostics.AppLog.Warning("Einstellungen", "VIP nicht entfernt: " + ex.Message);
                    }
                };
                Grid.SetColumn(remove, 1);
                grid.Children.Add(remove);
                VipList.Children.Add(grid);
            }
        }
    }

    // ===== Integrations: Selleno =====

    /// <summary>
    /// Die Überschrift bleibt neutral, nur die Einträge tragen den Plattformnamen.
    /// </summary>
    private void WireIntegrations()
    {
        IntegrationsHeaderText.Text = Strings.Get("Settings_Integrations");
        IntegrationsHintText.Text = Strings.Get("Settings_IntegrationsHint");
        SellenoBaseUrlBox.Header = Strings.Get("Settings_SellenoBaseUrl");
        // The base URL placeholder is a fixed literal, not a localized string.
        SellenoBaseUrlBox.PlaceholderText = "https://www.selleno.com";
        SellenoTokenBox.Header = Strings.Get("Settings_SellenoToken");
        SellenoTokenBox.PlaceholderText = Strings.Get("Settings_SellenoTokenPlaceholder");
        SellenoTestButton.Content = Strings.Get("Settings_SellenoTest");
    }

    /// <summary>
    /// Fills the Selleno fields from the stored settings. The token itself is never shown: the
    /// password box is emptied, and its placeholder only signals whether a token is stored.
    /// </summary>
    private async Task LoadIntegrationsAsync()
    {
        try
        {
            SellenoSettingsView settings = await Selleno().LoadSettingsAsync().ConfigureAwait(true);
            SellenoBaseUrlBox.Text = settings.BaseUrl;
            SellenoTokenBox.Password = string.Empty;
            SellenoTokenBox.PlaceholderText = settings.HasToken ? Strings.Get("Settings_KeyStored") : Strings.Get("Settings_SellenoTokenPlaceholder");
            // The last sync time is converted to local time and formatted with the short "g"
            // pattern of the current culture.
            SellenoSyncText.Text = settings.LastSync is { } at
                ? Strings.Format("Settings_SellenoLastSync", at.ToLocalTime().ToString("g", CultureInfo.CurrentCulture))
                : Strings.Get("Settings_SellenoNeverSynced");
            SellenoStatusText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            SellenoStatusText.Text = ex.Message;
            DalroLia.Core.Diagnostics.AppLog.Error("Einstellungen", "Selleno-Einstellungen nicht geladen", ex);
        }
    }

    /// <summary>
    /// The service is resolved from the container on every call, not cached on the page.
    /// </summary>
    private SellenoSyncService Selleno() => App.Services.GetRequiredService<SellenoSyncService>();

    private async void SellenoTest_Click(object sender, RoutedEventArgs e)
    {
        // _sellenoBusy is shared with SellenoRemove_Click, so a click while either operation runs
        // is ignored; the finally block always resets it.
        if (_sellenoBusy)
        {
            return;
        }
        _sellenoBusy = true;
        SellenoStatusText.Text = Strings.Get("Settings_SellenoTesting");
        try
        {
            // The typed base URL and token are passed as entered, and the service's result decides
            // whether the form is refreshed.
            SellenoTokenSaveResult outcome = await Selleno().TestAndSaveAsync(SellenoBaseUrlBox.Text, SellenoTokenBox.Password).ConfigureAwait(true);
            if (outcome.Saved)
            {
                SellenoTokenBox.Password = string.Empty;
                // The typed token is cleared and the stored state reloaded only when the service
                // reports the token as saved.
                await LoadIntegrationsAsync().ConfigureAwait(true);
            }
            // The message is set after the reload because LoadIntegrationsAsync empties
            // SellenoStatusText.
            SellenoStatusText.Text = outcome.Message;
        }
        catch (Exception ex)
        {
            SellenoStatusText.Text = ex.Message;
            DalroLia.Core.Diagnostics.AppLog.Warning("Selleno", "Selleno-Verbindung nicht geprüft: " + ex.Message);
        }
        finally
        {
            _sellenoBusy = false;
        }
    }

    private async void SellenoRemove_Click(object sender, RoutedEventArgs e)
    {
        if (_sellenoBusy)
        {
            return;
        }
        _sellenoBusy = true;
        try
        {
            await Selleno().RemoveTokenAsync().ConfigureAwait(true);
            SellenoTokenBox.Password = string.Empty;
            await LoadIntegrationsAsync().ConfigureAwait(true);
            // This text is set after the reload for the same reason, since LoadIntegrationsAsync
            // blanks the status line.
            SellenoStatusText.Text = Strings.Get("Settings_SellenoRemoved");
        }
        catch (Exception ex)
        {
            SellenoStatusText.Text = ex.Message;
            DalroLia.Core.Diagnostics.AppLog.Warning("Einstellungen", "Selleno-Token nicht entfernt: " + ex.Message);
        }
        finally
        {
            _sellenoBusy = false;
        }
    }


    // ===== Legal: imprint / privacy / in-app contacting =====

    private void WireLegalCard()
    {
        LegalHeaderText.Text = Strings.Get("Legal_SettingsTitle");
        LegalHintText.Text = Strings.Get("Legal_SettingsHint");
        OpenImprintButton.Content = Strings.Get("Legal_TabImprint");
        OpenPrivacyButton.Content = Strings.Get("Legal_TabPrivacy");
        OpenContactButton.Content = Strings.Get("Help_Contact");
    }

    /// <summary>
    /// If the main window instance is not a MainWindow, the null-conditional call does nothing.
    /// </summary>
    private void OpenImprint_Click(object sender, RoutedEventArgs e)
    {
        (App.MainWindowInstance as MainWindow)?.OpenLegal("imprint");
    }

    private void OpenPrivacy_Click(object sender, RoutedEventArgs e)
    {
        (App.MainWindowInstance as MainWindow)?.OpenLegal("privacy");
    }

    private async void OpenContact_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is given this page's XamlRoot so it opens in the same window.
        await ContactDialog.ShowAsync(XamlRoot);
    }

    private async Task LoadThemeAsync()
    {
        try
        {
            // The stored value is normalized, then mapped to an index: "light" gives 0, "dark"
            // gives 1, and any other value gives 2, the system option.
            string theme = AppThemePreference.Normalize(await _settings.GetPlainAsync("ui.theme").ConfigureAwait(true));
            // _themeReady is false while the index is assigned, so the SelectionChanged event
            // raised by that assignment returns early and does not save the value back.
            _themeReady = false;
            ThemeCombo.SelectedIndex = theme switch { "light" => 0, "dark" => 1, _ => 2 };
            _themeReady = true;
        }
        catch (Exception ex)
        {
            // The flag is also set on failure so the user can still change the theme by hand.
            _themeReady = true;
            DalroLia.Core.Diagnostics.AppLog.Warning("Einstellungen", "Darstellung nicht geladen: " + ex.Message);
        }
    }

    private async void ThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An index below zero means nothing is selected, so there is nothing to store.
        if (!_themeReady || ThemeCombo.SelectedIndex < 0)
        {
            return;
        }
        // This mapping is the reverse of the one in LoadThemeAsync, and the two must stay in step.
        string theme = ThemeCombo.SelectedIndex switch { 0 => "light", 1 => "dark", _ => "system" };
        try
        {
            await _settings.SavePlainAsync("ui.theme", theme).ConfigureAwait(true);
            // The theme is applied only after it is saved, so if the save throws, the window keeps
            // its current theme.
            AppThemeApplier.Apply(App.MainWindowInstance, theme);
            DalroLia.Core.Diagnostics.AppLog.Info("Einstellungen", "Darstellung: " + theme + ".");
        }
        catch (Exception ex)
        {
            DalroLia.Core.Diagnostics.AppLog.Error("Einstellungen", "Darstellung nicht gespeichert.", ex);
            StatusText.Text = ex.Message;
        }
    }

    // ===== Snippets CRUD =====

    private async Task LoadSnippetsAsync()
    {
        try
        {
            var service = App.Services.GetRequiredService<ITextSnippetService>();
            IReadOnlyList<TextSnippet> rows = await service.ListAsync().ConfigureAwait(true);
            // The panel is cleared first so that an empty result shows only the placeholder text.
            SnippetsPanel.Children.Clear();
            if (rows.Count == 0)
            {
                SnippetsPanel.Children.Add(new TextBlock { Text = "Noch keine Textbausteine.", FontSize = 12 });
                return;
            }
            foreach (TextSnippet snippet in rows)
            {
                SnippetsPanel.Children.Add(BuildSnippetRow(snippet));
            }
        }
        catch (Exception ex)
        {
            SnippetStatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Builds one snippet row with a 120-pixel token column, a star-sized body column and two
    /// auto-sized buttons for edit and delete.
    /// </summary>
    private UIElement BuildSnippetRow(TextSnippet snippet)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var tokenText = new TextBlock { Text = snippet.Token, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        // Newlines in the body become spaces so the preview fits on one trimmed line.
        var bodyText = new TextBlock { Text = snippet.Body.Replace('\n', ' '), TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1, VerticalAlignment = VerticalAlignment.Center };
        var edit = IconButton("\uE70F", "Settings_SnippetEdit", (_, _) => LoadSnippet(snippet));
        var remove = IconButton("\uE74D", "Settings_SnippetDelete", async (_, _) =>
        {
            try
            {
                await App.Services.GetRequiredService<ITextSnippetService>().DeleteAsync(snippet.Id).ConfigureAwait(true);
                // If the deleted snippet is the one in the editor, the editor is reset so it no
                // longer refers to the deleted Id.
                if (_editingSnippetId == snippet.Id)
                {
                    SnippetNew_Click(this, new RoutedEventArgs());
                }
                await LoadSnippetsAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                SnippetStatusText.Text = ex.Message;
                DalroLia.Core.Diagnostics.AppLog.Warning("Einstellungen", "Textbaustein nicht entfernt: " + ex.Message);
            }
        });
        Grid.SetColumn(bodyText, 1);
        Grid.SetColumn(edit, 2);
        Grid.SetColumn(remove, 3);
        grid.Children.Add(tokenText);
        grid.Children.Add(bodyText);
        grid.Children.Add(edit);
        grid.Children.Add(remove);
        return grid;
    }

    /// <summary>
    /// Setting _editingSnippetId makes the next save reuse this snippet's Id, so the save updates
    /// it and does not add a new one.
    /// </summary>
    private void LoadSnippet(TextSnippet snippet)
    {
        _editingSnippetId = snippet.Id;
        SnippetTokenBox.Text = snippet.Token;
        SnippetBodyBox.Text = snippet.Body;
        SnippetStatusText.Text = string.Empty;
    }

    /// <summary>
    /// Clearing _editingSnippetId makes the next save generate a new Id.
    /// </summary>
    private void SnippetNew_Click(object sender, RoutedEventArgs e)
    {
        _editingSnippetId = null;
        SnippetTokenBox.Text = string.Empty;
        SnippetBodyBox.Text = string.Empty;
        SnippetStatusText.Text = string.Empty;
    }

    private async void SnippetSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var service = App.Services.GetRequiredService<ITextSnippetService>();
            // The Id comes from the snippet being edited or a new Guid, and null text from the
            // boxes becomes an empty string.
            var snippet = new TextSnippet { Id = _editingSnippetId ?? Guid.NewGuid(), Token = SnippetTokenBox.Text ?? string.Empty, Body = SnippetBodyBox.Text ?? string.Empty };
            TextSnippet saved = await service.SaveAsync(snippet).ConfigureAwait(true);
            // The editor takes the Id and token returned by the service, so the box shows the
            // token as stored and later saves target the same snippet.
            _editingSnippetId = saved.Id;
            SnippetTokenBox.Text = saved.Token;
            SnippetStatusText.Text = "Gespeichert.";
            await LoadSnippetsAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            SnippetStatusText.Text = ex.Message;
        }
    }

    // ===== Block list =====

    private async Task LoadBlockedSendersAsync()
    {
        try
        {
            // Blocked senders are read through the service, and the panel is rebuilt with one row
            // and unblock button per sender.
            var service = App.Services.GetRequiredService<IBlockedSenderService>();
            IReadOnlyList<BlockedSender> rows = await service.ListAsync().ConfigureAwait(true);
            BlockedPanel.Children.Clear();
            if (rows.Count == 0)
            {
                BlockedPanel.Children.Add(new TextBlock { Text = "Keine blockierten Absender.", FontSize = 12 });
                return;
            }
            foreach (BlockedSender row in rows)
            {
                var grid = new Grid { ColumnSpacing = 8 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The label follows the same rule as the VIP list: "name · address", or just the
                // address when the name is blank.
                var label = new TextBlock { Text = string.IsNullOrWhiteSpace(row.DisplayName) ? row.Address : row.DisplayName + " · " + row.Address, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                var unblock = IconButton("\uE74D", "Settings_Unblock", async (_, _) =>
                {
                    try
                    {
                        // Unblocking is done by the row's address, not by an id.
                        await App.Services.GetRequiredService<IBlockedSenderService>().UnblockAsync(row.Address).ConfigureAwait(true);
                        // The inbox shell state is told that mailboxes changed before the list is
                        // reloaded.
                        InboxShellStateNotify();
                        await LoadBlockedSendersAsync().ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        // On failure, the whole panel is replaced by the error text, which stays
                        // until the next successful load.
                        BlockedPanel.Children.Clear();
                        BlockedPanel.Children.Add(new TextBlock { Text = ex.Message, TextWrapping = TextWrapping.Wrap });
                        DalroLia.Core.Diagnostics.AppLog.Warning("Einstellungen", "Absender nicht entsperrt: " + ex.Message);
                    }
                });
                Grid.SetColumn(unblock, 1);
                grid.Children.Add(label);
                grid.Children.Add(unblock);
                BlockedPanel.Children.Add(grid);
            }
        }
        catch (Exception ex)
        {
            BlockedPanel.Children.Clear();
            BlockedPanel.Children.Add(new TextBlock { Text = ex.Message, TextWrapping = TextWrapping.Wrap });
        }
    }

    private static void InboxShellStateNotify()
    {
        Navigation.InboxShellState.NotifyMailboxesChanged();
    }

    /// <summary>
    /// Creates a symbol-font icon button, applies the localized text for the given key through
    /// Loc.Apply, and attaches the click handler.
    /// </summary>
    private static Button IconButton(string glyph, string key, RoutedEventHandler click)
    {
        var button = new Button { Padding = new Thickness(8, 6, 8, 6), MinWidth = 36, Content = new FontIcon { Glyph = glyph, FontFamily = (FontFamily)Application.Current.Resources["SymbolThemeFontFamily"], FontSize = 14 } };
        Loc.Apply(button, key);
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Clears the navigation panel and refills it in a fixed order of captions, each followed by
    /// its section buttons. It then shows the current _settingsSection and starts restoring the
    /// saved tab without awaiting it.
    /// </summary>
    private void BuildSettingsNav()
    {
        SettingsNav.Children.Clear();
        AddNavCaption("Postfach");
        AddNavButton("accounts");
        AddNavButton("snippets");
        AddNavButton("blocked");
        AddNavCaption("Aufmerksamkeit");
        AddNavButton("attention");
        AddNavCaption("Zusammenarbeit");
        AddNavButton("teams");
        AddNavButton("whatsapp");
        AddNavButton("calendar");
        AddNavCaption("App");
        AddNavButton("appearance");
        AddNavButton("modules");
        AddNavButton("ai");
        AddNavButton("integrations");
        AddNavCaption("Daten und Recht");
        AddNavButton("database");
        AddNavButton("remote");
        AddNavButton("legal");
        SettingsNavCard.PreviewKeyDown += SettingsNav_Key;
        ShowSection(_settingsSection);
        RestoreSettingsTabAsync();
    }

    /// <summary>
    /// Captions use the app's CaptionStyle resource, with extra top margin to set each group apart
    /// from the buttons above it.
    /// </summary>
    private void AddNavCaption(string text)
    {
        SettingsNav.Children.Add(new TextBlock
        {
            Text = text,
            Style = (Style)Application.Current.Resources["CaptionStyle"],
            Margin = new Thickness(8, 12, 8, 2),
        });
    }
}
