/*
 * Builds the WinUI element tree for a single chat message: an optional sender label, a reply
 * quote, the body text, attachment rows and a local time stamp, all stacked inside a rounded
 * bubble, with a hover action bar and reaction chips around it. BuildMessageBubble composes the
 * other builders and records each result in _bubbles by message id. ScrollToMessage later reads
 * that map to jump to a quoted original and flash it. Brushes are resolved only at build time
 * through ThemeBrush, which prefers the Light or Dark theme dictionary picked by _darkLists, so a
 * change of that flag affects only elements built afterwards. Reaction toggles call the service
 * and then reload the selected chat.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using DalroLia.App.Controls;
using DalroLia.App.Services;
using DalroLia.Core.Entities;
using DalroLia.Core.Teams;

namespace DalroLia.App.Views;

/// <summary>
/// 말풍선, 답글 인용, 호버 바, 반응 칩을 만드는 부분.
/// </summary>
public sealed partial class TeamsChatPage
{
    /// <summary>메시지 한 건의 말풍선 — 내 메시지는 우측, 상대는 좌측(그룹 채팅이면 이니셜 아바타와 발신자명).</summary>
    private FrameworkElement BuildMessageBubble(TeamsMessageViewModel msg, bool first, bool groupChat)
    {
        // isOut drives every side-dependent choice below: the alignment, the bubble colour, the
        // corner shape and the side the hover bar sits on.
        var isOut = msg.Direction == MessageDirection.Out;
        var content = new StackPanel { Spacing = 4 };
        // The sender label is added only for incoming messages in a group chat, and only when the
        // caller passes first, so later bubbles in the same block show no name.
        if (!isOut && groupChat && first)
        {
            content.Children.Add(new TextBlock
            {
                Text = msg.FromDisplay,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrush("CoralTextBrush"),
                FontSize = 12,
            });
        }

        if (msg.Reply is not null)
        {
            content.Children.Add(BuildQuote(msg));
        }

        // Whitespace-only bodies get no text block, so an attachment-only message shows just its
        // attachment rows and the time.
        if (!string.IsNullOrWhiteSpace(msg.BodyText))
        {
            content.Children.Add(new TextBlock
            {
                Text = msg.BodyText,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                Foreground = ThemeBrush("NavyBrush"),
                ContextFlyout = BuildMessageMenu(msg),
            });
        }

        foreach (var attachment in msg.Attachments)
        {
            content.Children.Add(BuildAttachmentRow(attachment));
        }

        // SentAt is converted to local time once. The visible label is a fixed 24-hour HH:mm, such
        // as 14:05, while the tooltip uses the current culture's general short date and time
        // ("g").
        var sentAt = msg.SentAt.ToLocalTime();
        var time = new TextBlock
        {
            Text = sentAt.ToString("HH:mm", CultureInfo.InvariantCulture),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = ThemeBrush("NavyMidBrush"),
            Opacity = 0.8,
        };
        content.Children.Add(time);
        ToolTipService.SetToolTip(time, sentAt.ToString("g"));

        // CornerRadius runs top-left, top-right, bottom-right, bottom-left, so outgoing bubbles
        // get a sharp 4px bottom-right corner and incoming bubbles a sharp bottom-left corner,
        // pointing toward the sender's side.
        var bubble = new Border
        {
            Background = ThemeBrush(isOut ? "PeachBrush" : "MistBrush"),
            Padding = new Thickness(14, 10, 14, 8),
            CornerRadius = isOut ? new CornerRadius(16, 16, 4, 16) : new CornerRadius(16, 16, 16, 4),
            Child = content,
            ContextFlyout = BuildMessageMenu(msg),
        };
        var hoverBar = BuildHoverBar(msg, isOut);
        // The bubble and the hover bar share the single Grid cell, so the bar is drawn over the
        // bubble, and its -16 top margin lifts it above the bubble's top edge. MaxWidth caps the
        // whole frame at 560.
        var frame = new Grid
        {
            MaxWidth = 560,
            HorizontalAlignment = isOut ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        };
        frame.Children.Add(bubble);
        frame.Children.Add(hoverBar);

        // 호버 바는 포인터가 올라오거나 키보드 포커스가 들어오면 보인다.
        var hovered = false;
        frame.PointerEntered += (_, _) =>
        {
            hovered = true;
            hoverBar.Opacity = 1;
        };
        frame.PointerExited += (_, _) =>
        {
            // A pointer exit hides the bar even if one of its buttons still holds keyboard focus.
            hovered = false;
            hoverBar.Opacity = 0;
        };
        // Opacity 0 only hides the bar visually; its buttons can still take focus, which is what
        // lets tabbing into the bar reveal it.
        hoverBar.GotFocus += (_, _) => hoverBar.Opacity = 1;
        hoverBar.LostFocus += (_, _) => hoverBar.Opacity = hovered ? 1 : 0;

        var column = new StackPanel
        {
            Spacing = 4,
            HorizontalAlignment = isOut ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        };
        column.Children.Add(frame);
        // The chip row is added only when there is at least one reaction, so messages without
        // reactions get no empty row below the bubble.
        if (msg.Reactions.Count > 0)
        {
            column.Children.Add(BuildReactionChips(msg, isOut));
        }

        FrameworkElement result = column;
        // Incoming group messages use a two-column grid: a fixed 32px avatar column and an
        // auto-sized column for the bubble. When first is false, column 0 stays empty, so those
        // bubbles still line up with the avatar-led bubble above.
        if (!isOut && groupChat)
        {
            var row = new Grid
            {
                ColumnSpacing = 8,
                Margin = new Thickness(0, first ? 10 : 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (first)
            {
                row.Children.Add(new Border
                {
                    Width = 32,
                    Height = 32,
                    CornerRadius = new CornerRadius(16),
                    Background = ThemeBrush("PeachBrush"),
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock
                    {
                        Text = Initials(msg.FromDisplay),
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = ThemeBrush("CoralTextBrush"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                });
            }

            Grid.SetColumn(column, 1);
            row.Children.Add(column);
            result = row;
        }
        else if (first)
        {
            // In the other layouts the 10px top gap for a first message goes directly on the
            // column. Group rows instead carry that gap on the row.
            result.Margin = new Thickness(0, 10, 0, 0);
        }

        // The outer element is kept for computing the scroll offset and the Border for the
        // highlight. Assigning by indexer overwrites an earlier entry with the same id instead of
        // throwing.
        _bubbles[msg.Id] = (result, bubble);
        return result;
    }

    /// <summary>표시명에서 이니셜 — 첫 단어와 마지막 단어의 첫 글자, 이름이 없으면 "?".</summary>
    public static string Initials(string? name)
    {
        // The name is split on spaces, commas and hyphens, and empty pieces are dropped. Examples:
        // "Kim, Min-ji" becomes Kim/Min/ji and gives "KJ"; "ana" gives "A"; null or "  " gives
        // "?".
        var parts = (name ?? string.Empty).Split(new[] { ' ', ',', '-' }, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0].Substring(0, 1).ToUpperInvariant(),
            _ => (parts[0].Substring(0, 1) + parts[^1].Substring(0, 1)).ToUpperInvariant(),
        };
    }

    /// <summary>그룹 채팅 여부 — 1:1 이 아니면 그룹(빈 값은 1:1 취급). 좌측 발신자명 라벨 판정.</summary>
    public static Visibility GroupVisibility(string? kind) =>
        string.Equals(kind, "1:1", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(kind)
            ? Visibility.Collapsed
            : Visibility.Visible;

    /// <summary>
    /// 테마 인식 브러시 읽기 — 현재 목록 테마(Light/Dark)의 테마 사전에서 먼저 찾고, 없으면 앱 리소스 키로 대체.
    /// </summary>
    private static Brush ThemeBrush(string key)
    {
        var theme = _darkLists ? "Dark" : "Light";
        // If no theme dictionary in the tree holds a Brush under key, the plain app-resource value
        // for key is used and cast to Brush.
        return FindThemeBrush(Application.Current.Resources, key, theme) ?? (Brush)Application.Current.Resources[key];
    }

    /// <summary>
    /// Searches depth-first: first this dictionary's own entry for the requested theme, then each
    /// merged dictionary in order, recursing. The first Brush found wins, and a non-Brush value
    /// under key is passed over.
    /// </summary>
    private static Brush? FindThemeBrush(ResourceDictionary dictionary, string key, string theme)
    {
        if (dictionary.ThemeDictionaries.TryGetValue(theme, out var themed) && themed is ResourceDictionary themeDictionary &&
            themeDictionary.TryGetValue(key, out var direct) && direct is Brush directBrush)
        {
            return directBrush;
        }

        foreach (var merged in dictionary.MergedDictionaries)
        {
            if (FindThemeBrush(merged, key, theme) is { } brush)
            {
                return brush;
            }
        }

        return null;
    }

    private FrameworkElement BuildQuote(TeamsMessageViewModel msg)
    {
        // The null-forgiving access relies on callers invoking this only when Reply is set, as
        // BuildMessageBubble checks.
        var reply = msg.Reply!;
        var edge = ThemeBrush("CoralBrush");
        var panel = new StackPanel { Spacing = 2 };
        // A blank sender falls back to a localized unknown-sender label rather than an empty
        // header.
        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(reply.Sender) ? Strings.Get("Teams_ReplyUnknownSender") : reply.Sender,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeBrush("CoralTextBrush"),
        });
        panel.Children.Add(new TextBlock
        {
            Text = reply.Preview,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2,
            Foreground = ThemeBrush("NavyMidBrush"),
        });
        // Only the left border is 3px thick, which draws the quote's accent bar on its leading
        // edge.
        var quote = new Border
        {
            Background = ThemeBrush("CardBrush"),
            BorderBrush = edge,
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(8),
            Child = panel,
        };
        ToolTipService.SetToolTip(quote, Strings.Get("Teams_ReplyJump"));
        // 원본 메시지가 라이브 로드에 있으면 그 말풍선으로 스크롤 + 잠깐 하이라이트.
        var target = msg.ReplyTargetId;
        quote.Tapped += (_, _) => ScrollToMessage(target);
        return quote;
    }

    private Border BuildHoverBar(TeamsMessageViewModel msg, bool isOut)
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        // CanReact gates the quick reactions, the full palette and reply, while CanModify gates
        // edit and delete. With neither flag set, the bar is an empty bordered box.
        if (msg.CanReact)
        {
            // 빠른 반응 + 전체 팔레트 + 답글 — 호버 바.
            foreach (var quick in EmojiCatalog.QuickReactions)
            {
                var e = quick;
                var quickButton = FlatButton(TeamsEmojiPicker.EmojiText(quick, 16));
                ToolTipService.SetToolTip(quickButton, Strings.Format("Teams_ReactWith", quick));
                AutomationProperties.SetName(quickButton, Strings.Format("Teams_ReactWith", quick));
                // Each quick button toggles its own emoji through the same path the reaction chips
                // use.
                quickButton.Click += async (_, _) => await ToggleReactionAsync(msg, e).ConfigureAwait(true);
                bar.Children.Add(quickButton);
            }

            // The button is created with a no-op handler and wired afterwards, because a lambda
            // inside its own declaration could not pass `more` as the picker's anchor.
            var more = IconButton("\uE712", "Teams_ReactMore", (_, _) => { });
            more.Click += (_, _) => ShowReactionPicker(more, msg);
            bar.Children.Add(more);
            // The reply button's glyph is the single character whose code is the Symbol value; the
            // other buttons use literal glyph codes.
            bar.Children.Add(IconButton(SymbolGlyph(Symbol.MailReply), "Teams_Reply", (_, _) => BeginReply(msg)));
        }

        if (msg.CanModify)
        {
            bar.Children.Add(IconButton("\uE70F", "Teams_EditMessage", (_, _) => BeginEdit(msg)));
            bar.Children.Add(IconButton("\uE74D", "Teams_DeleteMessage", async (_, _) => await DeleteMessageAsync(msg).ConfigureAwait(true)));
        }

        // The bar aligns to the opposite side from the bubble (left for outgoing, right for
        // incoming), so it sits over the bubble's inner edge, and it starts hidden.
        return new Border
        {
            Background = ThemeBrush("CardBrush"),
            BorderBrush = ThemeBrush("IceBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(2),
            Margin = new Thickness(8, -16, 8, 0),
            HorizontalAlignment = isOut ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Opacity = 0,
            Child = bar,
        };
    }

    /// <summary>메시지 우클릭 메뉴 — 호버 바의 액션을 메뉴 형태로(복사, 답글, 수정, 삭제).</summary>
    private MenuFlyout BuildMessageMenu(TeamsMessageViewModel msg)
    {
        // Items appear in the order copy, reply, edit, delete, under the same conditions as the
        // hover bar plus a non-blank body for copy. A message that meets none of these conditions
        // gets an empty menu.
        var menu = new MenuFlyout();
        if (!string.IsNullOrWhiteSpace(msg.BodyText))
        {
            var copy = new MenuFlyoutItem { Text = Strings.Get("Teams_CopyText"), Icon = new SymbolIcon(Symbol.Copy) };
            copy.Click += (_, _) =>
            {
                // The clipboard content is replaced with a package that holds only the plain body
                // text.
                var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                package.SetText(msg.BodyText);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            };
            menu.Items.Add(copy);
        }

        if (msg.CanReact)
        {
            var reply = new MenuFlyoutItem { Text = Strings.Get("Teams_Reply"), Icon = new SymbolIcon(Symbol.MailReply) };
            reply.Click += (_, _) => BeginReply(msg);
            menu.Items.Add(reply);
        }

        if (msg.CanModify)
        {
            var edit = new MenuFlyoutItem { Text = Strings.Get("Teams_EditMessage"), Icon = new SymbolIcon(Symbol.Edit) };
            edit.Click += (_, _) => BeginEdit(msg);
            var delete = new MenuFlyoutItem { Text = Strings.Get("Teams_DeleteMessage"), Icon = new SymbolIcon(Symbol.Delete) };
            delete.Click += async (_, _) => await DeleteMessageAsync(msg).ConfigureAwait(true);
            menu.Items.Add(edit);
            menu.Items.Add(delete);
        }

        return menu;
    }

    /// <summary>말풍선 아래 반응 칩 — 눌러서 내 반응을 켜고 끈다.</summary>
    private FrameworkElement BuildReactionChips(TeamsMessageViewModel msg, bool isOut)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = isOut ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        };
        // One chip is built per reaction, in the order msg.Reactions gives. Mine switches the
        // count's weight, the background, the border and the tooltip between remove and add.
        foreach (var reaction in msg.Reactions)
        {
            var emoji = reaction.Emoji;
            var chipContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            chipContent.Children.Add(TeamsEmojiPicker.EmojiText(emoji, 14));
            chipContent.Children.Add(new TextBlock
            {
                Text = reaction.Count.ToString(),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = reaction.Mine ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = ThemeBrush("NavyBrush"),
            });
            var chip = new Button
            {
                Content = chipContent,
                Padding = new Thickness(8, 2, 8, 2),
                MinHeight = 0,
                MinWidth = 0,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Background = ThemeBrush(reaction.Mine ? "PeachBrush" : "CardBrush"),
                BorderBrush = ThemeBrush(reaction.Mine ? "CoralBrush" : "IceBrush"),
            };
            var tip = reaction.Mine
                ? Strings.Format("Teams_ReactionRemove", emoji)
                : Strings.Format("Teams_ReactWith", emoji);
            ToolTipService.SetToolTip(chip, tip);
            // The accessible name is the emoji followed by its count, so screen readers hear the
            // same pair that is drawn.
            AutomationProperties.SetName(chip, $"{emoji} {reaction.Count}");
            // Clicking toggles through ToggleReactionAsync, so the same chip adds or removes the
            // user's reaction depending on the service state.
            chip.Click += async (_, _) => await ToggleReactionAsync(msg, emoji).ConfigureAwait(true);
            row.Children.Add(chip);
        }

        return row;
    }

    private static Button FlatButton(UIElement content) => new()
    {
        Content = content,
        Padding = new Thickness(5, 3, 5, 3),
        MinWidth = 30,
        Background = new SolidColorBrush(Colors.Transparent),
        BorderThickness = new Thickness(0),
    };

    /// <summary>
    /// The enum is cast to int and then to char, giving a one-character string for the glyph.
    /// </summary>
    private static string SymbolGlyph(Symbol symbol) => ((char)(int)symbol).ToString();

    private void BeginReply(TeamsMessageViewModel msg)
    {
        // 편집 중이었다면 편집을 접고 답글 모드로 전환.
        if (_editingMessageId is not null)
        {
            CancelEditMode();
            ComposeBox.Text = string.Empty;
        }

        _replyTarget = msg;
        ReplyBarTitle.Text = Strings.Format("Teams_ReplyingTo", msg.FromDisplay);
        ReplyBarText.Text = QuotePreview(msg);
        ReplyBar.Visibility = Visibility.Visible;
        // Focus is moved only when the compose box is enabled, so a disabled box is left alone.
        if (ComposeBox.IsEnabled)
        {
            ComposeBox.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>답글 바 미리보기 — 본문 한 줄(140자 제한), 본문이 없으면 첫 첨부 파일명.</summary>
    private static string QuotePreview(TeamsMessageViewModel msg)
    {
        // Newlines become spaces before trimming, so the preview fits on one line. A 200-character
        // body becomes its first 139 characters plus "…", which is 140 in all.
        var text = (msg.BodyText ?? string.Empty).Replace('\n', ' ').Trim();
        if (text.Length == 0)
        {
            // With an empty body the first attachment's file name is shown, and with no
            // attachments the preview is empty.
            return msg.Attachments.Count > 0 ? msg.Attachments[0].FileName : string.Empty;
        }

        return text.Length > 140 ? text.Substring(0, 139) + "…" : text;
    }

    private void CancelReply_Click(object sender, RoutedEventArgs e) => CancelReply();

    private void CancelReply()
    {
        // Clears the target and both labels as well as hiding the bar, so the next BeginReply
        // starts from a blank state.
        _replyTarget = null;
        ReplyBar.Visibility = Visibility.Collapsed;
        ReplyBarTitle.Text = string.Empty;
        ReplyBarText.Text = string.Empty;
    }

    private void ScrollToMessage(Guid? messageId)
    {
        if (messageId is not { } id || !_bubbles.TryGetValue(id, out var entry))
        {
            ShowStatus(Strings.Get("Teams_ReplyOriginalMissing"));
            return;
        }

        var (element, bubble) = entry;
        // Layout is forced first so that freshly built bubbles have positions. The Y offset is
        // measured against the scroll content's origin and then passed to ChangeView minus 8px of
        // headroom, clamped at 0, and animated.
        MessageScroll.UpdateLayout();
        var offset = element.TransformToVisual((UIElement)MessageScroll.Content).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
        MessageScroll.ChangeView(null, Math.Max(0, offset - 8), null, false);

        // The bubble's current background is saved and restored by a one-shot 1400 ms timer,
        // giving a brief highlight flash.
        var original = bubble.Background;
        bubble.Background = Brush(255, 233, 168);
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(1400);
        timer.IsRepeating = false;
        timer.Tick += (t, _) =>
        {
            bubble.Background = original;
            t.Stop();
        };
        timer.Start();
    }

    private async Task ToggleReactionAsync(TeamsMessageViewModel msg, string emoji)
    {
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the reload and
            // ReportFailure need. The chat is reloaded only when one is selected, so the chips
            // reflect the service's new counts.
            await _teams.ToggleReactionAsync(msg.Id, emoji, CancellationToken.None).ConfigureAwait(true);
            if (_selectedChatId is { } chatId)
            {
                await LoadChatDetailAsync(chatId, null, false, false).ConfigureAwait(true);
            }
        }
        catch (Exception error)
        {
            // Failures from either the toggle or the reload are reported here instead of escaping
            // the async click handlers that await this method.
            ReportFailure("Teams_ReactionFailed", error);
        }
    }
}
