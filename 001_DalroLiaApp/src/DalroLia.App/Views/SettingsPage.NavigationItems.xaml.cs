/*
 * Supplies the settings page's navigation entries, built-in module labels, a per-row record for
 * the module list, and the account-deletion handler. Deletion reads the account id from the
 * clicked button's Tag, confirms it in a dialog anchored to the page's XamlRoot, deletes through
 * _accounts, then reloads the account list. Success and errors go to StatusText; an invalid tag or
 * a cancelled dialog ends silently.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DalroLia.Core.Modules;
using DalroLia.Core.Data;

namespace DalroLia.App.Views;

/// <summary>
/// Alle Einstellungen: Konten, Signaturen, Darstellung, Benachrichtigungen, KI und Secrets.
/// </summary>
public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Each entry pairs a section id with a German title; teams, whatsapp and calendar also occur
    /// as keys in BuiltInLabels.
    /// </summary>
    private static readonly (string Id, string Title)[] NavItems =
    [
        ("accounts", "Konten"),
        ("snippets", "Textbausteine und Signaturen"),
        ("blocked", "Blockierte Absender"),
        ("attention", "Benachrichtigungen, VIP und Ruhezeiten"),
        ("teams", "Teams"),
        ("whatsapp", "WhatsApp"),
        ("calendar", "Kalender"),
        ("appearance", "Darstellung"),
        ("modules", "Module"),
        ("ai", "KI"),
        ("integrations", "Integrationen"),
        ("database", "Datenbank und Secrets"),
        ("remote", "Datenschutz"),
        ("legal", "Impressum, Kontakt und Über")
    ];

    /// <summary>Anzeigenamen der fest mitausgelieferten Module, nach ihrer Kennung.</summary>
    private static readonly Dictionary<string, string> BuiltInLabels = new()
    {
        ["teams"] = "Teams Chat",
        ["whatsapp"] = "WhatsApp",
        ["calendar"] = "Kalender",
        ["books"] = "Bücher",
        ["omers"] = "Ömers Team",
        ["mappe"] = "Mappe",
        ["selleno"] = "Selleno",
        ["bulk"] = "Serienmail",
    };

    /// <summary>Eine Zeile der Modulliste.</summary>
    private sealed class ModuleRow
    {
        public required OptionalModule Module { get; init; }
        public required TextBlock Status { get; init; }
        public required ToggleSwitch Toggle { get; init; }
        public required Button Open { get; init; }

        /// <summary>Innerer Wächter, damit das Programmieren des Schalters nichts speichert.</summary>
        public SettingToggleGate Gate { get; } = new();
    }

    /// <summary>Löscht nach Rückfrage das Konto, dessen Kennung im Tag des Buttons steht.</summary>
    private async void DeleteAccount_Click(object sender, RoutedEventArgs e)
    {
        // The tag must be a Guid in "N" format, 32 hex digits without hyphens; any other tag, or a
        // sender that is not a Button, is ignored.
        if (sender is not Button { Tag: string tag } || !Guid.TryParseExact(tag, "N", out var accountId))
        {
            return;
        }
        // A ContentDialog can only be shown with a XamlRoot, so the page must already be in the
        // visual tree.
        if (this.XamlRoot is null)
        {
            this.StatusText.Text = "Löschen nicht möglich — Seite noch nicht bereit.";
            return;
        }
        // Close is the default button, so pressing Enter cancels instead of deleting.
        var dialog = new ContentDialog
        {
            Title = "Konto löschen?",
            Content = "Postfach und lokale Zugangsdaten (DPAPI) werden entfernt. Nachrichten in SQLite bleiben ggf. als verwaiste Threads.",
            PrimaryButtonText = "Löschen",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        // An async void handler has no caller to receive exceptions, so delete and reload failures
        // are caught and shown here.
        try
        {
            await this._accounts.DeleteAsync(accountId, default);
            // Runs only after a successful delete; if it throws, the account is gone but the error
            // is shown.
            await this.ReloadAccountsAsync();
            this.StatusText.Text = "Konto gelöscht.";
        }
        catch (Exception ex)
        {
            this.StatusText.Text = "Fehler: " + ex.Message;
        }
    }
}
