/*
 * Handles two reading-pane actions of the inbox page and builds the row list that the sidebar
 * binds to. Saving an attachment first asks for a target through a save picker, then obtains a
 * local copy of the attachment and copies it into the picked file, reporting the outcome in the
 * status line. Unsubscribing runs only when a message id was remembered for the open conversation,
 * may open a returned URI, and reloads the page afterwards. The sidebar types flatten a tree of
 * account, folder and thread nodes into depth-tagged rows, using saved expansion flags by node key
 * and defaults when a key has none.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using DalroLia.App.Services;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using Windows.Graphics;
using Windows.Networking.Connectivity;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using System.Collections.ObjectModel;
using WinRT.Interop;

namespace DalroLia.App.Views;

public sealed partial class InboxPage
{
    private async Task SaveAttachmentAsync(AttachmentViewModel attachment, AttachmentRow row)
    {
        try
        {
            // The fallback name goes to the sanitizer together with the attachment name, and the
            // resulting extension decides the single file type the picker offers.
            var fileName = MailAttachments.SanitizeFileName(attachment.FileName, "anhang.bin");
            var extension = Path.GetExtension(fileName);
            // A missing extension or one longer than 16 characters becomes ".bin", so a name
            // without an extension is offered as type "BIN".
            if (string.IsNullOrEmpty(extension) || extension.Length > 16)
            {
                extension = ".bin";
            }

            var picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.Downloads,
                SuggestedFileName = Path.GetFileNameWithoutExtension(fileName),
            };
            picker.FileTypeChoices.Add(
                Strings.Format("Reading_FileTypeChoice", extension.TrimStart('.').ToUpperInvariant()),
                new List<string> { extension });
            // A file picker in a desktop WinUI app must be bound to the owning window handle
            // before it is shown, or showing it fails.
            InitializeWithWindow.Initialize(picker, WindowHandle);

            var file = await picker.PickSaveFileAsync();
            // Null means the dialog was cancelled, so the method returns before any attachment
            // data is fetched.
            if (file is null)
            {
                return;
            }

            // The target is picked before the attachment is fetched, so a cancelled dialog never
            // causes a fetch. Resuming on the captured context keeps the later status updates on
            // the UI thread. A null path ends the save without a status message from this method.
            var localPath = await EnsureLocalFileAsync(attachment, row).ConfigureAwait(true);
            if (localPath is null)
            {
                return;
            }

            await CopyToPickedFileAsync(localPath, file).ConfigureAwait(true);
            ShowStatus(
                Strings.Format("Reading_AttachmentSaved", attachment.FileName, file.Path),
                AppLogLevel.Success,
                true);
        }
        catch (Exception ex)
        {
            // Any failure while picking, fetching or copying is logged with the file name and
            // shown in the status line instead of leaving the method.
            AppLog.Error("E-Mail", "Anhang speichern: " + attachment.FileName, ex);
            ShowStatus(Strings.Format("Reading_SaveFailed", ex.Message), AppLogLevel.Error, false);
        }
    }

    /// <summary>
    /// An async void handler has no caller to observe its exceptions, so the try block catches and
    /// reports every exception thrown inside it.
    /// </summary>
    private async void UnsubscribeButton_Click(object sender, RoutedEventArgs e)
    {
        // The pattern unwraps the nullable id, and null means no unsubscribe header was found for
        // the current conversation.
        if (_unsubscribeMessageId is not { } messageId)
        {
            ShowStatus("Keine Abbestell-Header in dieser Konversation.", AppLogLevel.Info, true);
            return;
        }

        try
        {
            // The button stays disabled while the request runs, so a second click cannot start a
            // parallel attempt. Every exit re-enables it except success.
            UnsubscribeButton.IsEnabled = false;
            ShowStatus("Abbestellen…", AppLogLevel.Info, true);
            var result = await _unsubscribe.UnsubscribeAsync(messageId, CancellationToken.None).ConfigureAwait(true);

            // A returned URI is handed to the system launcher before the result is shown. A launch
            // failure reports the result message with the error and returns before the reload.
            if (!string.IsNullOrWhiteSpace(result.LaunchUri))
            {
                try
                {
                    await Launcher.LaunchUriAsync(new Uri(result.LaunchUri));
                }
                catch (Exception ex)
                {
                    ShowStatus($"{result.Message} (Öffnen fehlgeschlagen: {ex.Message})", AppLogLevel.Error, true);
                    UnsubscribeButton.IsEnabled = true;
                    return;
                }
            }

            // Only Succeeded counts as success. Any other status is shown as a warning and leaves
            // the button enabled for another try.
            var succeeded = result.Status == UnsubscribeAttemptStatus.Succeeded;
            ShowStatus(result.Message, succeeded ? AppLogLevel.Success : AppLogLevel.Warning, true);
            if (succeeded)
            {
                UnsubscribeButton.Content = "Abonniert beendet";
                UnsubscribeButton.IsEnabled = false;
            }
            else
            {
                UnsubscribeButton.IsEnabled = true;
            }

            // The page reloads after every attempt that returned a result, whether or not it
            // succeeded.
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowStatus("Abbestellen fehlgeschlagen: " + ex.Message, AppLogLevel.Error, true);
            UnsubscribeButton.IsEnabled = true;
        }
    }
}

/// <summary>
/// Navigation payload for the compose view. Every member is nullable except AutoSuggest, which
/// defaults to false.
/// </summary>
public sealed class ComposeNavArgs
{
    public Guid? AccountId { get; set; }
    public Guid? ReplyToThreadId { get; set; }
    public Guid? ForwardMessageId { get; set; }
    public Guid? ForwardThreadId { get; set; }
    public string? Subject { get; set; }
    public string? To { get; set; }
    public string? Cc { get; set; }
    public bool AutoSuggest { get; set; }
    public Guid? DraftId { get; set; }
}

/// <summary>
/// Because the property is static, it holds at most one draft id for the whole process and keeps it
/// across page navigation.
/// </summary>
public static class ComposeResume
{
    public static Guid? DraftId { get; set; }
}

/// <summary>
/// One row of the flattened sidebar. Identity and count fields are init-only, while IsExpanded and
/// IsSelected can change after the row is built.
/// </summary>
public sealed class InboxSidebarItem
{
    public InboxTreeNodeKind Kind { get; init; }
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public bool IsExpanded { get; set; } = true;
    public Guid? AccountId { get; init; }
    public string? FolderKey { get; init; }
    public Guid? ThreadId { get; init; }
    public ThreadListItem? Thread { get; init; }
    public int Depth { get; init; }
    public int ChildCount { get; init; }
    public int UnreadCount { get; init; }
    public bool IsSelected { get; set; }

    public bool IsThread => Kind == InboxTreeNodeKind.Thread;
    public bool IsAccount => Kind == InboxTreeNodeKind.Account;
    public bool IsFolder => Kind == InboxTreeNodeKind.Folder;

    /// <summary>
    /// Picks one of two icon glyphs depending on IsExpanded.
    /// </summary>
    public string ChevronGlyph => IsExpanded ? "\uE70D" : "\uE76C";

    public string ThreadTimeLabel => Thread?.LastMessageLabel ?? string.Empty;

    public string ThreadSnippet => Thread?.Snippet ?? string.Empty;

    /// <summary>
    /// Example: an account with 3 unread shows "3 ungelesen", and with 0 unread and 5 threads it
    /// shows "5 Konversation(en)". A folder with 4 threads shows "2" when 2 are unread and "4" when
    /// none are. An empty folder shows "leer", and thread rows show nothing.
    /// </summary>
    public string CountLabel => Kind switch
    {
        InboxTreeNodeKind.Account => UnreadCount > 0
            ? $"{UnreadCount} ungelesen"
            : ChildCount == 0
                ? "keine Mails"
                : $"{ChildCount} Konversation(en)",
        InboxTreeNodeKind.Folder => ChildCount == 0
            ? "leer"
            : UnreadCount > 0 ? $"{UnreadCount}" : $"{ChildCount}",
        _ => string.Empty,
    };

    /// <summary>
    /// Flache Sidebar: Konten → Ordner (Posteingang, Ausgang, …) → Konversationen im gewählten Ordner
    /// (kein drittes Einrück-Level).
    /// </summary>
    public static ObservableCollection<InboxSidebarItem> FlattenMailboxes(
        IReadOnlyList<InboxTreeNode> roots,
        IReadOnlyDictionary<string, bool> expandedByKey,
        string? selectedFolderNodeKey = null)
    {
        // Only account rows (depth 0) and folder rows (depth 1) are emitted here. Folders are
        // always collapsed, and their thread nodes are not added.
        var items = new ObservableCollection<InboxSidebarItem>();
        foreach (var account in roots)
        {
            // Without a saved flag, an account opens when no folder is selected or when it owns
            // the selected folder. If the selected key lies under account B, account A stays
            // collapsed.
            var autoExpandAccount = selectedFolderNodeKey is null ||
                account.Children.Any(c => string.Equals(c.Key, selectedFolderNodeKey, StringComparison.Ordinal));
            var accountOpen = expandedByKey.TryGetValue(account.Key, out var ao) ? ao : autoExpandAccount;
            items.Add(FromNode(account, 0, accountOpen));
            if (!accountOpen)
            {
                continue;
            }

            foreach (var folder in account.Children)
            {
                var folderSelected = selectedFolderNodeKey is not null &&
                                     string.Equals(folder.Key, selectedFolderNodeKey, StringComparison.Ordinal);
                // Exactly the folder whose key matches the selected key ordinally is marked
                // selected, and only under an open account.
                items.Add(FromNode(folder, 1, false, folderSelected));
            }
        }

        return items;
    }

    /// <summary>
    /// Konten → Ordner (E-Mail, Termin, …) → Konversationen im geöffneten Ordner (3 Ebenen).
    /// </summary>
    public static ObservableCollection<InboxSidebarItem> Flatten(
        IReadOnlyList<InboxTreeNode> roots,
        IReadOnlyDictionary<string, bool> expandedByKey)
    {
        var items = new ObservableCollection<InboxSidebarItem>();
        foreach (var account in roots)
        {
            // In this three-level layout accounts default to open, while folders without a saved
            // flag open only when they have children.
            var accountOpen = expandedByKey.TryGetValue(account.Key, out var ao) ? ao : true;
            items.Add(FromNode(account, 0, accountOpen));
            if (!accountOpen)
            {
                continue;
            }

            foreach (var folder in account.Children)
            {
                var folderOpen = expandedByKey.TryGetValue(folder.Key, out var fo)
                    ? fo
                    : folder.ChildCount > 0;
                items.Add(FromNode(folder, 1, folderOpen));
                if (!folderOpen)
                {
                    continue;
                }

                foreach (var thread in folder.Children)
                {
                    // Thread rows sit at depth 2 and are never expanded, since nothing below them
                    // is emitted.
                    items.Add(FromNode(thread, 2, false));
                }
            }
        }

        return items;
    }

    /// <summary>
    /// Copies the node's own fields, and the caller supplies depth, expansion and selection. This
    /// lets the same node appear at different depths in the two layouts.
    /// </summary>
    private static InboxSidebarItem FromNode(
        InboxTreeNode node,
        int depth,
        bool isExpanded,
        bool isSelected = false) =>
        new()
        {
            Kind = node.Kind,
            Key = node.Key,
            Title = node.Title,
            Subtitle = node.Subtitle,
            AccountId = node.AccountId,
            FolderKey = node.FolderKey,
            ThreadId = node.ThreadId,
            Thread = node.Thread,
            Depth = depth,
            IsExpanded = isExpanded,
            ChildCount = node.ChildCount,
            UnreadCount = node.UnreadCount,
            IsSelected = isSelected,
        };
}
