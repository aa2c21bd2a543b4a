/*
 * Shows recent in-memory log entries in a list that can be filtered by source, and lets the user
 * copy, clear or open the log folder. Loading subscribes to AppLog's add and clear events, and
 * unloading removes those handlers. Every event and every filter change leads to Refresh, which
 * rebuilds the source options and the rows and stores the filtered entries in _shown for the copy
 * button. AppLogRow turns an entry into display values, and AvatarPaint builds an opaque brush
 * from an avatar colour.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;

namespace DalroLia.App.Controls;

public sealed partial class AppLogPanel : UserControl
{
    /// <summary>
    /// First filter option; selecting it means no filtering, and any unknown selection falls back
    /// to it.
    /// </summary>
    private const string AllSources = "Alle Quellen";

    /// <summary>
    /// Set while Refresh replaces the filter's items and selection, so the SelectionChanged events
    /// this raises do not start a nested Refresh.
    /// </summary>
    private bool _updatingFilter;
    /// <summary>
    /// The entries currently listed; Copy_Click formats exactly these, so a copy respects the
    /// active filter.
    /// </summary>
    private List<AppLogEntry> _shown = [];

    public AppLogPanel()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            AppLog.EntryAdded += OnEntryAdded;
            AppLog.Cleared += OnCleared;
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            AppLog.EntryAdded -= OnEntryAdded;
            AppLog.Cleared -= OnCleared;
        };
    }

    /// <summary>
    /// Refresh is queued on the control's dispatcher rather than run directly inside the log event.
    /// </summary>
    private void OnEntryAdded(AppLogEntry entry)
        => DispatcherQueue.TryEnqueue(Refresh);

    private void OnCleared()
        => DispatcherQueue.TryEnqueue(Refresh);

    private void Refresh()
    {
        var entries = AppLog.Recent();

        // Keeps the user's choice across refreshes; for example, if the selected source no longer
        // appears after the log is cleared, the check below resets it to AllSources.
        var current = SourceFilter.SelectedItem as string ?? AllSources;
        _updatingFilter = true;
        var options = new List<string> { AllSources };
        // Sources are deduplicated ordinally but sorted by the current culture, after the fixed
        // first entry.
        options.AddRange(entries.Select(e => e.Source).Distinct(StringComparer.Ordinal)
            .OrderBy(s => s, StringComparer.CurrentCulture));
        if (!options.Contains(current))
        {
            current = AllSources;
        }
        SourceFilter.ItemsSource = options;
        SourceFilter.SelectedItem = current;
        _updatingFilter = false;

        // Filtering compares sources with ordinal equality, the same comparison used to
        // deduplicate the options.
        _shown = current == AllSources
            ? entries.ToList()
            : entries.Where(e => e.Source == current).ToList();
        EntriesList.ItemsSource = _shown.Select(AppLogRow.From).ToList();
        // An empty result shows a message instead of "0 Einträge".
        CountText.Text = _shown.Count == 0 ? "Keine Einträge." : $"{_shown.Count} Einträge";
    }

    private void SourceFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_updatingFilter)
        {
            Refresh();
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(AppLog.Format(_shown));
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // The panel is not refreshed here; the visible list changes only when AppLog raises
        // Cleared.
        AppLog.Clear();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the folder first gives explorer an existing path even before any log file
            // has been written.
            Directory.CreateDirectory(AppLog.LogFolder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                UseShellExecute = true,
                ArgumentList = { AppLog.LogFolder }
            });
        }
        catch (Exception ex)
        {
            // A failure to start explorer is written to the log instead of propagating from the
            // click handler.
            AppLog.Error("Einstellungen", "Log-Ordner konnte nicht geöffnet werden", ex);
        }
    }
}

public sealed class AppLogRow
{
    // Die Systemfarben (Color.Error …) bekommt man im Code schlecht zu fassen; kräftige,
    // auf hellem wie dunklem Grund lesbare Töne genügen für ein kurzes Band.
    private static readonly SolidColorBrush InfoBrush =
        new(Microsoft.UI.ColorHelper.FromArgb(255, 0x3B, 0x6E, 0xA8));
    private static readonly SolidColorBrush SuccessBrush =
        new(Microsoft.UI.ColorHelper.FromArgb(255, 0x2E, 0x7D, 0x32));
    private static readonly SolidColorBrush WarningBrush =
        new(Microsoft.UI.ColorHelper.FromArgb(255, 0xC7, 0x7C, 0x02));
    private static readonly SolidColorBrush ErrorBrush =
        new(Microsoft.UI.ColorHelper.FromArgb(255, 0xC6, 0x28, 0x28));

    /// <summary>
    /// Each level has an icon, a colour and a name; any level not listed falls through to the Info
    /// variants.
    /// </summary>
    public static AppLogRow From(AppLogEntry entry) => new()
    {
        Glyph = entry.Level switch
        {
            AppLogLevel.Success => "\uE73E", // CheckMark
            AppLogLevel.Warning => "\uE7BA", // Warning
            AppLogLevel.Error => "\uEA39", // ErrorBadge
            _ => "\uE946" // Info
        },
        IconBrush = entry.Level switch
        {
            AppLogLevel.Success => SuccessBrush,
            AppLogLevel.Warning => WarningBrush,
            AppLogLevel.Error => ErrorBrush,
            _ => InfoBrush
        },
        LevelName = entry.Level switch
        {
            AppLogLevel.Success => "Erfolg",
            AppLogLevel.Warning => "Warnung",
            AppLogLevel.Error => "Fehler",
            _ => "Info"
        },
        Time = entry.Timestamp.ToLocalTime().ToString("dd.MM. HH:mm:ss"),
        Source = entry.Source,
        Message = entry.Message
    };

    public string Glyph { get; init; } = "";
    public Microsoft.UI.Xaml.Media.Brush IconBrush { get; init; } = InfoBrush;
    public string LevelName { get; init; } = "";
    public string Time { get; init; } = "";
    public string Source { get; init; } = "";
    public string Message { get; init; } = "";
}

/// <summary>Gemeinsame Farbaufbereitung (ein gesetzter Brush, kein DynamicResource mit Attributen).</summary>
public static class AvatarPaint
{
    /// <summary>
    /// The colour comes from ThreadListDisplay.AvatarColor for the given name, with full opacity.
    /// </summary>
    public static SolidColorBrush BrushFor(string? name)
    {
        var (r, g, b) = ThreadListDisplay.AvatarColor(name);
        return new SolidColorBrush(Windows.UI.Color.FromArgb(255, r, g, b));
    }

    public static SolidColorBrush Transparent { get; } = new(Microsoft.UI.Colors.Transparent);
}
