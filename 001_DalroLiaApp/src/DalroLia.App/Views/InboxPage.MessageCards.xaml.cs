/*
 * Builds each message of an open thread as a collapsible card in code and keeps those cards in
 * step with the expanded state and the theme. BuildMessageCard creates the header row and an empty
 * body, stores the parts in _cards under the message id, and fills the body only for ids already
 * in _expandedMessages. ToggleMessageCard flips that set, fills the body through FillMessageBody
 * or empties it, and moves _activeMessageId, which decides the reply target and _activeViewer. All
 * colours pass through the static Brush, which reads the _darkLists flag that HookListTheme keeps
 * current before redrawing lists and cards.
 */
using Windows.UI.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using DalroLia.App.Controls;
using DalroLia.App.Services;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using DalroLia.Infrastructure.Email;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;

namespace DalroLia.App.Views;

/// <summary>
/// Der Posteingang: die Nachrichten eines Threads als aufklappbare Karten.
/// </summary>
public sealed partial class InboxPage : Page
{
    // Eine Nachricht als Akkordeon darstellen — Kopfzeile (Avatar, Absender, Vorschau, Datum, "…"-Menü, Pfeil) klappt zu/auf;
    // ausgeklappt Adressen, Hinweise, HTML-Viewer und Anhänge
    private MessageCardParts BuildMessageCard(MessageViewModel msg)
    {
        // A blank display name falls back to the raw address, and a null result becomes an empty
        // string for the avatar colour and initials, so the avatar is built even with no sender
        // data.
        var sender = string.IsNullOrWhiteSpace(msg.FromDisplay) ? msg.FromAddress : msg.FromDisplay;
        // Avatar des Absenders: farbiger Kreis mit Initialen
        var avatar = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = AvatarPaint.BrushFor(sender ?? string.Empty), VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = ThreadListDisplay.Initials(sender ?? string.Empty), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brush(255, 255, 255),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        var fromLine = new TextBlock { Text = ThreadListDisplay.FromLine(msg.FromDisplay, msg.FromAddress), FontWeight = FontWeights.SemiBold, Foreground = Brush(23, 41, 58), TextTrimming = TextTrimming.CharacterEllipsis };
        // The preview flattens CR and LF into spaces so a multi-line body fits one trimmed line,
        // e.g. "Hi\r\nAnna" becomes "Hi  Anna". Before the body is loaded, a fixed placeholder is
        // shown instead.
        var preview = new TextBlock { Text = msg.BodyLoaded ? msg.BodyText.Replace('\r', ' ').Replace('\n', ' ').Trim() : "Inhalt wird beim Öffnen geladen", FontSize = 12, Foreground = Brush(90, 107, 122), TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
        // Absender fett, darunter die einzeilige Vorschau
        var header = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(fromLine); header.Children.Add(preview);
        // Zeitanzeige in lokaler Zeit
        var localSentAt = msg.SentAt.ToLocalTime();
        // "g" is the short date plus short time pattern of the current culture, applied after
        // converting SentAt to local time.
        var dateLabel = new TextBlock { Text = localSentAt.ToString("g"), FontSize = 11, Foreground = Brush(242, 107, 58), VerticalAlignment = VerticalAlignment.Top };
        var chevron = new FontIcon { Glyph = "\uE70D", FontSize = 12, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 0, 0) };
        var cardMenu = BuildCardMenuButton(msg);
        // A transparent brush rather than no background makes the whole row hit-testable, so
        // PointerPressed also fires over the empty space between the columns.
        var titleRow = new Grid { ColumnSpacing = 10,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0,0,0,0)) };
        // Five columns: avatar, header stretching over the spare width, then date, menu button and
        // chevron at their natural sizes. The avatar stays in column 0 because no column is set
        // for it.
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.Children.Add(avatar);
        Grid.SetColumn(header, 1); titleRow.Children.Add(header);
        Grid.SetColumn(dateLabel, 2); titleRow.Children.Add(dateLabel);
        Grid.SetColumn(cardMenu, 3); titleRow.Children.Add(cardMenu);
        Grid.SetColumn(chevron, 4); titleRow.Children.Add(chevron);
        // Klick auf den gesamten Kopf öffnet/schließt die Nachricht
        ToolTipService.SetToolTip(titleRow, "Nachricht öffnen oder schließen");

        var body = new StackPanel { Spacing = 10 };
        var cardStack = new StackPanel { Spacing = 10 };
        cardStack.Children.Add(titleRow);
        cardStack.Children.Add(body);
        var card = new Border { Padding = new Thickness(14, 10, 14, 12),
            CornerRadius = new CornerRadius(12), HorizontalAlignment = HorizontalAlignment.Stretch, Child = cardStack };
        var parts = new MessageCardParts { Card = card, Body = body, Chevron = chevron, Preview = preview };
        // Registering replaces any earlier entry for the same id, so a re-render leaves only the
        // newest parts reachable through _cards.
        _cards[msg.Id] = parts;
        // Bereits ausgeklappte Nachrichten bekommen ihren Inhalt sofort
        var isOpen = _expandedMessages.Contains(msg.Id);
        // The body is filled before ApplyCardLook runs, so a card that is already open appears
        // with its content and its expanded styling in a single pass.
        if (isOpen) FillMessageBody(msg, parts);
        ApplyCardLook(msg, parts, isOpen);
        // Marking the event handled stops the press from bubbling further up the visual tree once
        // the card has toggled.
        titleRow.PointerPressed += (_, args) => { ToggleMessageCard(msg, parts); args.Handled = true; };
        return parts;
    }

    // "…"-Menü oben rechts in der Kartenkopfzeile: Antworten · Allen antworten · Weiterleiten · Drucken · Als PDF speichern
    private Button BuildCardMenuButton(MessageViewModel msg)
    {
        var flyout = new MenuFlyout();
        // Local helper that creates the item, wires its Click to the given action and appends it.
        // The async lambdas passed in run as fire-and-forget handlers.
        void Item(string text, string glyph, Action action)
        {
            var mi = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph, FontSize = 12 } };
            mi.Click += (_, _) => action();
            flyout.Items.Add(mi);
        }
        // Reply and reply-all pass useServerThread true. Forward and save-as-PDF pass false, so
        // only the reply modes ask for the server thread.
        Item("Antworten", "\uE8CA", async () => await OpenReplyDialogAsync(msg, ComposeMode.Reply, useServerThread: true));
        Item("Allen antworten", "\uE8C2", async () => await OpenReplyDialogAsync(msg, ComposeMode.ReplyAll, useServerThread: true));
        Item("Weiterleiten", "\uE89C", async () => await OpenReplyDialogAsync(msg, ComposeMode.Forward, useServerThread: false));
        flyout.Items.Add(new MenuFlyoutSeparator());
        Item("Drucken", "\uE749", async () => await PrintMessageAsync(msg));
        // Saving as PDF goes through the same dialog entry point as replying, selected by
        // ComposeMode.SaveAsPdf. Printing has its own method.
        Item("Als PDF speichern", "\uEA90", async () => await OpenReplyDialogAsync(msg, ComposeMode.SaveAsPdf, useServerThread: false));
        // Assigning Flyout makes the button open the menu on click without a separate Click
        // handler.
        var menuButton = new Button
        {
            Content = new FontIcon { Glyph = "\uE712", FontSize = 14 },
            Padding = new Thickness(6, 2, 6, 2),
            MinWidth = 0,
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0,0,0,0)),
            BorderThickness = new Thickness(0),
            Flyout = flyout
        };
        ToolTipService.SetToolTip(menuButton, "Weitere Aktionen zu dieser Nachricht");
        AutomationProperties.SetName(menuButton, "Weitere Aktionen zu dieser Nachricht");
        return menuButton;
    }

    // Kartendarstellung (Farben/Rand) — wird beim Auf- und Zuklappen neu gesetzt; Brush() übersetzt die Farben für das dunkle Theme
    private void ApplyCardLook(MessageViewModel msg, MessageCardParts parts, bool expanded)
    {
        // Only ComposeMode-independent data is used here. Direction decides the expanded colours,
        // and the collapsed look is the same for incoming and outgoing mail.
        var outgoing = msg.Direction == MessageDirection.Out;
        // The two glyphs swap the arrow direction, and the preview and body visibilities are
        // always opposite, so only one of them shows at a time.
        parts.Chevron.Glyph = expanded ? "\uE70E" : "\uE70D";
        parts.Preview.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        parts.Body.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        if (expanded)
        {
            // Ausgeklappt: ausgehende Nachrichten warm mit orangefarbenem Rand links, eingehende hellblau
            parts.Card.Background = outgoing ? Brush(255, 241, 234) : Brush(234, 241, 247);
            parts.Card.BorderBrush = outgoing ? Brush(242, 107, 58) : Brush(201, 216, 230);
            // Only the left edge gets a border. An outgoing card shows a 3-pixel orange bar, and
            // an incoming card has thickness 0, so its BorderBrush is not drawn.
            parts.Card.BorderThickness = new Thickness(outgoing ? 3 : 0, 0, 0, 0);
        }
        else
        {
            // In the dark theme Brush maps these tones, e.g. (244, 247, 250) becomes (28, 44, 58).
            // The orange (242, 107, 58) is not in the map and stays the same in both themes.
            parts.Card.Background = Brush(244, 247, 250);
            parts.Card.BorderBrush = Brush(201, 216, 230);
            parts.Card.BorderThickness = new Thickness(1);
        }
    }

    private void ToggleMessageCard(MessageViewModel msg, MessageCardParts parts)
    {
        // Without a loaded thread (_detail null) nothing toggles, because the fallback for the
        // active message below needs _detail.Messages.
        if (_detail is null) return;
        var open = !_expandedMessages.Contains(msg.Id);
        if (open)
        {
            _expandedMessages.Add(msg.Id);
            // The active id must be set before FillMessageBody, because that method makes the new
            // viewer _activeViewer only when msg.Id equals _activeMessageId.
            _activeMessageId = msg.Id;
            FillMessageBody(msg, parts);
            // Eingebettete Bilder nachladen, sobald der Inhalt sichtbar ist
            if (msg.BodyLoaded && InlineImages.ReferencedContentIds(msg.BodyHtml).Count > 0) LoadInlineImagesAsync(msg);
        }
        else
        {
            _expandedMessages.Remove(msg.Id);
            // The body is filled only while a card is open, so the viewer is closed and the
            // children are cleared here. A later open then rebuilds the body from scratch and does
            // not append a second copy.
            parts.Viewer?.Close();           // Viewer erst beim Zuklappen freigeben
            parts.Viewer = null;
            parts.Body.Children.Clear();
            // Antwortziel bleibt die zuletzt ausgeklappte Nachricht, sonst die letzte des Threads
            if (_activeMessageId == msg.Id) _activeMessageId = _detail.Messages.LastOrDefault(m => _expandedMessages.Contains(m.Id))?.Id
                ?? (_detail.Messages.Count > 0 ? _detail.Messages[^1].Id : null);
        }
        ApplyCardLook(msg, parts, open);
        // Schaltflächenzustand folgt der aktiven Nachricht
        RefreshActiveMessageState();
    }

    // Mausrad im Inhaltsbereich scrollt den ganzen Thread weiter
    private void OnViewerWheel(object? sender, double deltaY)
    {
        // The wheel delta from the viewer is added to the current offset of the thread scroller,
        // e.g. offset 400 plus 120 gives 520. Passing null keeps the horizontal offset and zoom
        // unchanged, and the jump skips the animation.
        DetailScroller.ChangeView(null, DetailScroller.VerticalOffset + deltaY, null, disableAnimation: true);
    }

    // Inhalt einer ausgeklappten Nachricht: Absender-/Empfängerzeilen, Newsletter- und Sicherheitshinweise, HTML-Viewer und Anhänge
    private void FillMessageBody(MessageViewModel msg, MessageCardParts parts)
    {
        var headerInner = new StackPanel { Spacing = 6 };
        var fromText = new TextBlock { Text = ThreadListDisplay.FromLine(msg.FromDisplay, msg.FromAddress), FontSize = 12, Foreground = Brush(46, 81, 106), IsTextSelectionEnabled = false };
        // The sender line becomes a clickable person link only when an address exists, and its
        // copy button copies the bare address, not the display line.
        headerInner.Children.Add(BuildAddressLine(fromText, msg.FromAddress, "Reading_CopyAddress",
            string.IsNullOrWhiteSpace(msg.FromAddress) ? null : () => OpenPerson(msg.FromAddress)));
        if (!string.IsNullOrWhiteSpace(msg.FromAddress))
            headerInner.Children.Add(BuildPersonChip(msg.FromDisplay, msg.FromAddress));
        // To and CC are joined with "; " after dropping blank parts, so the copy value is e.g.
        // "a@x" alone when CC is empty. If both are blank, no copy button is added.
        var toCc = string.Join("; ", new[] { msg.ToAddresses, msg.CcAddresses }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var toText = new TextBlock
        {
            Text = Strings.Get("Reading_To") + " " + msg.ToAddresses
                + (string.IsNullOrWhiteSpace(msg.CcAddresses) ? "" : " · CC: " + msg.CcAddresses),
            FontSize = 12, Foreground = Brush(46, 81, 106)
        };
        headerInner.Children.Add(BuildAddressLine(toText, toCc, "Reading_CopyAddresses"));
        if (msg.IsNewsletter || msg.CanUnsubscribe)
        {
            // A null UnsubscribeInfo or an unlisted method falls through to "verfügbar", so the
            // hint still shows for every newsletter or unsubscribable message.
            var how = msg.UnsubscribeInfo?.PreferredMethod switch
            {
                DalroLia.Core.Email.UnsubscribeMethod.OneClickPost => "One-Click",
                DalroLia.Core.Email.UnsubscribeMethod.HttpGet => "Link",
                DalroLia.Core.Email.UnsubscribeMethod.Mailto => "E-Mail",
                _ => "verfügbar"
            };
            headerInner.Children.Add(new TextBlock { Text = "Newsletter · Abbestellen " + how,
                FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brush(242, 107, 58) });
        }
        AppendSafety(headerInner, msg);
        parts.Body.Children.Add(headerInner);

        var editor = new HtmlEmailViewer { AutoHeight = true, HorizontalAlignment = HorizontalAlignment.Stretch };
        editor.WheelForwarded += OnViewerWheel;
        if (msg.BodyLoaded)
        {
            // The loaded body is given both HTML and plain text along with a remote-content source
            // keyed by message id and sender.
            editor.SetBody(msg.BodyHtml, msg.BodyText, null, RemoteContentSource.For(msg.Id, msg.FromAddress));
        }
        else
        {
            // An unloaded body shows a placeholder text with no HTML.
            editor.SetBody(null, "Nachricht wird vom Server geladen…");
        }
        parts.Viewer = editor;
        // The card's own viewer is always stored in parts.Viewer so collapsing can close it. It
        // also becomes the page-wide _activeViewer when this message is the reply target.
        if (msg.Id == _activeMessageId) _activeViewer = editor;
        parts.Body.Children.Add(editor);

        if (msg.Attachments.Count > 0)
            parts.Body.Children.Add(BuildAttachmentsPanel(msg));
    }

    // Adresszeile mit optionalem Klick (Absender öffnen) und Kopier-Knopf rechts daneben
    private Grid BuildAddressLine(TextBlock text, string? copyValue, string copyKey, Action? onActivate = null)
    {
        text.TextWrapping = TextWrapping.Wrap;
        // Text is selectable only when the line is not a link, so plain address lines can be
        // selected while a clickable sender line is not.
        text.IsTextSelectionEnabled = onActivate is null;
        text.VerticalAlignment = VerticalAlignment.Center;
        var line = new Grid { ColumnSpacing = 6 };
        // Column 0 stretches and wraps the text, and column 1 holds the copy button at its natural
        // width.
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (onActivate is null)
        {
            line.Children.Add(text);
        }
        else
        {
            var link = new Button
            {
                Content = text,
                Padding = new Thickness(0),
                MinHeight = 0,
                MinWidth = 0,
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0,0,0,0)),
                BorderThickness = new Thickness(0)
            };
            ToolTipService.SetToolTip(link, Strings.Get("Reading_OpenSender"));
            AutomationProperties.SetName(link, Strings.Get("Reading_OpenSender"));
            link.Click += (_, _) => onActivate();
            line.Children.Add(link);
        }
        // A blank copy value returns the line without a copy button.
        if (string.IsNullOrWhiteSpace(copyValue)) return line;

        var icon = new FontIcon { Glyph = "\uE8C8", FontSize = 12 };
        var copyButton = new Button
        {
            Content = icon,
            Padding = new Thickness(6, 4, 6, 4),
            MinWidth = 0,
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0,0,0,0)),
            BorderThickness = new Thickness(0)
        };
        Loc.Apply(copyButton, copyKey);
        copyButton.Click += async (_, _) =>
        {
            try
            {
                var package = new DataPackage();
                package.SetText(copyValue.Trim());
                Clipboard.SetContent(package);
                // Kurz ein Häkchen zeigen, dann wieder das Kopier-Symbol
                icon.Glyph = "\uE73E";
                // The checkmark shows for 1.2 seconds, then the copy glyph returns. A click during
                // that time starts its own cycle.
                await Task.Delay(1200);
                icon.Glyph = "\uE8C8";
            }
            catch (Exception ex)
            {
                // The catch covers clipboard and glyph updates, so a failure is logged instead of
                // escaping the async click handler.
                StartupLog.Error("Adresse kopieren", ex);
            }
        };
        Grid.SetColumn(copyButton, 1);
        line.Children.Add(copyButton);
        return line;
    }

    // Listen und Karten folgen dem aktuellen Theme; bei einem Wechsel werden sie neu gezeichnet
    private void HookListTheme()
    {
        // The initial flag is set before any handler runs, so the first render already uses the
        // right palette.
        _darkLists = ActualTheme == ElementTheme.Dark;
        ActualThemeChanged += (_, _) =>
        {
            var dark = ActualTheme == ElementTheme.Dark;
            // Only a real change between light and dark triggers a redraw. Repeated events for the
            // same theme are ignored.
            if (dark == _darkLists) return;
            // The flag must change before redrawing, because Brush reads it while the list and
            // cards are rebuilt.
            _darkLists = dark;
            if (MessageList.Items.Count > 0) RefreshMessageList();
            if (_detail is not null) RenderMessages();
        };
    }

    // Feste Farben der hellen Darstellung; im dunklen Theme werden die bekannten Töne auf passende dunkle Gegenstücke abgebildet
    private static SolidColorBrush Brush(byte r, byte g, byte b)
    {
        // _darkLists is read from a static method, so it is a single flag shared by every
        // InboxPage instance.
        if (_darkLists)
        {
            (byte R, byte G, byte B) mapped = (r, g, b) switch
            {
                (23, 41, 58) => (232, 238, 244),
                (90, 107, 122) or (90, 107, 133) => (168, 182, 196),
                (201, 216, 230) => (58, 76, 92),
                (244, 247, 250) or (236, 242, 248) or (234, 241, 247) => (28, 44, 58),
                (255, 241, 234) => (58, 42, 36),
                (46, 81, 106) => (155, 196, 222),
                (255, 224, 138) => (138, 106, 32),
                _ => (r, g, b)
            };
            (r, g, b) = mapped;
        }
        // Every call returns a new fully opaque brush, so colour changes take effect only on
        // elements built after the flag changed.
        return new SolidColorBrush(Windows.UI.Color.FromArgb(255, r, g, b));
    }

    /// <summary>
    /// Status messages go to the banner as Info and persistent unless the caller passes another
    /// level or persist false.
    /// </summary>
    private void ShowStatus(string text, DalroLia.Core.Diagnostics.AppLogLevel level = DalroLia.Core.Diagnostics.AppLogLevel.Info, bool persist = true) => _banner.Show(text, level, persist);

    private void HideStatus() => _banner.Hide();
}
