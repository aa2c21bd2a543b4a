/*
 * Builds a self-contained emoji picker: a search box, a row of category tabs, a fixed-height
 * scroll area and a hint line, all stacked in Root for use in a flyout. The scroll area holds one
 * of two views: the full view, with a recents section plus one section per EmojiCatalog category,
 * or a flat grid of search results. Typing switches between the two views. Each emoji button
 * passes its emoji string to the callback given to the constructor. Before each opening, Prepare
 * should be called to refresh the recents and reset the search and scroll position. Tabs find
 * their section through the _sections map, which only ShowAll fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DalroLia.App.Services;
using DalroLia.Core.Teams;

namespace DalroLia.App.Controls;

/// <summary>
/// Eigener Emoji-Picker mit Schnellauswahl, Suche und Kategorie-Tabs.
/// Emoji werden in <see cref="EmojiFontName"/> dargestellt.
/// </summary>
public sealed class TeamsEmojiPicker
{
    public const string EmojiFontName = "Segoe UI Emoji";
    private const int Columns = 8;
    private const double CellSize = 38;

    private readonly Action<string> _picked;
    private readonly TextBox _search = new();
    private readonly ScrollViewer _scroll = new();
    private readonly StackPanel _content = new() { Spacing = 8 };
    private readonly StackPanel _recentSection = new() { Spacing = 4 };
    /// <summary>
    /// Maps a tab key ("recent" or a category key) to its section panel so ScrollToSection can find
    /// the scroll target. Search results do not clear it, so entries can point at panels that are
    /// not currently shown.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _sections = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts empty until Prepare supplies a list, so the first full view shows the "no recent"
    /// message.
    /// </summary>
    private IReadOnlyList<string> _recents = Array.Empty<string>();

    public TeamsEmojiPicker(Action<string> picked)
    {
        _picked = picked;
        Root = new StackPanel { Width = 328, Spacing = 8 };

        _search.PlaceholderText = Strings.Get("Teams_EmojiSearch");
        _search.TextChanged += Search_TextChanged;
        AutomationProperties.SetName(_search, Strings.Get("Teams_EmojiSearch"));

        _scroll.Height = 280;
        _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _scroll.Content = _content;

        Root.Children.Add(_search);
        Root.Children.Add(BuildTabs());
        Root.Children.Add(_scroll);
        Root.Children.Add(new TextBlock
        {
            Text = Strings.Get("Teams_EmojiHint"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
        });

        ShowAll();
    }

    /// <summary>Der fertige Picker-Inhalt fürs Flyout.</summary>
    public StackPanel Root { get; }

    /// <summary>Vor dem Öffnen: Suche leeren, Schnellauswahl neu füllen.</summary>
    public void Prepare(IReadOnlyList<string> recents)
    {
        _recents = recents;
        // If the search box has text, clearing it raises TextChanged, which runs ShowAll and
        // rebuilds the recents as part of the full view. Otherwise only the recents panel is
        // refilled, and the category grids stay as they are.
        if (!string.IsNullOrEmpty(_search.Text))
        {
            _search.Text = string.Empty; // löst die Listen-Neuerstellung aus
        }
        else
        {
            RebuildRecents();
        }

        // Jumps to the top without animation, so the picker always opens at the recents section.
        _scroll.ChangeView(null, 0, null, disableAnimation: true);
    }

    public void FocusSearch() => _search.Focus(FocusState.Programmatic);

    private FrameworkElement BuildTabs()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // The "recent" key must match the key under which ShowAll registers _recentSection.
        row.Children.Add(TabButton("🕘", "Teams_EmojiRecent", "recent"));
        foreach (var category in EmojiCatalog.Categories)
        {
            // The indexer throws if a catalog category has no entry in CategoryTitleKeys.
            row.Children.Add(TabButton(category.Icon, CategoryTitleKeys[category.Key], category.Key));
        }

        return row;
    }

    private Button TabButton(string icon, string titleKey, string sectionKey)
    {
        var button = new Button
        {
            Content = EmojiText(icon, 16),
            Padding = new Thickness(6, 4, 6, 4),
            MinWidth = 32,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
        };
        Loc.Apply(button, titleKey);
        button.Click += (_, _) =>
        {
            // Clearing the search brings the full view back, so the target section is attached to
            // _content again before scrolling.
            if (!string.IsNullOrEmpty(_search.Text))
            {
                _search.Text = string.Empty;
                ShowAll();
            }

            ScrollToSection(sectionKey);
        };
        return button;
    }

    private void ScrollToSection(string key)
    {
        if (!_sections.TryGetValue(key, out var section))
        {
            return;
        }

        // Forces a layout pass so the transform below uses the current positions, including after
        // the content was just rebuilt.
        _content.UpdateLayout();
        // The section's top-left corner, measured relative to _content, gives the vertical offset
        // to pass to the ScrollViewer.
        var position = section.TransformToVisual(_content).TransformPoint(new Windows.Foundation.Point(0, 0));
        _scroll.ChangeView(null, position.Y, null, disableAnimation: false);
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Trimming makes a query of only spaces count as empty and show the full view.
        var query = _search.Text?.Trim() ?? string.Empty;
        if (query.Length == 0)
        {
            ShowAll();
            return;
        }

        // Replaces the full view with results. _recentSection is detached here and is added back
        // by ShowAll.
        _content.Children.Clear();
        var results = EmojiCatalog.Search(query);
        if (results.Count == 0)
        {
            _content.Children.Add(new TextBlock
            {
                Text = Strings.Get("Teams_EmojiNoResults"),
                Opacity = 0.7,
                Margin = new Thickness(4),
            });
            return;
        }

        _content.Children.Add(EmojiGrid(results));
    }

    private void ShowAll()
    {
        _content.Children.Clear();
        // Sections are recreated on every full rebuild, so the old map entries are dropped first.
        _sections.Clear();
        RebuildRecents();
        // The same _recentSection panel is reused. Clearing _content above detached it, so it can
        // be added again.
        _content.Children.Add(_recentSection);
        _sections["recent"] = _recentSection;

        foreach (var category in EmojiCatalog.Categories)
        {
            var section = new StackPanel { Spacing = 4 };
            section.Children.Add(Header(Strings.Get(CategoryTitleKeys[category.Key])));
            section.Children.Add(EmojiGrid(category.Items));
            _content.Children.Add(section);
            _sections[category.Key] = section;
        }
    }

    private void RebuildRecents()
    {
        _recentSection.Children.Clear();
        _recentSection.Children.Add(Header(Strings.Get("Teams_EmojiRecent")));
        if (_recents.Count == 0)
        {
            _recentSection.Children.Add(new TextBlock
            {
                Text = Strings.Get("Teams_EmojiNoRecent"),
                FontSize = 12,
                Opacity = 0.7,
                Margin = new Thickness(4, 0, 0, 0),
            });
            return;
        }

        // Recents missing from the catalog get a fallback item whose name is the emoji itself, so
        // their tooltip and automation name show the emoji.
        var items = _recents.Select(emoji => EmojiCatalog.Find(emoji) ?? new EmojiItem(emoji, emoji, string.Empty)).ToList();
        _recentSection.Children.Add(EmojiGrid(items));
    }

    private static TextBlock Header(string text) => new()
    {
        Text = text,
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(4, 4, 0, 0),
    };

    private Grid EmojiGrid(IReadOnlyList<EmojiItem> items)
    {
        var grid = new Grid();
        for (var c = 0; c < Columns; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CellSize) });
        }

        // Ceiling division gives the row count. For example, 17 items give (17 + 7) / 8 = 3 rows,
        // and 0 items give 0 rows.
        var rows = (items.Count + Columns - 1) / Columns;
        for (var r = 0; r < rows; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(CellSize) });
        }

        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var button = new Button
            {
                Content = EmojiText(item.Emoji, 22),
                Width = CellSize,
                Height = CellSize,
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
            };
            ToolTipService.SetToolTip(button, item.Name);
            AutomationProperties.SetName(button, item.Name);
            // Copied into a local so each click handler captures its own emoji string.
            var emoji = item.Emoji;
            button.Click += (_, _) => _picked(emoji);

            // Fills the grid row by row. Index 9 lands in row 9 / 8 = 1, column 9 % 8 = 1.
            Grid.SetRow(button, i / Columns);
            Grid.SetColumn(button, i % Columns);
            grid.Children.Add(button);
        }

        return grid;
    }

    /// <summary>Emoji in der Emoji-Farbschrift.</summary>
    public static TextBlock EmojiText(string emoji, double size) => new()
    {
        Text = emoji,
        FontFamily = new FontFamily(EmojiFontName),
        FontSize = size,
        IsColorFontEnabled = true,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Keys must match the category keys from EmojiCatalog. They serve as section and tab keys, and
    /// the values are resource keys for the titles.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryTitleKeys = new(StringComparer.Ordinal)
    {
        ["smileys"] = "Teams_EmojiCatSmileys",
        ["gesten"] = "Teams_EmojiCatGesten",
        ["herzen"] = "Teams_EmojiCatHerzen",
        ["tiere"] = "Teams_EmojiCatTiere",
        ["essen"] = "Teams_EmojiCatEssen",
        ["aktivitaeten"] = "Teams_EmojiCatAktivitaeten",
        ["objekte"] = "Teams_EmojiCatObjekte",
    };
}
