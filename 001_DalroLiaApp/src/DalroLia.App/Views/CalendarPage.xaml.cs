/*
 * Code-behind for the agenda page. On each navigation it asks the calendar service for a status,
 * then shows either a setup panel or a workspace listing up to 100 upcoming events. Button
 * handlers load demo events, import an ICS file or URL, or run a Google sync, and each ends by
 * calling ReloadAsync so the view matches the new data. The file, URL and sync paths also refresh
 * the module menu first. Results and exceptions go to one status banner instead of propagating,
 * because the handlers are async void and the first load is fire-and-forget.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using DalroLia.App.Controls;
using DalroLia.Core.Calendar;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Modules;
using System;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace DalroLia.App.Views;

public sealed partial class CalendarPage : Page
{
    /// <summary>
    /// Both services are resolved from the app-wide container in the constructor, so App.Services
    /// must be set up before the page is created.
    /// </summary>
    private readonly ICalendarService _calendar;
    private readonly IGoogleCalendarClient _google;

    public CalendarPage()
    {
        InitializeComponent();
        _calendar = App.Services.GetRequiredService<ICalendarService>();
        _google = App.Services.GetRequiredService<IGoogleCalendarClient>();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The task is discarded, but InitializeAsync catches every exception itself. The reload
        // runs on every navigation to the page, not only the first.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the element updates in
            // ReloadAsync need.
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowStatus("Fehler: " + ex.Message);
        }
    }

    private async Task ReloadAsync()
    {
        var status = await _calendar.GetStatusAsync().ConfigureAwait(true);
        // The setup view appears only when both are missing. For example, no client ID but 3
        // imported events gives false, so the workspace shows those events.
        var setupNeeded = !status.HasGoogleClientId && status.EventCount == 0;
        if (setupNeeded)
        {
            ShowSetupState();
            return;
        }

        ShowWorkspaceState(status);
        // With label "Demo", 4 events and no LastSyncAt this yields "Demo · 4 Termin(e)". The sync
        // suffix appears only when a time is present.
        ModeText.Text = $"{status.ModeLabel} · {status.EventCount} Termin(e)" +
                       (status.LastSyncAt is { } sync
                           ? $" · zuletzt {sync.ToLocalTime():dd.MM.yyyy HH:mm}"
                           : string.Empty);
        // At most 100 events are requested. The list and the empty panel are toggled as a pair, so
        // exactly one of them is visible.
        var events = await _calendar.ListUpcomingAsync(null, 100).ConfigureAwait(true);
        EventList.ItemsSource = events;
        EmptyPanel.Visibility = events.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EventList.Visibility = events.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (events.Count > 0)
            ShowStatus($"{events.Count} bevorstehende Termine.");
        else
            ShowStatus("Keine Termine — ICS importieren oder Google sync.");
    }

    private void ShowSetupState()
    {
        SetupPanel.Configure(
            "Kalender einrichten",
            "Noch keine Google-Client-ID und keine Termine. Öffne die Agenda für ICS-Import, hinterlege die Client-ID in den Einstellungen — oder starte mit Demo-Events.",
            "Google: OAuth Client-ID (Desktop) unter Einstellungen. Alternativ: ICS-Datei/URL ohne OAuth. Demo nur zum UI-Test — keine Secrets im Repo.",
            primaryLabel: "Agenda öffnen (ICS)",
            showSecondary: true,
            secondaryLabel: "Demo-Events laden");
        SetupPanel.Visibility = Visibility.Visible;
        WorkspaceGrid.Visibility = Visibility.Collapsed;
        HeaderActions.Visibility = Visibility.Collapsed;
        // The banner is hidden here, and on the setup path ReloadAsync returns before any
        // ShowStatus, so no earlier message stays over the setup panel.
        StatusBanner.Visibility = Visibility.Collapsed;
        SubtitleText.Text = "Agenda · Setup erforderlich";
    }

    private void ShowWorkspaceState(CalendarSyncStatus status)
    {
        SetupPanel.Visibility = Visibility.Collapsed;
        WorkspaceGrid.Visibility = Visibility.Visible;
        HeaderActions.Visibility = Visibility.Visible;
        // The status banner is left alone, so each caller decides what message to show.
        SubtitleText.Text = status.IsDemoMode
            ? "Agenda · Demo / ICS"
            : "Agenda · Google Calendar";
    }

    /// <summary>
    /// Switches to the workspace without reloading. The status only sets the subtitle, and the list
    /// is forced empty even if the service holds events, until the next ReloadAsync.
    /// </summary>
    private async void SetupSettings_Click(object sender, RoutedEventArgs e)
    {
        var status = await _calendar.GetStatusAsync().ConfigureAwait(true);
        ShowWorkspaceState(status);
        ModeText.Text = "Kein Google OAuth — ICS-Import nutzen oder Client-ID unter Einstellungen speichern.";
        EventList.ItemsSource = Array.Empty<CalendarEventDto>();
        EmptyPanel.Visibility = Visibility.Visible;
        EventList.Visibility = Visibility.Collapsed;
        ShowStatus("Agenda bereit für ICS. Google Client-ID: Einstellungen → Google Kalender.");
    }

    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        // Every call makes the banner visible again, including after ShowSetupState hid it.
        StatusBanner.Visibility = Visibility.Visible;
    }

    private async void LoadDemo_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Unlike the import and sync paths, loading demo events does not refresh the module
            // menu.
            var result = await _calendar.EnsureDemoEventsAsync().ConfigureAwait(true);
            ShowStatus(result.Message);
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowStatus("Fehler: " + ex.Message);
        }
    }

    private async void ImportFile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FileOpenPicker();
            var hwnd = WindowNative.GetWindowHandle(App.MainWindowInstance);
            // In a desktop WinUI app the picker must be tied to the owning window handle before it
            // is shown.
            InitializeWithWindow.Initialize(picker, hwnd);
            picker.FileTypeFilter.Add(".ics");
            picker.FileTypeFilter.Add(".ical");
            picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            var file = await picker.PickSingleFileAsync();
            // A cancelled picker yields null, and the method returns without any status message.
            if (file is null) return;

            var result = await _calendar.ImportIcsFileAsync(file.Path).ConfigureAwait(true);
            ShowStatus(result.Message);
            NotifyModulesChanged();
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowStatus("ICS-Import fehlgeschlagen: " + ex.Message);
        }
    }

    private async void ImportUrl_Click(object sender, RoutedEventArgs e)
    {
        await PromptAndImportUrlAsync().ConfigureAwait(true);
    }

    private async void ImportUrlBox_Click(object sender, RoutedEventArgs e)
    {
        // The ?. turns null text into null, and IsNullOrWhiteSpace rejects null, empty and
        // whitespace-only input alike.
        var url = IcsUrlBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            ShowStatus("Bitte eine ICS-URL eingeben.");
            return;
        }

        await ImportUrlCoreAsync(url).ConfigureAwait(true);
    }

    /// <summary>
    /// The dialog is prefilled from the inline URL box, and an accepted URL is written back to it
    /// so both inputs agree.
    /// </summary>
    private async Task PromptAndImportUrlAsync()
    {
        var box = new TextBox
        {
            PlaceholderText = "https://…/calendar.ics",
            Text = IcsUrlBox.Text ?? string.Empty,
            MinWidth = 360
        };

        var dialog = new ContentDialog
        {
            Title = "Kalender per ICS-URL importieren",
            Content = box,
            PrimaryButtonText = "Importieren",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        // The dialog needs the page's XamlRoot to be shown. Any result other than Primary, such as
        // Abbrechen, ends the method with no message.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var url = box.Text?.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            ShowStatus("Keine URL angegeben.");
            return;
        }

        IcsUrlBox.Text = url;
        await ImportUrlCoreAsync(url).ConfigureAwait(true);
    }

    private async Task ImportUrlCoreAsync(string url)
    {
        try
        {
            // Shown before the download so the wait is visible; it is then replaced by the result
            // message or the error text.
            ShowStatus("ICS-URL wird geladen…");
            var result = await _calendar.ImportIcsUrlAsync(url).ConfigureAwait(true);
            ShowStatus(result.Message);
            NotifyModulesChanged();
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowStatus("ICS-URL fehlgeschlagen: " + ex.Message);
        }
    }

    private async void SyncGoogle_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Without tokens, a stub authorization URL is requested, and null means no client ID
            // is stored. Either way the sync below still runs, and its result message replaces
            // this one.
            if (!await _google.HasOAuthTokensAsync().ConfigureAwait(true))
            {
                var stubUrl = await _google.BeginOAuthStubAsync().ConfigureAwait(true);
                if (stubUrl is null)
                    ShowStatus("Keine Google Client-ID — unter Einstellungen hinterlegen. Lade Demo-Events…");
                else
                    ShowStatus("OAuth-Stub: Autorisierungs-URL vorbereitet (Token-Austausch folgt). Bis dahin Demo-/ICS-Events. URL: " + stubUrl);
            }

            var result = await _calendar.SyncGoogleAsync().ConfigureAwait(true);
            ShowStatus(result.Message);
            NotifyModulesChanged();
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowStatus("Google-Sync fehlgeschlagen: " + ex.Message);
        }
    }

    /// <summary>
    /// Callers do not await this method, so ReloadAsync proceeds while the menu refreshes. A
    /// failure is logged rather than shown in the banner.
    /// </summary>
    private static async void NotifyModulesChanged()
    {
        try
        {
            await App.Services.GetRequiredService<IModuleActivationService>().RefreshAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Einstellungen", "Module-Menü konnte nicht aktualisiert werden.", ex);
        }
    }
}
