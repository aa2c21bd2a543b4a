/*
 * Lists the saved vault cards, grouped into upcoming, undated and past, and offers four ways to
 * add a card: AI extraction from pasted text, AI extraction from a PDF or text file that is picked
 * or dropped onto the page, a mail scan, and manual entry. Every AI result opens in
 * VaultCardDialog for review before SaveWithFilesAsync stores it, and each save ends with
 * ReloadAsync. ReloadAsync refetches the list into _cards and calls Render. Render rebuilds the
 * filter chips and every card element from _cards, _filter, _expanded and the search text. Nothing
 * on screen is updated in place; each change of data or view state goes through Render.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DalroLia.App.Controls;
using DalroLia.App.Services;
using DalroLia.Core.Ai;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Entities;
using DalroLia.Core.Vault;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;

namespace DalroLia.App.Views;

/// <summary>
/// Die Mappe: Reisen, Tickets, Buchungen und alles, was schwarz auf weiß
/// zwischen zwei Karteikarten liegt. Die KI liest Text und Dateien, der Mensch
/// prüft jedes Ergebnis vor dem Ablegen.
/// </summary>
public sealed partial class MappePage : Page
{
    /// <summary>
    /// Used for formatting dates so that weekday and month names appear in German whatever the
    /// system culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo German = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    private readonly IVaultService _vault;
    /// <summary>
    /// Starts empty so that Render and the search handler also work before the first ListAsync call
    /// has finished.
    /// </summary>
    private IReadOnlyList<VaultCardEntity> _cards = Array.Empty<VaultCardEntity>();
    /// <summary>
    /// Ids of the cards whose details are fully shown. The set lives outside the card elements, so
    /// an expanded card stays open when Render rebuilds everything.
    /// </summary>
    private readonly HashSet<Guid> _expanded = new();
    /// <summary>
    /// Category key of the active chip. Null means all categories are shown.
    /// </summary>
    private string? _filter;
    /// <summary>
    /// True once a provider other than Demo is available. It controls whether the AI buttons are
    /// visible and whether a drag onto the page is accepted.
    /// </summary>
    private bool _hasAiKey;

    /// <summary>Obergrenze für den Mail-Scan.</summary>
    private const int ScanMaxMails = 25;

    /// <summary>Wie viele Zeilen unter „Mehr anzeigen“ sichtbar bleiben.</summary>
    private const int CollapsedDetailLines = 3;

    public MappePage()
    {
        // The service is resolved before InitializeComponent, so it is available to any handler
        // the XAML hooks up.
        _vault = App.Services.GetRequiredService<IVaultService>();
        InitializeComponent();
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Fire-and-forget on purpose, so navigation does not wait. LoadAsync catches its own
        // exceptions, so nothing escapes unobserved.
        _ = LoadAsync();
    }

    /// <summary>
    /// Zeigt zuerst, was auf dem Rechner liegt, und holt sich dann vorsichtig die
    /// Änderungen vom Server. Ist kein Server erreichbar, bleibt die Mappe nutzbar.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            // The key check comes first so the AI controls are shown or hidden before any cards
            // appear.
            await RefreshAiKeyAsync();

            // Local cards are listed and rendered before the sync, so the page fills without
            // waiting for the network.
            _cards = await _vault.ListAsync();
            Render();

            var sync = await _vault.SyncAsync();
            // A null result or zero pulled cards leaves the current view alone. Only pulled
            // changes cost a second list-and-render pass.
            if (sync is not null && sync.Pulled > 0)
            {
                _cards = await _vault.ListAsync();
                Render();
            }
        }
        catch (Exception ex)
        {
            // Any failure in listing or syncing ends up here. Cards that were already rendered
            // stay on screen; only the status line changes.
            AppLog.Warning("Selleno", $"Mappe nicht geladen: {ex.Message}");
            StatusText.Text = "Die Mappe konnte nicht geladen werden.";
        }
    }

    private async Task RefreshAiKeyAsync()
    {
        try
        {
            var providers = await App.Services.GetRequiredService<IAiProviderResolver>().ListAvailableAsync();
            // The Demo provider does not count as a key. With Demo as the only provider, or with
            // no providers, _hasAiKey stays false.
            _hasAiKey = providers.Any(kind => kind != AiProviderKind.Demo);
        }
        catch (Exception)
        {
            // A failing resolver is treated the same as having no key, so the page still loads for
            // manual use.
            _hasAiKey = false;
        }

        // The text box and the three AI entry points are hidden together. The drag handlers check
        // _hasAiKey themselves.
        ReadButton.Visibility = _hasAiKey ? Visibility.Visible : Visibility.Collapsed;
        ScanButton.Visibility = _hasAiKey ? Visibility.Visible : Visibility.Collapsed;
        PdfButton.Visibility = _hasAiKey ? Visibility.Visible : Visibility.Collapsed;
        InputBox.Visibility = _hasAiKey ? Visibility.Visible : Visibility.Collapsed;

        if (!_hasAiKey)
        {
            StatusText.Text = "Ohne KI-Schlüssel kannst du Karten nur von Hand anlegen.";
        }
    }

    private async void Read_Click(object sender, RoutedEventArgs e)
    {
        // The text is trimmed, so input made only of whitespace counts as empty and never reaches
        // the AI.
        var text = InputBox.Text?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            StatusText.Text = "Bitte zuerst einen Text einfügen.";
            return;
        }

        // SetBusy only locks the read button, and the finally block always unlocks it, including
        // on the early return below.
        SetBusy(true);
        StatusText.Text = "Die KI liest den Text…";

        try
        {
            // A null result means the AI could not produce a card. This is reported in the status
            // line and is not treated as an error.
            var card = await _vault.ExtractAsync(text);
            if (card is null)
            {
                StatusText.Text = "Aus dem Text konnte keine Karte gelesen werden. Du kannst sie von Hand anlegen.";
                return;
            }

            StatusText.Text = string.Empty;
            // A new VaultFileEdit with nothing added. Files attached in the dialog end up in
            // edit.Added and are uploaded together with the card.
            var edit = new VaultFileEdit();
            // ShowAsync returns true only when the user confirms. Cancelling drops the extracted
            // card and keeps the pasted text.
            if (await VaultCardDialog.ShowAsync(XamlRoot, card, "Karte prüfen", "In Mappe ablegen", edit))
            {
                await SaveWithFilesAsync(card, edit);
                // The input is cleared only after a successful save, so a failed save leaves the
                // text ready to retry.
                InputBox.Text = string.Empty;
                await ReloadAsync();
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", $"Mappe: Text nicht gelesen: {ex.Message}");
            StatusText.Text = "Der Text konnte nicht gelesen oder abgelegt werden.";
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Pdf_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Der Dateiauswahl-Dialog braucht das Fensterhandle der App.
            var picker = new FileOpenPicker { FileTypeFilter = { ".pdf", ".txt" } };
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindowInstance));
            // A null file means the picker was cancelled, and the page stays silent.
            var file = await picker.PickSingleFileAsync();
            if (file is null)
            {
                return;
            }

            // ReadFileAsync has no catch of its own. Its failures, including those during the
            // save, land in the catch block below.
            await ReadFileAsync(file.Path);
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", $"Mappe: Datei nicht geöffnet: {ex.Message}");
            StatusText.Text = "Die Datei konnte nicht geöffnet werden.";
        }
    }

    /// <summary>
    /// Fenster-Datei-Ablage: Dateien auf die Mappe ziehen, ohne einen Dialog öffnen
    /// zu müssen.
    /// </summary>
    private void Page_DragOver(object sender, DragEventArgs e)
    {
        // If the AI key is missing or the drag carries no files, AcceptedOperation stays unset and
        // the page refuses the drop.
        if (_hasAiKey && e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "In die Mappe legen";
        }
    }

    private async void Page_Drop(object sender, DragEventArgs e)
    {
        try
        {
            // The checks are repeated because a drop does not depend on a prior DragOver having
            // accepted it.
            if (!_hasAiKey || !e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                return;
            }

            var items = await e.DataView.GetStorageItemsAsync();
            // Only the first file is used. OfType skips folders, so a drop made only of folders
            // returns silently.
            var file = items.OfType<StorageFile>().FirstOrDefault();
            if (file is null)
            {
                return;
            }

            await ReadFileAsync(file.Path);
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", $"Mappe: Ablage fehlgeschlagen: {ex.Message}");
            StatusText.Text = "Die Datei konnte nicht gelesen werden. Bitte wähle sie über „PDF lesen“.";
        }
    }

    private async Task ReadFileAsync(string path)
    {
        SetBusy(true);
        StatusText.Text = "Die Datei wird gelesen…";
        try
        {
            // Den Text der Datei lokal lesen; die KI bekommt nur den Text.
            var text = await Task.Run(() => VaultFileText.Read(path, path, null));
            // Null, empty and whitespace-only text all stop here, before any AI call. The file is
            // read on a pool thread so the window stays responsive.
            if (string.IsNullOrWhiteSpace(text))
            {
                StatusText.Text = "In der Datei steht kein lesbarer Text (zum Beispiel ein eingescanntes PDF). Du kannst die Karte von Hand anlegen.";
                return;
            }

            var card = await _vault.ExtractAsync(text);
            if (card is null)
            {
                StatusText.Text = "Aus der Datei konnte keine Karte gelesen werden.";
                return;
            }

            StatusText.Text = string.Empty;
            var edit = new VaultFileEdit();
            // The source file is already listed as an attachment when the dialog opens, so by
            // default the card is saved together with it.
            edit.Added.Add(path);
            if (await VaultCardDialog.ShowAsync(XamlRoot, card, "Karte prüfen", "In Mappe ablegen", edit))
            {
                await SaveWithFilesAsync(card, edit);
                await ReloadAsync();
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        // SetBusy does not touch the scan button, so it is disabled here separately to block a
        // second scan while one is running.
        ScanButton.IsEnabled = false;
        try
        {
            // The Progress instance is created on the UI thread, so its callbacks run there and
            // can set StatusText. A matching count of zero is shown as nothing found.
            var progress = new Progress<(int scanned, int matching)>(p =>
                StatusText.Text = p.matching == 0 ? "Keine passenden Mails gefunden." : $"Mails werden gelesen… {p.scanned} von {p.matching}");
            StatusText.Text = "Mails werden durchsucht…";

            // Today is passed as the starting date and ScanMaxMails as the cap, so at most 25
            // matching mails are read.
            var found = await _vault.ScanMailsAsync(DateTime.Today, ScanMaxMails, progress);
            // An empty result ends with a message and no dialog. The finally block still
            // re-enables the button and clears the busy state.
            if (found.Count == 0)
            {
                StatusText.Text = $"Keine bevorstehenden Buchungen gefunden (geprüft wurden bis zu {ScanMaxMails} passende Mails auf diesem Rechner).";
                return;
            }

            StatusText.Text = string.Empty;
            await ShowScanResultsAsync(found);
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", $"Mappe: Suche fehlgeschlagen: {ex.Message}");
            StatusText.Text = "Die Suche in den Mails ist fehlgeschlagen.";
        }
        finally
        {
            ScanButton.IsEnabled = true;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Zeigt, was in den Mails gefunden wurde, mit einem Häkchen pro Treffer.
    /// Wer ein Ticket nicht will, wählt es ab; der Rest landet auf einmal in der Mappe.
    /// </summary>
    private async Task ShowScanResultsAsync(IReadOnlyList<VaultCardEntity> found)
    {
        // Each checkbox is paired with its card, so the ticked state can be mapped back to cards
        // after the dialog closes.
        var checks = new List<(CheckBox Box, VaultCardEntity Card)>();
        var body = new StackPanel { Spacing = 6, MinWidth = 440 };
        foreach (var card in found)
        {
            // The place is appended only when present. For a card with a title and a date but no
            // place, the label is just "Title · date".
            var label = $"{card.Title} · {WhenLabel(card.WhenText)}" + (string.IsNullOrWhiteSpace(card.Place) ? string.Empty : $" · {card.Place}");
            // Every hit starts ticked, so confirming without changes stores all of them.
            var box = new CheckBox { Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap }, IsChecked = true };
            checks.Add((box, card));
            body.Children.Add(box);
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"{found.Count} bevorstehende Buchung(en) gefunden",
            Content = new ScrollViewer { Content = body, MaxHeight = 460 },
            PrimaryButtonText = "Ausgewählte ablegen",
            CloseButtonText = "Schließen",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Closing or dismissing the dialog saves nothing.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Ticked cards are saved one at a time, without files. An exception stops the loop, leaves
        // earlier cards saved, and reaches the catch in Scan_Click.
        foreach (var (_, card) in checks.Where(c => c.Box.IsChecked == true))
        {
            await _vault.SaveAsync(card);
        }
        // One reload after all saves, not one per card.
        await ReloadAsync();
    }

    private async void Manual_Click(object sender, RoutedEventArgs e)
    {
        // A fresh card starts in the catch-all category "other", which the dialog can change.
        var card = new VaultCardEntity { Category = "other" };
        var edit = new VaultFileEdit();
        if (await VaultCardDialog.ShowAsync(XamlRoot, card, "Neue Karte", "Speichern", edit))
        {
            await SaveWithFilesAsync(card, edit);
            await ReloadAsync();
        }
    }

    /// <summary>
    /// Legt die Karte ab und fügt ihr die angehängten Dateien bei. Klappt das
    /// Hochladen nicht, bleibt die Karte trotzdem verlässlich in der Mappe –
    /// die Dateien lassen sich beim nächsten Bearbeiten erneut anhängen.
    /// </summary>
    private async Task SaveWithFilesAsync(VaultCardEntity card, VaultFileEdit edit)
    {
        try
        {
            // The first try saves the card together with the new files.
            await _vault.SaveAsync(card, edit.Added);
            StatusText.Text = "Karte abgelegt.";
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException triggers the fallback: the card is saved again
            // without edit.Added, and the exception message opens the status text. Any other
            // exception, or a failure of this second save, propagates to the caller.
            await _vault.SaveAsync(card);
            StatusText.Text = $"{ex.Message} Die Karte wurde ohne die neuen Dateien abgelegt.";
        }
    }

    private void SetBusy(bool busy)
    {
        // The progress ring replaces the read icon while busy. Only the read button is disabled
        // here.
        ReadButton.IsEnabled = !busy;
        ReadRing.IsActive = busy;
        ReadRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        ReadIcon.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task ReloadAsync()
    {
        _cards = await _vault.ListAsync();
        Render();
    }

    /// <summary>
    /// Each keystroke re-renders from the cached _cards. The search never calls the vault service.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Render();

    // MARK: Anzeige

    private void BuildChips()
    {
        // The chips are rebuilt from scratch on every Render, so the selected style always follows
        // the current _filter.
        FilterChips.Children.Clear();
        // The "Alle" chip carries the null key, which clears the filter when clicked.
        FilterChips.Children.Add(Chip("Alle", null));
        // A category gets a chip only if at least one card uses it. Chips follow the order of
        // VaultCategory.All, not the order of the cards.
        foreach (var (key, label) in VaultCategory.All)
        {
            if (_cards.Any(c => c.Category == key))
            {
                FilterChips.Children.Add(Chip(label, key));
            }
        }
    }

    private Button Chip(string label, string? key)
    {
        // For "Alle", selected is true when _filter is null. Exactly one chip is highlighted at a
        // time.
        var selected = _filter == key;
        var button = new Button
        {
            Content = label,
            Style = (Style)Application.Current.Resources[selected ? "CoralButtonStyle" : "SecondaryButtonStyle"],
        };
        // The key is captured in the lambda, so each chip sets its own category and re-renders.
        button.Click += (_, _) => { _filter = key; Render(); };
        return button;
    }

    private void Render()
    {
        // If the last card of the filtered category was deleted, the filter falls back to all
        // cards. This must run before BuildChips, or no chip would appear highlighted.
        if (_filter is not null && !_cards.Any(c => c.Category == _filter))
        {
            _filter = null;
        }
        BuildChips();

        CardsHost.Children.Clear();
        var query = SearchBox.Text?.Trim() ?? string.Empty;

        // The filter and the search narrow the list together. A card must match both.
        var shown = _cards
            .Where(c => _filter is null || c.Category == _filter)
            .Where(c => Matches(c, query))
            .ToList();

        // The empty hint depends on the whole list, not on the filtered result. A search with no
        // hits gets its own message below.
        EmptyText.Visibility = _cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var today = DateTime.Today;
        // A card whose date is today counts as upcoming, because only the date part is compared.
        // Upcoming cards are sorted soonest first.
        var upcoming = shown.Where(c => CardDate(c) is { Date: var d } && d >= today)
            .OrderBy(c => CardDate(c)).ToList();
        // Cards whose WhenText does not parse to a date fall here and are sorted alphabetically by
        // title.
        var undated = shown.Where(c => CardDate(c) is null)
            .OrderBy(c => c.Title).ToList();
        // Past cards are sorted most recent first. A card from yesterday comes before one from
        // last month.
        var past = shown.Where(c => CardDate(c) is { Date: var d } && d < today)
            .OrderByDescending(c => CardDate(c)).ToList();

        // Empty groups are skipped inside AddGroup, so no group shows a header without cards. Only
        // the past group is dimmed.
        AddGroup("Kommend", upcoming, dim: false);
        AddGroup("Ohne Datum", undated, dim: false);
        AddGroup("Vergangen", past, dim: true);

        // This message appears only when cards exist but the chip filter and the search together
        // leave none.
        if (_cards.Count > 0 && shown.Count == 0)
        {
            var noMatch = new TextBlock
            {
                Text = "Keine Karte passt zur Suche.",
                Foreground = ThemeBrushes.Get(this, "NavyMidBrush"),
            };
            ResponsiveCardGrid.SetCardSpan(noMatch, CardSpan.Full);
            CardsHost.Children.Add(noMatch);
        }
    }

    private static bool Matches(VaultCardEntity card, string query)
    {
        // An empty query matches every card.
        if (query.Length == 0)
        {
            return true;
        }
        // The category label is searched as well as the stored fields, so typing a category's
        // display name finds its cards. Null fields count as no match.
        return new[] { card.Title, card.Place, card.Reference, card.People,
                       card.Details, card.Price, VaultCategory.Label(card.Category) }
            .Any(field => field?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true);
    }

    private void AddGroup(string title, List<VaultCardEntity> cards, bool dim)
    {
        // No header is added for an empty group.
        if (cards.Count == 0)
        {
            return;
        }

        var header = new TextBlock
        {
            Text = title.ToUpperInvariant(),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            CharacterSpacing = 60,
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = ThemeBrushes.Get(this, "NavyMidBrush"),
        };
        // Headers span the full width of the responsive grid, so they always start a new row above
        // their cards.
        ResponsiveCardGrid.SetCardSpan(header, CardSpan.Full);
        CardsHost.Children.Add(header);

        foreach (var card in cards)
        {
            CardsHost.Children.Add(BuildCard(card, dim));
        }
    }

    /// <summary>
    /// The category is normalized before this lookup in BuildCard. Any key not listed falls back to
    /// the pin symbol and its tint.
    /// </summary>
    private static (string Symbol, Windows.UI.Color Tint) Look(string category) => category switch
    {
        "flight" => ("✈️", Windows.UI.Color.FromArgb(0x38, 0x3B, 0x82, 0xF6)),
        "event" => ("🎫", Windows.UI.Color.FromArgb(0x38, 0xF2, 0x6B, 0x3A)),
        "car" => ("🚗", Windows.UI.Color.FromArgb(0x38, 0x22, 0xA5, 0x5E)),
        "hotel" => ("🏨", Windows.UI.Color.FromArgb(0x38, 0x8B, 0x5C, 0xF6)),
        "school" => ("🎓", Windows.UI.Color.FromArgb(0x40, 0xF5, 0x9E, 0x0B)),
        _ => ("📌", Windows.UI.Color.FromArgb(0x30, 0x6B, 0x7A, 0x8A)),
    };

    private Border BuildCard(VaultCardEntity card, bool dim)
    {
        var look = Look(VaultCategory.Normalize(card.Category));
        // Whether the card is expanded is read from _expanded, so the state survives every
        // rebuild.
        var expanded = _expanded.Contains(card.Id);

        // Three columns: the symbol at its natural width, the titles taking the remaining space,
        // and the optional countdown pill on the right.
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var symbol = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(24),
            Background = new SolidColorBrush(look.Tint),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = look.Symbol, FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        grid.Children.Add(symbol);

        var titles = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock
        {
            Text = VaultCategory.Label(card.Category).ToUpperInvariant(),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            CharacterSpacing = 80,
            Foreground = ThemeBrushes.Get(this, "NavyMidBrush"),
        });
        titles.Children.Add(new TextBlock
        {
            Text = card.Title,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrushes.Get(this, "NavyBrush"),
        });
        Grid.SetColumn(titles, 1);
        grid.Children.Add(titles);

        // The pill is added only for cards dated today or later. Past and undated cards get
        // nothing in the third column.
        if (CountdownPill(card) is { } pill)
        {
            Grid.SetColumn(pill, 2);
            grid.Children.Add(pill);
        }

        // --- Aufbau in Zeilen: Kopf, Zeitraum, Details, Dateien, Aktionen ---

        var layout = new Grid { RowSpacing = 12 };
        // Five rows: header, time span, details, files and actions. Only the details row takes the
        // free space; the others size to their content.
        for (var i = 0; i < 5; i++)
        {
            layout.RowDefinitions.Add(new RowDefinition
            {
                Height = i == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto,
            });
        }
        // The header grid sits in row 0 without a SetRow call.
        layout.Children.Add(grid);

        // Zeitraum: Beginn, bei mehrtägigen Terminen bis zum Ende.
        if (WhenSpan(card) is { } span)
        {
            var range = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            range.Children.Add(new FontIcon
            {
                Glyph = "\uE787",
                FontFamily = (FontFamily)Application.Current.Resources["SymbolThemeFontFamily"],
                FontSize = 14,
                Foreground = ThemeBrushes.Get(this, "CoralTextBrush"),
            });
            range.Children.Add(new TextBlock
            {
                Text = span,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeBrushes.Get(this, "CoralTextBrush"),
            });
            Grid.SetRow(range, 1);
            layout.Children.Add(range);
        }

        // Strukturierte Felder, in fester Reihenfolge.
        var stack = new StackPanel { Spacing = 6 };
        // The lines appear in this fixed order. Any field that is blank is left out entirely by
        // AddLine and the other helpers.
        AddLine(stack, "Anbieter", card.Provider);
        AddLine(stack, "Ort", card.Place);
        AddReferenceLine(stack, card.Reference);
        AddLine(stack, "Personen", card.People);
        AddPriceLine(stack, card);
        AddLine(stack, "Kontakt", card.Contact);

        // Details: als Zeile „Bezeichnung: Wert“ ausgerichtet, alles andere als Hinweis.
        var detailLines = (card.Details ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // When collapsed, only the first three detail lines are shown. Empty lines are already
        // removed by the split.
        var shownDetails = expanded ? detailLines : detailLines.Take(CollapsedDetailLines);
        foreach (var line in shownDetails)
        {
            var colon = line.IndexOf(':');
            // A colon is read as a label separator only if it is not the first character, appears
            // before position 28, and is not the last character. "Gate: B12" becomes label "Gate"
            // with value "B12". A line ending in a colon, or one without a colon, is shown whole
            // with an empty label.
            if (colon > 0 && colon < 28 && colon < line.Length - 1)
            {
                AddLine(stack, line[..colon], line[(colon + 1)..].Trim());
            }
            else
            {
                AddLine(stack, string.Empty, line);
            }
        }

        // Freitext der KI.
        if (!string.IsNullOrWhiteSpace(card.Notes))
        {
            // Notes are limited to two lines with an ellipsis while collapsed. When expanded,
            // MaxLines of 0 shows every line.
            stack.Children.Add(new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x26, 0xF2, 0x6B, 0x3A)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 4, 0, 0),
                Child = new TextBlock
                {
                    Text = card.Notes,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    MaxLines = expanded ? 0 : 2,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    IsTextSelectionEnabled = true,
                    Foreground = ThemeBrushes.Get(this, "NavyBrush"),
                },
            });
        }

        // The toggle appears only if something is actually hidden: more than three detail lines,
        // or notes longer than 120 characters.
        if (detailLines.Length > CollapsedDetailLines || (!string.IsNullOrWhiteSpace(card.Notes) && card.Notes.Length > 120))
        {
            var toggle = new HyperlinkButton { Content = expanded ? "Weniger anzeigen" : "Mehr anzeigen", Padding = new Thickness(0, 2, 0, 2), FontSize = 12 };
            // Remove returns false when the Id was not present, so the same click either collapses
            // or expands the card, then re-renders.
            toggle.Click += (_, _) => { if (!_expanded.Remove(card.Id)) _expanded.Add(card.Id); Render(); };
            stack.Children.Add(toggle);
        }

        Grid.SetRow(stack, 2);
        layout.Children.Add(stack);

        // Angehängte Dateien: Dateiname statt eines kryptischen Code-Symbols.
        var files = VaultFiles.List(card);
        // The file row is added only when the card has attachments. Otherwise row 3 stays empty.
        if (files.Count > 0)
        {
            var fileStrip = new WrapPanel { Spacing = 8, StretchLastChild = false, LastChildMinWidth = 0 };
            // Each chip captures its own file reference for its click handler. A name longer than
            // 26 characters is cut to 24 characters plus an ellipsis, while the tooltip and the
            // accessible name keep the full name.
            foreach (var captured in files)
            {
                var chip = new Button
                {
                    Padding = new Thickness(12, 5, 12, 5),
                    MinHeight = 0,
                    CornerRadius = new CornerRadius(16),
                    Background = ThemeBrushes.Get(this, "MistBrush"),
                    BorderThickness = new Thickness(0),
                    Content = new TextBlock
                    {
                        Text = "\U0001F4CE  " + (captured.Name.Length > 26 ? captured.Name[..24] + "…" : captured.Name),
                        FontSize = 12,
                        Foreground = ThemeBrushes.Get(this, "NavyBrush"),
                    },
                };
                ToolTipService.SetToolTip(chip, captured.Name);
                AutomationProperties.SetName(chip, $"Datei öffnen: {captured.Name}");
                // OpenFileAsync catches its own exceptions, so the task returned here can be
                // discarded.
                chip.Click += (_, _) => _ = OpenFileAsync(card, captured);
                fileStrip.Children.Add(chip);
            }
            Grid.SetRow(fileStrip, 3);
            layout.Children.Add(fileStrip);
        }

        // Edit and delete are always present. The button for the original text appears only when a
        // text was stored with the card.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(IconAction("\uE70F", "Bearbeiten", () => _ = EditAsync(card)));
        if (!string.IsNullOrWhiteSpace(card.OriginalText))
        {
            actions.Children.Add(IconAction("\uE8A5", "Originaltext anzeigen", () => _ = ShowOriginalAsync(card)));
        }
        actions.Children.Add(IconAction("\uE74D", "Löschen", () => _ = DeleteAsync(card)));
        Grid.SetRow(actions, 4);
        layout.Children.Add(actions);

        // Past cards are drawn at 65 percent opacity, so they look faded next to upcoming ones.
        return new Border
        {
            Background = ThemeBrushes.Get(this, "CardBrush"),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(22, 20, 16, 12),
            Opacity = dim ? 0.65 : 1,
            Child = layout,
        };
    }

    /// <summary>
    /// The same name serves as tooltip and as accessible name, because the button shows only a
    /// glyph.
    /// </summary>
    private Button IconAction(string glyph, string name, Action click)
    {
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["ToolButtonStyle"],
            Content = new FontIcon
            {
                Glyph = glyph,
                FontFamily = (FontFamily)Application.Current.Resources["SymbolThemeFontFamily"],
                FontSize = 16,
            },
        };
        ToolTipService.SetToolTip(button, name);
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Kleine Pille mit dem Countdown – warmer Ton, sobald es bald passiert.</summary>
    private Border? CountdownPill(VaultCardEntity card)
    {
        // Cards without a parsable date get no pill.
        if (VaultExtractor.WhenAsDate(card.WhenText) is not { } date)
        {
            return null;
        }
        // The difference is taken between dates only, so the time of day does not matter. A
        // booking tonight gives 0.
        var days = (date.Date - DateTime.Today).Days;
        if (days < 0)
        {
            return null;
        }
        // 0 days gives "heute", 1 gives "morgen", and 5 gives "in 5 Tagen".
        var label = days switch { 0 => "heute", 1 => "morgen", _ => $"in {days} Tagen" };
        // Up to seven days ahead, the pill switches to the warmer peach and coral colours.
        var soon = days <= 7;
        return new Border
        {
            Background = ThemeBrushes.Get(this, soon ? "PeachBrush" : "MistBrush"),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(12, 4, 12, 5),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = label,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrushes.Get(this, soon ? "CoralTextBrush" : "NavyMidBrush"),
            },
        };
    }

    /// <summary>Datum und gegebenenfalls Uhrzeit – bei mehrtägigen Buchungen bis zum Ende.</summary>
    private static string? WhenSpan(VaultCardEntity card)
    {
        // The time is shown only when the raw text is longer than the 10 characters of a date-only
        // value. A value like "yyyy-MM-dd HH:mm" with 16 characters shows date and time.
        string Part(DateTime date, string raw) =>
            date.ToString("ddd, d. MMM yyyy", German) + (raw.Length > 10 ? " · " + date.ToString("HH:mm", German) : string.Empty);

        if (VaultExtractor.WhenAsDate(card.WhenText) is not { } start)
        {
            return null;
        }
        var first = Part(start, card.WhenText);
        // The end is appended only if EndText parses as well. Otherwise only the start is shown.
        return VaultExtractor.WhenAsDate(card.EndText) is { } end ? first + "  –  " + Part(end, card.EndText) : first;
    }

    /// <summary>Buchungsnummer: gut sichtbar und kopierbar.</summary>
    private void AddReferenceLine(StackPanel stack, string? reference)
    {
        // Blank references add no row.
        if (string.IsNullOrWhiteSpace(reference))
        {
            return;
        }

        // The first column has the same 110 width as in AddLine, so the number lines up with the
        // other values.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new TextBlock { Text = "Nummer", FontSize = 13, Foreground = ThemeBrushes.Get(this, "NavyMidBrush") });

        var value = new TextBlock
        {
            Text = reference,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            Foreground = ThemeBrushes.Get(this, "NavyBrush"),
        };
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);

        // The null-forgiving operator is safe here because blank values already returned above.
        var copy = IconAction("\uE8C8", "Nummer kopieren", () => Copy(reference!));
        copy.Width = 28;
        copy.Height = 28;
        Grid.SetColumn(copy, 2);
        grid.Children.Add(copy);

        stack.Children.Add(grid);
    }

    /// <summary>Preis mit Bezahlt-Vermerk, falls einer in der Mail steht.</summary>
    private void AddPriceLine(StackPanel stack, VaultCardEntity card)
    {
        // The row appears if either the price or the payment status is present. Each part is then
        // added only when it has text.
        if (string.IsNullOrWhiteSpace(card.Price) && string.IsNullOrWhiteSpace(card.PaymentStatus))
        {
            return;
        }

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new TextBlock { Text = "Preis", FontSize = 13, Foreground = ThemeBrushes.Get(this, "NavyMidBrush") });

        var value = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        if (!string.IsNullOrWhiteSpace(card.Price))
        {
            value.Children.Add(new TextBlock
            {
                Text = card.Price,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                IsTextSelectionEnabled = true,
                Foreground = ThemeBrushes.Get(this, "NavyBrush"),
            });
        }
        if (!string.IsNullOrWhiteSpace(card.PaymentStatus))
        {
            // Only the word "bezahlt", in any letter case, becomes the green check mark. Any other
            // status text is shown as it is on a peach background.
            var paid = string.Equals(card.PaymentStatus, "bezahlt", StringComparison.OrdinalIgnoreCase);
            value.Children.Add(new Border
            {
                Background = ThemeBrushes.Get(this, paid ? "SuccessFillBrush" : "PeachBrush"),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(10, 2, 10, 3),
                Child = new TextBlock
                {
                    Text = paid ? "✓ bezahlt" : card.PaymentStatus,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ThemeBrushes.Get(this, paid ? "SuccessTextBrush" : "CoralTextBrush"),
                },
            });
        }
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        stack.Children.Add(grid);
    }

    private void AddLine(StackPanel stack, string label, string? value)
    {
        // Blank values skip the whole row, label included. This is why the callers can pass
        // optional fields without checking them.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // The label column is fixed at 110 and the label is trimmed with an ellipsis, so long
        // labels taken from detail lines cannot push the values out of line.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        grid.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = ThemeBrushes.Get(this, "NavyMidBrush"),
        });

        var text = new TextBlock
        {
            Text = value,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            Foreground = ThemeBrushes.Get(this, "NavyBrush"),
        };
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        stack.Children.Add(grid);
    }

    private Button ActionButton(string label, Action click)
    {
        var button = new Button
        {
            Content = label,
            Style = (Style)Application.Current.Resources["GhostButtonStyle"],
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Formatiert „yyyy-MM-dd“, optional mit Zeit, für die Anzeige.</summary>
    private static string? WhenLabel(string? whenText)
    {
        // Returns null for text that does not parse, so the scan dialog shows an empty date part.
        if (VaultExtractor.WhenAsDate(whenText) is not { } date)
        {
            return null;
        }

        // The null-forgiving operator holds because the parse above succeeded. Longer than 10
        // characters means a time follows the date.
        var hasTime = whenText!.Length > 10;
        var output = date.ToString(hasTime ? "ddd, d. MMM yyyy HH:mm" : "ddd, d. MMM yyyy", German);

        var days = (date.Date - DateTime.Today).Days;
        // Past dates get no relative suffix, so only the formatted date is returned. Tomorrow
        // gives "… · morgen", and three days ahead gives "… · in 3 Tagen".
        var relative = days switch { 0 => "heute", 1 => "morgen", _ when days > 1 => $"in {days} Tagen", _ => null };
        return relative is null ? output : $"{output} · {relative}";
    }

    private static void Copy(string text)
    {
        // The text is placed in a fresh DataPackage as plain text, replacing whatever the
        // clipboard held before.
        var data = new DataPackage();
        data.SetText(text);
        Clipboard.SetContent(data);
    }

    private async Task EditAsync(VaultCardEntity card)
    {
        // The dialog edits a copy, so cancelling leaves the card in _cards and on screen
        // unchanged. The copy keeps the same Id. Any property not listed here starts at its
        // default value in the copy that gets saved.
        var copy = new VaultCardEntity
        {
            Id = card.Id,
            Category = card.Category,
            Title = card.Title,
            Provider = card.Provider,
            WhenText = card.WhenText,
            EndText = card.EndText,
            Place = card.Place,
            Reference = card.Reference,
            People = card.People,
            Price = card.Price,
            PaymentStatus = card.PaymentStatus,
            Contact = card.Contact,
            Notes = card.Notes,
            Details = card.Details,
            OriginalText = card.OriginalText,
        };
        // The copy gets the current attachment list, so the dialog shows the existing files next
        // to any newly added ones.
        VaultFiles.Set(copy, VaultFiles.List(card));

        var edit = new VaultFileEdit();
        if (await VaultCardDialog.ShowAsync(XamlRoot, copy, "Karte bearbeiten", "Speichern", edit))
        {
            try
            {
                // SaveWithFilesAsync handles only upload failures itself. Anything else it throws
                // is caught below and reported.
                await SaveWithFilesAsync(copy, edit);
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                AppLog.Warning("E-Mail", $"Mappe: Karte nicht gespeichert: {ex.Message}");
                StatusText.Text = "Die Karte konnte nicht gespeichert werden.";
            }
        }
    }

    /// <summary>
    /// Holt die Originaldatei – von hier oder, auf einem zweiten Rechner, vom Server –
    /// und öffnet sie mit dem Standardprogramm.
    /// </summary>
    private async Task OpenFileAsync(VaultCardEntity card, VaultFileRef fileRef)
    {
        try
        {
            // Geöffnet wird eine Kopie im Temp-Ordner, nicht die Datei im App-Datenverzeichnis.
            StatusText.Text = "Die Datei wird geholt…";
            // Null means the file can be found neither locally nor on the server.
            var local = await _vault.GetFilePathAsync(card.Id, fileRef.Id);
            if (local is null)
            {
                StatusText.Text = "Die Datei ist nicht mehr verfügbar (weder hier noch auf dem Server).";
                return;
            }

            // The temp folder is created on each open. CreateDirectory does nothing if the folder
            // already exists.
            var openDir = Path.Combine(Path.GetTempPath(), "DalroLia", "mappe");
            Directory.CreateDirectory(openDir);
            // The first eight hex digits of the file Id keep two attachments with the same name
            // apart. GetFileName drops any directory part contained in the stored name.
            var opened = Path.Combine(openDir, $"{fileRef.Id.ToString("N")[..8]}-{Path.GetFileName(fileRef.Name)}");
            // Overwriting lets the same file be opened again even if an earlier copy is still
            // there.
            File.Copy(local, opened, overwrite: true);

            var file = await StorageFile.GetFileFromPathAsync(opened);
            await Launcher.LaunchFileAsync(file);
            StatusText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", $"Mappe: Datei nicht geöffnet: {ex.Message}");
            StatusText.Text = "Die Datei konnte nicht geöffnet werden.";
        }
    }

    private async Task ShowOriginalAsync(VaultCardEntity card)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Originaltext",
            Content = new ScrollViewer
            {
                Content = new TextBlock { Text = card.OriginalText, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
                MaxHeight = 480,
            },
            CloseButtonText = "Schließen",
        };
        await dialog.ShowAsync();
    }

    private async Task DeleteAsync(VaultCardEntity card)
    {
        // Close is the default button, so pressing Enter cancels instead of deleting.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Karte löschen?",
            Content = $"„{card.Title}“ wird aus der Mappe und vom Server entfernt.",
            PrimaryButtonText = "Löschen",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            // On failure the card list is not reloaded and the card stays visible, with the error
            // shown in the status line.
            await _vault.DeleteAsync(card.Id);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", $"Mappe: Karte nicht gelöscht: {ex.Message}");
            StatusText.Text = "Die Karte konnte nicht gelöscht werden.";
        }
    }

    /// <summary>
    /// The same parser that the countdown and the date labels use, so grouping and display never
    /// disagree about a card's date.
    /// </summary>
    internal static DateTime? CardDate(VaultCardEntity c) => VaultExtractor.WhenAsDate(c.WhenText);
}
