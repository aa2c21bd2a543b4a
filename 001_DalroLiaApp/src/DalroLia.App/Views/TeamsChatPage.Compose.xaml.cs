/*
 * Handles the compose side of the Teams chat page: emoji insertion and reactions through picker
 * flyouts, attachment rows, in-place editing, sending, and AI reply suggestions. The recent-emoji
 * list in _recentEmojis is updated locally, saved through the Teams service, and handed to a
 * picker each time one opens. Send_Click checks _editingMessageId to choose between editing a
 * message and sending a new one, and BeginEdit and CancelEditMode switch the Send button's icon
 * and label to match. A suggestion is generated into a pending id plus its original text, and both
 * Accept and Reject end in ClearPendingSuggestion.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using DalroLia.App.Controls;
using DalroLia.App.Services;
using DalroLia.Core.Ai;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Entities;
using DalroLia.Core.Teams;

// ReSharper disable AsyncVoidEventHandlerMethod
namespace DalroLia.App.Views;

/// <summary>
/// Teams chats view: message actions (reply, react, edit, delete), attachments, an AI-suggestion
/// panel and a compose box with formatting, emoji, attach and Send.
/// </summary>
public sealed partial class TeamsChatPage : Page
{
    private async Task LoadRecentEmojisAsync()
    {
        // On failure only a warning is logged, and _recentEmojis keeps its previous value.
        try { _recentEmojis = await _teams.GetRecentEmojisAsync(); }
        catch (Exception ex) { AppLog.Warning("Teams", "Zuletzt verwendete Emojis nicht geladen: " + ex.Message); }
    }

    private async Task RememberEmojiAsync(string emoji)
    {
        // The local list is updated before the save, so the next picker still shows this emoji
        // even if saving fails.
        _recentEmojis = EmojiCatalog.PushRecent(_recentEmojis, emoji);
        try { await _teams.RememberEmojiAsync(emoji); }
        catch (Exception ex) { AppLog.Warning("Teams", "Emoji nicht gespeichert: " + ex.Message); }
    }

    // ---- Emoji picker (compose box) -----------------------------

    private void EmojiButton_Click(object sender, RoutedEventArgs e)
    {
        // The picker and its flyout are built on the first click and reused; later clicks only
        // refresh the recents and show the flyout again.
        if (_composePicker is null)
        {
            // The callback starts the insertion without awaiting it, so the picker does not wait
            // for the save.
            _composePicker = new TeamsEmojiPicker(emoji => _ = InsertEmojiAsync(emoji));
            _composeFlyout = new Flyout { Content = _composePicker.Root, Placement = FlyoutPlacementMode.TopEdgeAlignedLeft };
        }
        _composePicker.Prepare(_recentEmojis);
        _composeFlyout.ShowAt(EmojiButton);
        // Focus is moved to search after ShowAt, once the picker's content is in the open flyout.
        _composePicker.FocusSearch();
    }

    /// <summary>Insert the emoji into the compose box <b>in place of the selection</b>, put the cursor
    /// <b>after</b> the emoji, and save it to the recently used list.</summary>
    private async Task InsertEmojiAsync(string emoji)
    {
        _composeFlyout?.Hide();
        // Both the selection start and its length go to InsertAt, so a selected range is replaced
        // rather than kept.
        var (text, caret) = EmojiCatalog.InsertAt(ComposeBox.Text, ComposeBox.SelectionStart, ComposeBox.SelectionLength, emoji);
        ComposeBox.Text = text;
        // The caret is set after Text because it is an offset into the new text.
        ComposeBox.SelectionStart = caret;
        // Focus returns to the compose box after the flyout has closed.
        ComposeBox.Focus(FocusState.Programmatic);
        await RememberEmojiAsync(emoji);
    }

    // ---- Emoji picker (message reaction) ----------------------

    private void ShowReactionPicker(FrameworkElement anchor, TeamsMessageViewModel msg)
    {
        // The target is kept in a field because the picker callback only receives the emoji;
        // ReactWithPickedAsync reads it later.
        _reactionTarget = msg;
        if (_reactionPicker is null)
        {
            _reactionPicker = new TeamsEmojiPicker(emoji => _ = ReactWithPickedAsync(emoji));
            _reactionFlyout = new Flyout { Content = _reactionPicker.Root };
        }
        _reactionPicker.Prepare(_recentEmojis);
        _reactionFlyout.ShowAt(anchor);
        _reactionPicker.FocusSearch();
    }

    /// <summary>Reaction from the picker: remember the emoji and toggle it on the target message.</summary>
    private async Task ReactWithPickedAsync(string emoji)
    {
        _reactionFlyout?.Hide();
        // The target is copied to a local so the awaits below keep working on the same message;
        // with no target, nothing happens.
        var target = _reactionTarget; if (target is null) return;
        await RememberEmojiAsync(emoji);
        await ToggleReactionAsync(target, emoji);
    }

    // ---- Attachment row ----------------------------------

    private FrameworkElement BuildAttachmentRow(TeamsAttachmentViewModel attachment)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(new FontIcon { Glyph = "\xE723", FontFamily = (FontFamily)Application.Current.Resources["SymbolThemeFontFamily"], FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock
        {
            Text = attachment.FileName, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 280, Foreground = Brush(23, 41, 58),
        });
        // Each handler captures this row's attachment, so every row opens and saves its own file.
        row.Children.Add(IconButton("\xE8E5", "Teams_OpenAttachment", async (_, _) => await OpenAttachmentAsync(attachment)));
        row.Children.Add(IconButton("\xE74E", "Teams_SaveAttachment", async (_, _) => await SaveAttachmentAsync(attachment)));
        return row;
    }

    private static Button IconButton(string glyph, string locKey, RoutedEventHandler click)
    {
        var button = new Button
        {
            Padding = new Thickness(6, 4, 6, 4), MinWidth = 32,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0),
            Content = new FontIcon { Glyph = glyph, FontFamily = (FontFamily)Application.Current.Resources["SymbolThemeFontFamily"], FontSize = 14 },
        };
        // Applies the localized text for locKey to the button.
        Loc.Apply(button, locKey);
        button.Click += click;
        return button;
    }

    /// <summary>Static light brush for chat lists (header/sidebar text + item background).
    /// In dark mode the light palette is remapped to dark counterparts.</summary>
    private static SolidColorBrush Brush(byte r, byte g, byte b)
    {
        // Only the listed light colours are remapped, and any other colour passes through
        // unchanged. For example, (90, 107, 133) becomes (168, 182, 196), while (10, 20, 30) stays
        // as it is.
        if (_darkLists)
        {
            (byte, byte, byte) mapped = (r, g, b) switch
            {
                (23, 41, 58) => (232, 238, 244),    // title / strong text
                (90, 107, 122) or (90, 107, 133) => (168, 182, 196), // secondary text
                (201, 216, 230) => (58, 76, 92),    // border
                (244, 247, 250) or (236, 242, 248) or (234, 241, 247) => (28, 44, 58), // bar backgrounds
                (255, 241, 234) => (58, 42, 36),    // attachment chip background
                (46, 81, 106) => (155, 196, 222),   // accent text
                _ => (r, g, b),
            };
            (r, g, b) = mapped;
        }
        // Every brush is fully opaque and newly created on each call.
        return new SolidColorBrush(Windows.UI.Color.FromArgb(255, r, g, b));
    }

    // ---- Edit message (in-place edit, like Teams) --------------

    private void BeginEdit(TeamsMessageViewModel msg)
    {
        // Reply and edit exclude each other, so starting an edit cancels any pending reply.
        CancelReply();
        // Send_Click checks this id to edit the message instead of sending a new one.
        _editingMessageId = msg.Id;
        // The message body replaces whatever draft was in the compose box.
        ComposeBox.Text = msg.BodyText;
        EditBanner.Visibility = Visibility.Visible;
        EditBannerText.Text = Strings.Get("Teams_EditBanner");
        CancelEditButton.Visibility = Visibility.Visible;
        SendIcon.Glyph = "\xE74E";
        Loc.Apply(SendButton, "Teams_EditSave");
        AttachButton.IsEnabled = false; // editing doesn't support new attachments
        ComposeBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// The text is cleared because the compose box held the message being edited.
    /// </summary>
    private void CancelEdit_Click(object sender, RoutedEventArgs e) { CancelEditMode(); ComposeBox.Text = string.Empty; }

    private void CancelEditMode()
    {
        _editingMessageId = null;
        EditBanner.Visibility = Visibility.Collapsed;
        CancelEditButton.Visibility = Visibility.Collapsed;
        SendIcon.Glyph = "\xE724";
        Loc.Apply(SendButton, "Teams_Send");
        // Attach is re-enabled only if the compose box itself is enabled.
        AttachButton.IsEnabled = ComposeBox.IsEnabled;
    }

    // ---- Attach ----------------------------------------------

    private async void Attach_Click(object sender, RoutedEventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        picker.FileTypeFilter.Add("*");
        // In a desktop WinUI app the picker needs the main window's handle before it can show.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindowInstance));
        var files = await picker.PickMultipleFilesAsync();
        // If no list comes back nothing is queued; otherwise each picked file is queued by name
        // and path.
        if (files is null) return;
        foreach (var f in files) _pendingFiles.Add(new TeamsLocalAttachment { FileName = f.Name, LocalPath = f.Path });
    }

    // ---- Send -------------------------------------------------

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no chat is selected.
        if (_selectedChatId is not { } chatId) return;
        var body = ComposeBox.Text?.Trim() ?? string.Empty;
        // A message made only of attachments is allowed, but an empty or whitespace-only body with
        // no files is refused.
        if (string.IsNullOrWhiteSpace(body) && _pendingFiles.Count == 0) { ShowStatus(Strings.Get("Teams_EnterMessage")); return; }

        // Send is disabled while the call runs; finally sets it to match the compose box, whatever
        // the outcome.
        SendButton.IsEnabled = false;
        try
        {
            // The edit path uses only the trimmed body and ignores pending files, the format
            // toggle and any reply target.
            if (_editingMessageId is { } editingId)
            {
                // Edit mode: edit the message in place (Teams).
                await _teams.EditMessageAsync(editingId, body);
                CancelEditMode(); ComposeBox.Text = string.Empty;
                ShowStatus(Strings.Get("Teams_EditDone"));
                // After an edit only the current chat's detail is reloaded.
                await LoadChatDetailAsync(chatId, null, false, false);
            }
            else
            {
                // The spread copies the pending files, so clearing the list afterwards does not
                // touch what was passed. The reply id is null when not replying.
                var result = await _teams.SendMessageAsync(chatId, body, FormatToggle.IsChecked == true, [.._pendingFiles], _replyTarget?.Id);
                CancelReply();
                ComposeBox.Text = string.Empty;
                _pendingFiles.Clear();
                ShowStatus(result.Message);
                // The reload runs after the compose state is cleared.
                await ReloadAsync(false);
                // When files were skipped, this status message replaces result.Message shown
                // above.
                if (result.SkippedAttachments.Count > 0)
                {
                    // ShowIssues gets null when the result carries no issue.
                    ShowIssues(result.AttachmentIssue is null ? null : [result.AttachmentIssue]);
                    ShowStatus(Strings.Format("Teams_AttachmentsSkipped", string.Join(", ", result.SkippedAttachments)));
                }
            }
        }
        catch (Exception ex) { ReportFailure("Teams_SendFailed", ex); }
        finally { SendButton.IsEnabled = ComposeBox.IsEnabled; }
    }

    // ---- AI suggestion ---------------------------------------

    /// <summary>Generate an AI reply suggestion for the selected chat.</summary>
    private async void Suggest_Click(object sender, RoutedEventArgs e) => await GenerateSuggestionAsync();

    private async Task GenerateSuggestionAsync()
    {
        if (_selectedChatId is not { } chatId) return;
        try
        {
            // The reply target is captured once, so the request and the status text refer to the
            // same message.
            var target = _replyTarget;
            AiStatusText.Text = Strings.Get("Teams_AiGenerating");
            // The controls stay disabled until a result arrives; if generation fails they stay
            // disabled and the pending id is cleared.
            AcceptSuggestionButton.IsEnabled = false; RejectSuggestionButton.IsEnabled = false; SuggestionBox.IsEnabled = false;

            var result = await _suggestions.GenerateAsync(new ReplySuggestRequest
            {
                ThreadId = chatId,
                SourceMessageId = target?.Id,
                Channel = "teams",
                UserInstruction = Strings.Get("Teams_AiInstruction"),
            });

            _pendingSuggestionId = result.SuggestionId;
            // The original text is kept so Accept can tell whether the user edited it.
            _originalSuggestion = result.SuggestedText;
            SuggestionBox.Text = result.SuggestedText;
            SuggestionBox.IsEnabled = true;
            AcceptSuggestionButton.IsEnabled = true; RejectSuggestionButton.IsEnabled = true;
            // With a reply target, the status reads as the service's note, then the reply-context
            // text naming the sender, then the approval hint, joined by spaces.
            AiStatusText.Text = result.StatusNote + (target is null ? string.Empty : " " + Strings.Format("Teams_AiReplyContext", target.FromDisplay)) + " " + Strings.Get("Teams_AiNeedsApproval");
        }
        catch (Exception ex)
        {
            AiStatusText.Text = Strings.Format("Teams_AiFailed", ex.Message);
            _pendingSuggestionId = null;
        }
    }

    private async void AcceptSuggestion_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingSuggestionId is not { } id) return;
        try
        {
            var edited = SuggestionBox.Text ?? string.Empty;
            // The comparison is ordinal after trimming, so extra leading or trailing spaces still
            // count as Accepted, but a change in a letter's case counts as an edit.
            var decision = string.Equals(edited.Trim(), _originalSuggestion.Trim(), StringComparison.Ordinal)
                ? SuggestionStatus.Accepted : SuggestionStatus.AcceptedWithEdits;

            var final = await _suggestions.DecideAsync(id, decision, edited, "teams");

            // The final text goes into the compose box, and the user still has to press Send.
            ComposeBox.Text = final.FinalText; // apply into the compose box (not auto-sent)
            AiStatusText.Text = final.Status == SuggestionStatus.AcceptedWithEdits ? Strings.Get("Teams_AiAcceptedEdited") : Strings.Get("Teams_AiAccepted");
            ShowStatus(Strings.Get("Teams_AiInCompose"));
            // The suggestion box keeps its text after accepting.
            ClearPendingSuggestion(keepText: true);
        }
        catch (Exception ex) { AiStatusText.Text = Strings.Format("Teams_AiAcceptFailed", ex.Message); }
    }

    private async void RejectSuggestion_Click(object sender, RoutedEventArgs e)
    {
        // Without a pending id the panel is only cleared locally, and the service is not called.
        if (_pendingSuggestionId is not { } id) { ClearPendingSuggestion(keepText: false); return; }
        try
        {
            // A rejection sends no edited text.
            await _suggestions.DecideAsync(id, SuggestionStatus.Rejected, null, "teams");
            AiStatusText.Text = Strings.Get("Teams_AiRejected");
            ClearPendingSuggestion(keepText: false);
        }
        catch (Exception ex) { AiStatusText.Text = Strings.Format("Teams_AiRejectFailed", ex.Message); }
    }

    private void ClearPendingSuggestion(bool keepText)
    {
        // Clearing the id makes later Accept clicks return early and later Reject clicks only
        // clear the panel.
        _pendingSuggestionId = null; _originalSuggestion = string.Empty;
        AcceptSuggestionButton.IsEnabled = false; RejectSuggestionButton.IsEnabled = false;
        if (!keepText)
        {
            SuggestionBox.Text = string.Empty;
            SuggestionBox.IsEnabled = false;
        }
    }
}
