/*
 * Implements the settings page's two removal flows, each confirmed through a ContentDialog whose
 * default button is Close, so pressing Enter cancels. Web-module removal drops the module's layout
 * entry by its nav tag, deletes its own WebView2 profile folder if it has one, then refreshes via
 * LayoutChangedAsync. Key deletion removes a stored secret through _settings, clears the matching
 * input, resets the preferred provider if it pointed at that key's provider, and recomputes
 * whether the AI setup banner shows. Failures in either flow are logged and reported in StatusText
 * rather than thrown.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DalroLia.App.Services;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Modules;

namespace DalroLia.App.Views;

public sealed partial class SettingsPage : Page
{
    private async Task RemoveWebModuleAsync(WebModule module)
    {
        var dialog = new ContentDialog
        {
            Title = "Web-Modul entfernen",
            Content = "„" + module.Title + "“ aus der Seitenleiste entfernen? Gespeicherte Anmeldedaten dieses Moduls werden gelöscht, sofern sie nicht gerade in Gebrauch sind.",
            PrimaryButtonText = "Entfernen",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
            return;
        try
        {
            await LayoutStore.RemoveWebModuleAsync(WebModules.NavTag(module));
            if (module.OwnProfile)
            {
                // Any exception from deleting the profile folder is ignored, so the layout entry
                // stays removed and LayoutChangedAsync still runs even if the folder remains on
                // disk.
                try { Directory.Delete(AppDataPaths.GetWebView2WebModuleUserDataFolder(module.Id), recursive: true); }
                catch (Exception) { }
            }
            await LayoutChangedAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Einstellungen", "Web-Modul konnte nicht entfernt werden.", ex);
            StatusText.Text = "Das Web-Modul konnte nicht entfernt werden.";
        }
    }

    private async Task DeleteKeyAsync(string secretKey, PasswordBox box, string emptyPlaceholder, string label, TextBox? baseUrlBox = null, string? providerTag = null)
    {
        try
        {
            // Checked before building the dialog, so a missing key only produces a status message
            // and never a confirmation prompt.
            if (!await _settings.HasKeyAsync(secretKey))
            {
                StatusText.Text = Strings.Format("Settings_NoKeyToDelete", new object[] { label });
                return;
            }

            var dlg = new ContentDialog
            {
                Title = Strings.Get("Settings_DeleteKeyConfirmTitle"),
                Content = new TextBlock
                {
                    Text = Strings.Format("Settings_DeleteKeyConfirmBody", new object[] { label }),
                    TextWrapping = TextWrapping.Wrap,
                },
                PrimaryButtonText = Strings.Get("Settings_DeleteKeyConfirm"),
                CloseButtonText = Strings.Get("Settings_DeleteKeyCancel"),
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot,
            };
            if (await dlg.ShowAsync() != ContentDialogResult.Primary)
                return;

            await _settings.DeleteSecretAsync(secretKey);
            box.Password = string.Empty;
            box.PlaceholderText = emptyPlaceholder;
            // A non-null baseUrlBox marks the OpenAI-compatible provider: its fixed base URL
            // setting is deleted as well, whatever secretKey was passed.
            if (baseUrlBox != null)
            {
                await _settings.DeletePlainAsync("ai.openai_compatible.base_url");
                baseUrlBox.Text = string.Empty;
            }

            // Entfernt der Nutzer den Schlüssel des bevorzugten Anbieters, wird die Wahl
            // auf „Automatisch“ zurückgesetzt.
            if (providerTag != null
                && string.Equals(await _settings.GetPlainAsync("ai.preferred_provider"), providerTag, StringComparison.OrdinalIgnoreCase))
            {
                await _settings.SavePlainAsync("ai.preferred_provider", string.Empty);
                SelectPreferredProvider("auto");
            }

            // Setup-Banner neu bewerten: ohne verbleibenden Key und ohne Demo-Modus wird es wieder angezeigt.
            var anyKey = await _settings.HasKeyAsync("ai.anthropic.api_key")
                || await _settings.HasKeyAsync("ai.xai.api_key")
                || await _settings.HasKeyAsync("ai.openai_compatible.api_key");
            // Read after the possible reset above, so a just-cleared preference gives an empty
            // mode; e.g. deleting the last key while "xai" was preferred yields anyKey false and
            // mode empty, making the banner visible.
            var mode = await _settings.GetPlainAsync("ai.preferred_provider") ?? string.Empty;
            AiSetupBanner.Visibility = anyKey || string.Equals(mode, "demo", StringComparison.OrdinalIgnoreCase)
                ? Visibility.Collapsed
                : Visibility.Visible;

            AppLog.Info("Einstellungen", $"API-Key gelöscht: {label}.");
            StatusText.Text = Strings.Format("Settings_KeyDeleted", new object[] { label });
        }
        catch (Exception ex)
        {
            AppLog.Error("Einstellungen", $"API-Key {label} konnte nicht gelöscht werden.", ex);
            // Only the exception message reaches the user, while the log entry keeps the full
            // exception.
            StatusText.Text = Strings.Format("Settings_KeyDeleteFailed", new object[] { ex.Message });
        }
    }
}
