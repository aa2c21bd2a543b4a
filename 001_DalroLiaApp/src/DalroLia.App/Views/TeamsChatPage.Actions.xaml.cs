/*
 * Handles four actions on the Teams chat page: an interactive M365 sign-in for an account with an
 * open issue, deleting a message after confirmation, creating a new chat from a dialog, and
 * opening an attachment with the system's default program. Each action reads the page's shared
 * state (_accounts, _issues, _selectedChatId, _editingMessageId), calls the _teams service, shows
 * the result through ShowStatus and then refreshes the view with ReloadAsync or
 * LoadChatDetailAsync. Each action catches its own exceptions, so none escapes an async void
 * handler. Delete, new chat and attachment report failures through ReportFailure with a message
 * key.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DalroLia.App.Services;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using DalroLia.Core.Teams;
using Windows.Storage;

namespace DalroLia.App.Views;

public sealed partial class TeamsChatPage : Page
{
    /// <summary>
    /// M365-Anmeldung für das betroffene Konto; danach neu synchronisieren
    /// und die Seite neu laden.
    /// </summary>
    private async void Authorize_Click(object sender, RoutedEventArgs e)
    {
        // Only the first open issue is used. Its address selects the account, compared
        // case-insensitively, and the first account is the fallback when there is no issue or no
        // account matches.
        var issue = _issues.FirstOrDefault();
        // betroffenes Konto, sonst das erste
        var account = issue is null
            ? _accounts.FirstOrDefault()
            : _accounts.FirstOrDefault(a => string.Equals(a.Address, issue.Address, StringComparison.OrdinalIgnoreCase)) ?? _accounts.FirstOrDefault();
        if (account is null) return;

        // betrifft das Problem den Dateizugriff, auch Files.* mitfordern
        var includeFiles = issue is not null
            && issue.Scopes.Any(s => s.StartsWith("Files.", StringComparison.OrdinalIgnoreCase));

        // Any token source left from an earlier sign-in is disposed and replaced, so the token
        // passed below belongs only to this run.
        _authorizeCts?.Dispose();
        _authorizeCts = new CancellationTokenSource();
        var cancel = _authorizeCts.Token;
        // The matching SetAuthorizing(false) sits in finally, so the busy state is reset after
        // success, failure and exceptions alike.
        SetAuthorizing(true);
        try
        {
            var outcome = await InteractiveSignIn.RunAsync(
                account.Address,
                ct => _teams.AuthorizeAsync(account.MailAccountId, includeFiles, ct),
                cancel,
                doneText: Strings.Format("Teams_AuthorizeDone", account.Address),
                label: "Teams");
            ShowStatus(outcome.Message);
            if (outcome.Succeeded)
            {
                // On success the issue list is emptied and a sync runs with the new sign-in before
                // the reload. On failure the issues stay in place.
                _issues = [];
                var sync = await _teams.SyncAsync();
                ShowStatus(sync.Message);
            }
            else
            {
                // Only a failed sign-in switches the button to a reload glyph and a retry label.
                // The page is reloaded after either outcome.
                AuthorizeIcon.Glyph = "\uE72C"; // Neu laden
                Loc.Apply(AuthorizeButton, "Teams_AuthorizeRetry");
            }
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Teams", "Teams-Anmeldung", ex);
            ShowStatus(ex.Message);
        }
        finally { SetAuthorizing(false); }
    }

    // --- Nachricht löschen (mit Rückfrage) -------------------------------
    private async Task DeleteMessageAsync(TeamsMessageViewModel msg)
    {
        // DefaultButton is Close, so pressing Enter cancels the deletion instead of confirming it.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Strings.Get("Teams_DeleteTitle"),
            Content = Strings.Get("Teams_DeleteBody"),
            PrimaryButtonText = Strings.Get("Teams_DeleteConfirm"),
            CloseButtonText = Strings.Get("Teams_Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            await _teams.DeleteMessageAsync(msg.Id);
            // If the deleted message is the one being edited, edit mode is left so that it no
            // longer refers to a deleted id.
            if (_editingMessageId == msg.Id) CancelEditMode();
            ShowStatus(Strings.Get("Teams_DeleteDone"));
            // The chat detail is reloaded only while a chat is selected. Otherwise the deletion
            // just shows its status.
            if (_selectedChatId is { } chatId)
                await LoadChatDetailAsync(chatId, null, false, false);
        }
        catch (Exception ex) { ReportFailure("Teams_DeleteFailed", ex); }
    }

    // --- Neuer Chat: Mitglieder, Thema, erste Nachricht ------------------
    private async void NewChat_Click(object sender, RoutedEventArgs e)
    {
        // The account chosen in the picker is used, falling back to the first account. With no
        // account the dialog never opens.
        var account = AccountPicker.SelectedItem as TeamsM365Account ?? _accounts.FirstOrDefault();
        if (account is null) return;

        var membersBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 64,
            PlaceholderText = Strings.Get("Teams_NewChatMembers"),
        };
        var topicBox = new TextBox { PlaceholderText = Strings.Get("Teams_NewChatTopic") };
        var firstMessageBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 64,
            PlaceholderText = Strings.Get("Teams_NewChatFirstMessage"),
        };
        var panel = new StackPanel
        {
            Spacing = 10,
            MinWidth = 380,
            Children =
            {
                new TextBlock
                {
                    Text = Strings.Format("Teams_NewChatAccount", account.Label),
                    TextWrapping = TextWrapping.Wrap,
                },
            },
        };
        panel.Children.Add(membersBox);
        panel.Children.Add(topicBox);
        panel.Children.Add(firstMessageBox);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Strings.Get("Teams_NewChat"),
            Content = panel,
            PrimaryButtonText = Strings.Get("Teams_NewChatCreate"),
            CloseButtonText = Strings.Get("Teams_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var members = (membersBox.Text ?? string.Empty)
            .Split([',', ';', '\n', '\r', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Blank member input leaves the list empty, so only a hint is shown and no chat is
        // created.
        if (members.Count == 0)
        {
            ShowStatus(Strings.Get("Teams_NewChatNeedMember"));
            return;
        }

        try
        {
            // A blank topic or first message is sent as null. Otherwise the text is trimmed.
            var chatId = await _teams.CreateChatAsync(new TeamsNewChatRequest
            {
                AccountId = account.MailAccountId,
                MemberAddresses = members,
                Topic = string.IsNullOrWhiteSpace(topicBox.Text) ? null : topicBox.Text.Trim(),
                FirstMessage = string.IsNullOrWhiteSpace(firstMessageBox.Text) ? null : firstMessageBox.Text.Trim(),
            });
            // The returned chat id is stored as the selection before the reload.
            _selectedChatId = chatId;
            ShowStatus(Strings.Get("Teams_NewChatDone"));
            await ReloadAsync();
        }
        catch (Exception ex) { ReportFailure("Teams_NewChatFailed", ex); }
    }

    // --- Anhang öffnen (lokal zwischengespeichert, Standardprogramm) -----
    private async Task OpenAttachmentAsync(TeamsAttachmentViewModel attachment)
    {
        try
        {
            // The status is shown before the service returns a local file path. That path is
            // opened as a StorageFile and handed to the system launcher, and a failure at any of
            // these steps goes to ReportFailure.
            ShowStatus(Strings.Format("Teams_AttachmentLoading", attachment.FileName));
            var path = await _teams.EnsureAttachmentFileAsync(attachment.Id);
            var file = await StorageFile.GetFileFromPathAsync(path);
            await Windows.System.Launcher.LaunchFileAsync(file);
        }
        catch (Exception ex) { ReportFailure("Teams_AttachmentFailed", ex); }
    }
}
