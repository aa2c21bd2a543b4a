/*
 * Builds a searchable help page from catalog topics: a row of group pills filters the topics, and
 * a search box both filters them and highlights matching text. Every change to the group or the
 * query calls ShowTopics, which throws away all topic cards and rebuilds them from
 * HelpCatalog.Search, so highlights and the open expander never outlive a rebuild. Most topics
 * become a card with a short summary and an expander holding the full body. The shortcuts topic
 * becomes a key table instead. A fixed support card, built once in the constructor, offers a
 * contact dialog and copies recent log entries to the clipboard, reporting the outcome in its last
 * text line.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using DalroLia.App;
using DalroLia.App.Controls;
using DalroLia.App.Services;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using Microsoft.Win32;

namespace DalroLia.App.Views;

public sealed partial class HelpPage : Page
{
    // Die Rubriken der Auswahlzeile, in der Reihenfolge der Schaltflächen.
    private static readonly (string Id, string LabelKey)[] Groups =
    [
        ("all", "Help_GroupAll"),
        ("start", "Help_GroupStart"),
        ("mail", "Help_GroupMail"),
        ("automation", "Help_GroupAutomation"),
        ("chat", "Help_GroupChat"),
        ("shortcuts", "Help_GroupShortcuts"),
        ("legal", "Help_GroupLegal")
    ];

    /// <summary>
    /// Maps each group id to its pill button so a click can redraw every pill with the new active
    /// state; keys are compared ordinally, like the ids in Groups.
    /// </summary>
    private readonly Dictionary<string, Button> _groupButtons = new(StringComparer.Ordinal);
    /// <summary>
    /// The one expander currently open, so opening another can close it; cleared on every rebuild
    /// because the old expanders are discarded.
    /// </summary>
    private Expander? _open;
    /// <summary>
    /// Selected group id; "all" disables the group filter in ShowTopics.
    /// </summary>
    private string _group = "all";
    /// <summary>
    /// Raw search text, null until the box first changes; trimmed only where it is used.
    /// </summary>
    private string? _query;

    public HelpPage()
    {
        // Must run first, because the following lines use the named elements that
        // InitializeComponent creates.
        InitializeComponent();
        TitleText.Text = Strings.Get("Help_Title");
        IntroText.Text = Strings.Get("Help_Intro");
        SearchBox.PlaceholderText = Strings.Get("Help_SearchPlaceholder");
        AutomationProperties.SetName(SearchBox, Strings.Get("Help_Search"));
        ToolTipService.SetToolTip(SearchBox, Strings.Get("Help_Search"));

        CardChrome.SetLift(SupportCard, true);
        // The support card is built once here, and FindStatus later relies on its StackPanel
        // ending with the status TextBlock.
        SupportCard.Child = BuildSupport();
        BuildGroups();
        ShowTopics();
    }

    private void BuildGroups()
    {
        GroupHost.Children.Clear();
        foreach (var (id, key) in Groups)
        {
            var active = id == _group;
            var button = new Button { Style = (Style)Resources["FlatButtonStyle"], Content = Pill(Strings.Get(key), active) };
            // Copies the loop value into a local so each click handler keeps its own group id.
            var groupId = id;
            // A click sets the group, then replaces the content of every pill rather than only the
            // old and new ones, looking up each label key in Groups by id.
            button.Click += (_, _) =>
            {
                _group = groupId;
                foreach (var pair in _groupButtons)
                {
                    ((Button)pair.Value).Content = Pill(Strings.Get(Groups.First(item => item.Id == pair.Key).LabelKey), pair.Key == _group);
                }
                ShowTopics();
            };
            _groupButtons[id] = button;
            GroupHost.Children.Add(button);
        }
    }

    private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        _query = sender.Text;
        ShowTopics();
    }

    private void ShowTopics()
    {
        // The catalog search runs first and the group filter is applied afterwards. With group
        // "mail", for example, only hits whose Group is "mail" remain, while "all" keeps every
        // hit.
        var hits = HelpCatalog.Search(_query, Strings.Get).Where(topic => _group == "all" || topic.Group == _group).ToList();
        // Exactly one hit uses its own string; zero and counts above one use the formatted count.
        HitCountText.Text = hits.Count == 1
            ? Strings.Get("Help_HitCountOne")
            : Strings.Format("Help_HitCount", hits.Count);

        TopicsHost.Children.Clear();
        _open = null;
        if (hits.Count == 0)
        {
            // With no hits, a single full-width message shows the trimmed query; a null query
            // shows as an empty string.
            var empty = Caption(Strings.Format("Help_NoResults", (_query ?? string.Empty).Trim()));
            ResponsiveCardGrid.SetCardSpan(empty, CardSpan.Full);
            TopicsHost.Children.Add(empty);
            return;
        }

        foreach (var topic in hits)
        {
            // The topic with id "shortcuts" gets the key table, and every other topic gets the
            // summary card.
            var card = topic.Id == "shortcuts" ? ShortcutCard(topic) : TopicCard(topic);
            // Shortcut and legal cards span the full grid width; the rest use the grid's default
            // span.
            if (topic.Id == "shortcuts" || topic.Group == "legal")
            {
                ResponsiveCardGrid.SetCardSpan(card, CardSpan.Full);
            }
            TopicsHost.Children.Add(card);
        }
    }

    private Border TopicCard(HelpTopic topic)
    {
        // Normalizes CRLF to LF, then splits into trimmed, non-empty lines; the summary and the
        // expander body both come from these lines.
        var lines = Strings.Get(topic.BodyKey).Replace("\r\n", "\n").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // The summary is the first two bullet lines without their "- " prefix. A body with bullets
        // "- A", "- B" and "- C" yields the summary "A" and "B".
        var summary = lines.Where(line => line.StartsWith("- ", StringComparison.Ordinal)).Take(2).Select(line => line[2..]).ToList();
        if (summary.Count == 0)
        {
            // With no bullet lines, the whole unsplit body text serves as the summary, so the card
            // is never empty.
            summary.Add(Strings.Get(topic.BodyKey));
        }

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(CardHead(Glyph(topic.Group), Strings.Get(topic.TitleKey)));
        foreach (var text in summary)
        {
            var block = Caption(text);
            block.FontSize = 14;
            Highlight(block);
            stack.Children.Add(block);
        }

        var expander = new Expander { Header = Strings.Get("Help_More"), HorizontalAlignment = HorizontalAlignment.Stretch, Content = RenderBody(lines) };
        // Opening this expander collapses the previously open one, so at most one body is expanded
        // at a time.
        expander.Expanding += (_, _) =>
        {
            if (_open is not null && !ReferenceEquals(_open, expander))
            {
                _open.IsExpanded = false;
            }
            _open = expander;
        };
        stack.Children.Add(expander);

        if (topic.Group == "legal")
        {
            // Only the id "privacy" maps to the privacy target; every other legal topic opens the
            // imprint.
            var target = topic.Id == "privacy" ? "privacy" : "imprint";
            var open = new Button
            {
                Style = StyleOf("SecondaryButtonStyle"),
                Content = Strings.Get(topic.Id == "privacy" ? "Legal_TabPrivacy" : "Legal_TabImprint")
            };
            open.Click += (_, _) =>
            {
                // If the main window instance is not a MainWindow, the click does nothing.
                if (App.MainWindowInstance is MainWindow window)
                {
                    window.OpenLegal(target);
                }
            };
            stack.Children.Add(open);
        }

        return Lifted(stack);
    }

    private Border ShortcutCard(HelpTopic topic)
    {
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(CardHead("\uE765", Strings.Get(topic.TitleKey)));

        // Only the first non-empty body line is shown as the lead; the table rows come from
        // AppShortcutCatalog rather than from the body text.
        var lead = Caption(Strings.Get(topic.BodyKey).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty);
        lead.FontSize = 14;
        Highlight(lead);
        stack.Children.Add(lead);

        var table = new StackPanel { Spacing = 8 };
        table.Children.Add(HeaderRow());
        foreach (var shortcut in AppShortcutCatalog.All)
        {
            table.Children.Add(ShortcutRow(shortcut));
        }
        stack.Children.Add(table);
        return Lifted(stack);
    }

    private static Grid HeaderRow()
    {
        var grid = new Grid { ColumnSpacing = 16 };
        // These three column widths match the ones in ShortcutRow so header and rows line up;
        // changing one requires changing the other.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        grid.Children.Add(Caption(Strings.Get("Help_ColKey")));
        var action = Caption(Strings.Get("Help_ColAction"));
        Grid.SetColumn(action, 1);
        grid.Children.Add(action);
        var scope = Caption(Strings.Get("Help_ColWhere"));
        Grid.SetColumn(scope, 2);
        grid.Children.Add(scope);
        return grid;
    }

    private Grid ShortcutRow(AppShortcut shortcut)
    {
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });

        // "Strg+N" wird zu zwei Tasten, das "+" entfällt.
        var keys = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Each non-empty, trimmed part between plus signs becomes its own keycap.
        foreach (var part in shortcut.KeysLabel.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            keys.Children.Add(Keycap(part));
        }
        grid.Children.Add(keys);

        var action = new TextBlock { Text = Strings.Get(shortcut.ActionKey), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("NavyBrush") };
        Highlight(action);
        Grid.SetColumn(action, 1);
        grid.Children.Add(action);

        var scope = Caption(Strings.Get(shortcut.ScopeKey));
        scope.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(scope, 2);
        grid.Children.Add(scope);
        return grid;
    }

    private static Border Keycap(string text)
    {
        return new Border
        {
            Background = Brush("MistBrush"),
            BorderBrush = Brush("IceBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = (CornerRadius)Application.Current.Resources["KeycapCornerRadius"],
            Padding = new Thickness(8, 4, 8, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontFamily = new FontFamily("Consolas"), FontSize = 13, Foreground = Brush("NavyBrush") }
        };
    }

    private UIElement RenderBody(IReadOnlyList<string> lines)
    {
        var stack = new StackPanel { Spacing = 8 };
        foreach (var line in lines)
        {
            // Checked before the bullet prefix, so a line starting with "Tipp:" always becomes a
            // tip box with the prefix kept in its text.
            if (line.StartsWith("Tipp:", StringComparison.Ordinal))
            {
                stack.Children.Add(Tip(line));
            }
            else if (line.StartsWith("- ", StringComparison.Ordinal))
            {
                // Strips the two-character "- " prefix before building the bullet row.
                stack.Children.Add(Bullet(line[2..]));
            }
            else
            {
                // Plain lines are the only kind besides bullets and summaries that receive search
                // highlighting here; tip boxes are not highlighted.
                var block = Caption(line);
                block.FontSize = 14;
                Highlight(block);
                stack.Children.Add(block);
            }
        }
        return stack;
    }

    private Grid Bullet(string text)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(BulletDot());

        var line = new TextBlock { Text = text, FontSize = 14, TextWrapping = TextWrapping.Wrap, Foreground = Brush("NavyBrush") };
        Highlight(line);
        Grid.SetColumn(line, 1);
        grid.Children.Add(line);
        return grid;
    }

    private static Border Tip(string text)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        stack.Children.Add(new FontIcon { Glyph = "\uE82F", FontSize = 16, Foreground = Brush("CoralBrush"), VerticalAlignment = VerticalAlignment.Top });
        stack.Children.Add(new TextBlock { Text = text, FontSize = 14, TextWrapping = TextWrapping.Wrap, Foreground = Brush("NavyBrush"), VerticalAlignment = VerticalAlignment.Center });
        return new Border { Background = Brush("PeachBrush"), CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Child = stack };
    }

    private StackPanel BuildSupport()
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(CardHead("\uE8F2", Strings.Get("Help_SupportTitle")));

        var body = Caption(Strings.Get("Help_SupportBody"));
        body.FontSize = 14;
        stack.Children.Add(body);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var contact = new Button { Style = StyleOf("PrimaryButtonStyle"), Content = Strings.Get("Help_Contact") };
        // The dialog is shown on this page's XamlRoot, so the page must already be in the visual
        // tree when the button is clicked.
        contact.Click += async (_, _) => await ContactDialog.ShowAsync(XamlRoot);
        var copy = new Button { Style = StyleOf("SecondaryButtonStyle"), Content = Strings.Get("Help_CopyLog") };
        copy.Click += CopyLog_Click;
        buttons.Children.Add(contact);
        buttons.Children.Add(copy);
        stack.Children.Add(buttons);

        // Shows major.minor.build of the executing assembly, or "0" when the assembly has no
        // version.
        stack.Children.Add(Caption(Strings.Format("Help_Version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0")));
        // Must stay the last TextBlock added to this panel, because FindStatus takes the last
        // TextBlock child as the status line.
        stack.Children.Add(CaptionBlock());
        return stack;
    }

    private TextBlock CaptionBlock() => new() { Style = StyleOf("CaptionStyle"), Name = "CopyStatusText" };

    // Kopiert die letzten Diagnoseeinträge in die Zwischenablage.
    // Der Benutzer entscheidet, ob er den Text weitergibt.
    private void CopyLog_Click(object sender, RoutedEventArgs e)
    {
        var status = FindStatus();
        try
        {
            // An empty log still copies a placeholder text to the clipboard, and the status then
            // reports a count of zero.
            var entries = AppLog.Recent();
            var text = entries.Count == 0 ? Strings.Get("Help_LogEmpty") : AppLog.Format(entries);
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            if (status is not null)
            {
                status.Text = Strings.Format("Help_LogCopied", entries.Count);
            }
            AppLog.Info("Einstellungen", Strings.Format("Help_LogCopied", entries.Count));
        }
        catch (Exception ex)
        {
            if (status is not null)
            {
                status.Text = Strings.Format("Help_CopyFailed", ex.Message);
            }
            AppLog.Error("Einstellungen", Strings.Format("Help_CopyFailed", ex.Message), ex);
        }
    }

    private TextBlock? FindStatus()
    {
        // Searches only the direct children of the support panel; returns null if the card's child
        // is not a StackPanel.
        return SupportCard.Child is StackPanel stack
            ? stack.Children.OfType<TextBlock>().LastOrDefault()
            : null;
    }

    private void Highlight(TextBlock block)
    {
        // Removes earlier highlighters first so repeated calls on the same block do not stack.
        block.TextHighlighters.Clear();
        var query = _query?.Trim();
        if (string.IsNullOrEmpty(query))
        {
            return;
        }
        var highlighter = new Microsoft.UI.Xaml.Documents.TextHighlighter
        {
            Background = Brush("HighlightBrush"),
            Foreground = Brush("HighlightTextBrush")
        };
        var start = 0;
        // Finds case-insensitive matches under the current culture and resumes after each match,
        // so matches never overlap. For "aaaa" with the query "aa", ranges start at 0 and 2.
        while ((start = block.Text.IndexOf(query, start, StringComparison.CurrentCultureIgnoreCase)) >= 0)
        {
            highlighter.Ranges.Add(new Microsoft.UI.Xaml.Documents.TextRange { StartIndex = start, Length = query.Length });
            // The query is non-empty here, so the step is always at least one character and the
            // loop ends.
            start += Math.Max(1, query.Length);
        }
        // The highlighter is attached only when it has at least one range.
        if (highlighter.Ranges.Count > 0)
        {
            block.TextHighlighters.Add(highlighter);
        }
    }

    /// <summary>
    /// Maps a group id to an icon glyph; "start" and any unknown id use the default.
    /// </summary>
    private static string Glyph(string group) => group switch
    {
        "mail" => "\uE715",
        "automation" => "\uE945",
        "chat" => "\uE8F2",
        "shortcuts" => "\uE765",
        "legal" => "\uE8F1",
        _ => "\uE7C3"
    };

    private static UIElement CardHead(string glyph, string title)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = Brush("PeachBrush"),
            Child = new FontIcon { Glyph = glyph, FontSize = 16, Foreground = Brush("CoralBrush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        });
        row.Children.Add(new TextBlock { Text = title, Style = StyleOf("CardTitleStyle"), VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    private static Border Pill(string text, bool active) => new()
    {
        Style = StyleOf(active ? "PillAccentStyle" : "PillStyle"),
        Child = new TextBlock { Text = text, Style = StyleOf(active ? "PillAccentTextStyle" : "PillTextStyle") }
    };

    private static Border Lifted(UIElement child)
    {
        var border = new Border { Style = StyleOf("CardStyle"), Child = child };
        // Every topic card gets the same CardStyle and lift effect as the support card.
        CardChrome.SetLift(border, true);
        return border;
    }

    private static TextBlock Caption(string text) => new() { Text = text, Style = StyleOf("CaptionStyle"), TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Casts a resource from the application dictionary, so a missing or differently typed key
    /// fails at the call.
    /// </summary>
    private static Style StyleOf(string key) => (Style)Application.Current.Resources[key];

    private static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    // Ein Punkt als Aufzählungszeichen.
    private static Ellipse BulletDot() => new()
    {
        Width = 8,
        Height = 8,
        Fill = Brush("CoralBrush"),
        Margin = new Thickness(0, 6, 0, 0),
        VerticalAlignment = VerticalAlignment.Top
    };
}
