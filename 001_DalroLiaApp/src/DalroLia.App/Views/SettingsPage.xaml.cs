/*
 * Loads, shows and stores the VIP-only and quiet-hours notification options on the settings page.
 * WireAttention sets the localized labels and hooks each toggle to SaveFlagAsync.
 * LoadAttentionAsync fills the controls from plain settings while _attentionReady is false, so the
 * Toggled handlers do not write back values that are only being loaded. Quiet start and end times
 * are stored only when QuietSave_Click runs. Every failure puts the exception message in
 * AttentionStatusText and writes a log entry.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Documents;
using DalroLia.App.Services;
using DalroLia.Core.Email;
using DalroLia.Core.Ai;

using Windows.System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using DalroLia.Core.Modules;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace DalroLia.App.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Gate for the toggle handlers: false during LoadAttentionAsync, so setting IsOn from code
    /// there is not saved as a user change.
    /// </summary>
    private bool _attentionReady;
    private bool _sellenoBusy;
    private bool _themeReady;
    private Guid? _editingSnippetId;
    private const string SettingsTabKey = "ui.settingsTab";
    private bool _narrowNav;
    private readonly SettingsService _settings;
    private readonly IEmailAccountService _accounts;
    private readonly IEmailCredentialStore _credentials;
    private int _reloadEpoch;
    private readonly MailNotificationService _notifications;
    private readonly IRemoteContentTrustService _remoteContent;
    private readonly IModuleActivationService _modules;

    private void WireAttention()
    {
        AttentionHeaderText.Text = Strings.Get("Settings_VipTitle");
        VipOnlyToggle.Header = Strings.Get("Settings_VipOnly");
        VipOnlyToggle.OnContent = Strings.Get("Settings_NotificationsOn");
        VipOnlyToggle.OffContent = Strings.Get("Settings_NotificationsOff");
        VipHintText.Text = Strings.Get("Settings_VipHint");
        VipAddressBox.Header = Strings.Get("Settings_VipAddress");
        VipNameBox.Header = Strings.Get("Settings_VipName");
        QuietToggle.Header = Strings.Get("Settings_QuietEnabled");
        QuietToggle.OnContent = Strings.Get("Settings_NotificationsOn");
        QuietToggle.OffContent = Strings.Get("Settings_NotificationsOff");
        QuietHintText.Text = Strings.Get("Settings_QuietHint");
        QuietStartBox.Header = Strings.Get("Settings_QuietStart");
        QuietEndBox.Header = Strings.Get("Settings_QuietEnd");
        QuietWeekendsToggle.Header = Strings.Get("Settings_QuietWeekends");
        QuietWeekendsToggle.OnContent = Strings.Get("Settings_NotificationsOn");
        QuietWeekendsToggle.OffContent = Strings.Get("Settings_NotificationsOff");
        // Each toggle stores its own key at once; SaveFlagAsync catches its own errors, so these
        // async lambdas do not rethrow.
        VipOnlyToggle.Toggled += async (_, _) =>
        {
            if (_attentionReady) await SaveFlagAsync("notify.vipOnly", VipOnlyToggle.IsOn);
        };
        QuietToggle.Toggled += async (_, _) =>
        {
            if (_attentionReady) await SaveFlagAsync("quiet.enabled", QuietToggle.IsOn);
        };
        QuietWeekendsToggle.Toggled += async (_, _) =>
        {
            if (_attentionReady) await SaveFlagAsync("quiet.weekends", QuietWeekendsToggle.IsOn);
        };
    }

    /// <summary>
    /// Null or blank input does nothing. An unknown key still goes through SectionId and
    /// ShowSection but matches no case, so target is null and nothing scrolls.
    /// </summary>
    public void FocusSection(string? section)
    {
        if (string.IsNullOrWhiteSpace(section)) return;
        string id = SectionId(section);
        ShowSection(id);
        FrameworkElement? target = section switch
        {
            "notifications" => NotificationsToggle,
            "theme" => ThemeCombo,
            "modules" => ModulesCard,
            "accounts" => AccountsCard,
            "attention" => AttentionCard,
            "remote" => RemoteCard,
            "ai" => AiCard,
            "integrations" => IntegrationsCard,
            "snippets" => SnippetsCard,
            "blocked" => BlockedCard,
            "teams" => TeamsSection,
            "whatsapp" => WhatsAppSection,
            "calendar" => CalendarSection,
            "legal" => LegalCard,
            "database" => DatabaseCard,
            "appearance" => AppearanceCard,
            _ => null
        };
        // Asks the enclosing scrollable area to scroll the chosen control into view.
        target?.StartBringIntoView();
    }

    private async Task LoadAttentionAsync()
    {
        _attentionReady = false;
        try
        {
            // A flag reads as on only when the stored text is exactly "1"; a missing value or "0"
            // reads as off.
            VipOnlyToggle.IsOn = await _settings.GetPlainAsync("notify.vipOnly") == "1";
            QuietToggle.IsOn = await _settings.GetPlainAsync("quiet.enabled") == "1";
            QuietWeekendsToggle.IsOn = await _settings.GetPlainAsync("quiet.weekends") == "1";
            // With nothing stored, the boxes show 22:00 and 07:00; these defaults are not written
            // back until the save button is clicked.
            QuietStartBox.Text = await _settings.GetPlainAsync("quiet.start") ?? "22:00";
            QuietEndBox.Text = await _settings.GetPlainAsync("quiet.end") ?? "07:00";
            await ReloadVipsAsync();
            // Clears any message left by an earlier failure.
            AttentionStatusText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            AttentionStatusText.Text = ex.Message;
            Core.Diagnostics.AppLog.Error("Einstellungen", "VIP und Ruhezeiten nicht geladen", ex);
        }
        finally
        {
            // Runs in finally so the toggle handlers are re-enabled even after a failed load; the
            // section from Navigation.SettingsFocus.Take() is applied only after the controls are
            // filled.
            _attentionReady = true;
            FocusSection(Navigation.SettingsFocus.Take());
        }
    }

    private async Task SaveFlagAsync(string key, bool on)
    {
        try
        {
            // Stored as "1" or "0", the form LoadAttentionAsync compares against.
            await _settings.SavePlainAsync(key, on ? "1" : "0");
            AttentionStatusText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            AttentionStatusText.Text = ex.Message;
            Core.Diagnostics.AppLog.Warning("Einstellungen", $"Einstellung nicht gespeichert: {ex.Message}");
        }
    }

    /// <summary>
    /// Event handler, so it is async void and must catch everything itself. The text is trimmed but
    /// not checked as a time. Start is saved before end, so if the second save fails the new start
    /// is already stored.
    /// </summary>
    private async void QuietSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _settings.SavePlainAsync("quiet.start", QuietStartBox.Text.Trim());
            await _settings.SavePlainAsync("quiet.end", QuietEndBox.Text.Trim());
            AttentionStatusText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            AttentionStatusText.Text = ex.Message;
            Core.Diagnostics.AppLog.Warning("Einstellungen", $"Ruhezeiten nicht gespeichert: {ex.Message}");
        }
    }
}
