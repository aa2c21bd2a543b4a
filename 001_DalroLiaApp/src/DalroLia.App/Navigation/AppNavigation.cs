/*
 * Static holders let one page leave a request or selection that another page picks up after
 * navigation. GoTo forwards a tag to the main window. The Consume and Take methods return the
 * stored value and clear it, so each request is acted on at most once. InboxShellState keeps the
 * current inbox account and folder and raises FolderChanged whenever SelectFolder or
 * ClearSelection changes them. MailboxesChanged is raised only when NotifyMailboxesChanged is
 * called.
 */
using System;

namespace DalroLia.App.Navigation;

public static class AppNavigation
{
    public static void GoTo(string tag)
    {
        // Does nothing when the main window instance is not a MainWindow, including when it is
        // null.
        if (App.MainWindowInstance is MainWindow window)
        {
            window.NavigateTo(tag);
        }
    }

    public static void GoToSettings() => GoTo("settings");

    public static void GoToInbox() => GoTo("inbox");
}

public static class TeamsChatNavigation
{
    public static Guid? RequestedChatId { get; set; }

    public static Guid? Consume()
    {
        var value = RequestedChatId;
        RequestedChatId = null;
        return value;
    }
}

public static class InboxShellState
{
    public static readonly Guid AllAccounts = Guid.Empty;

    public static Guid? AccountId { get; private set; }

    public static string? FolderKey { get; private set; }

    public static string FolderTitle { get; private set; } = "Posteingang";

    public static string AccountLabel { get; private set; } = string.Empty;

    public static event EventHandler? FolderChanged;

    public static event EventHandler? MailboxesChanged;

    public static void SelectFolder(Guid accountId, string folderKey, string folderTitle, string accountLabel)
    {
        AccountId = accountId;
        FolderKey = folderKey;
        // A blank title falls back to the folder key's display title. The event fires only after
        // every field is set, so handlers read a consistent selection.
        FolderTitle = string.IsNullOrWhiteSpace(folderTitle)
            ? DalroLia.Core.Email.InboxFolderPlacement.DisplayTitle(folderKey)
            : folderTitle;
        AccountLabel = accountLabel ?? string.Empty;
        FolderChanged?.Invoke(null, EventArgs.Empty);
    }

    public static void NotifyMailboxesChanged() => MailboxesChanged?.Invoke(null, EventArgs.Empty);

    private static (Guid AccountId, Guid ThreadId)? _pendingThread;

    public static void RequestOpenThread(Guid accountId, Guid threadId) =>
        _pendingThread = (accountId, threadId);

    public static Guid? TakePendingThread(Guid accountId)
    {
        // A request for another account stays pending: after RequestOpenThread(A, T),
        // TakePendingThread(B) returns null and keeps the request, and then TakePendingThread(A)
        // returns T and clears it.
        if (_pendingThread is not { } value || value.AccountId != accountId)
        {
            return null;
        }

        _pendingThread = null;
        return value.ThreadId;
    }

    private static DalroLia.Core.Email.TeamFilter? _requestedFilter;

    public static void RequestTeamFilter(DalroLia.Core.Email.TeamFilter filter) =>
        _requestedFilter = filter;

    public static DalroLia.Core.Email.TeamFilter? TakeTeamFilter()
    {
        var value = _requestedFilter;
        _requestedFilter = null;
        return value;
    }

    public static void ClearSelection()
    {
        AccountId = null;
        FolderKey = null;
        // Restores the same defaults the properties start with.
        FolderTitle = "Posteingang";
        AccountLabel = string.Empty;
        FolderChanged?.Invoke(null, EventArgs.Empty);
    }
}

public static class SettingsFocus
{
    public static string? Section { get; set; }

    public static string? Take()
    {
        var value = Section;
        Section = null;
        return value;
    }
}
