/*
 * Code-behind for the chat page. On navigation it initializes app services, shows locally stored
 * chats, opens a setup panel if Teams auth needs setup, refreshes the session, starts auto-connect
 * when signed out, and syncs cloud chats once signed in. After each step that can change shared
 * AppServices state, RefreshFromState redraws the chrome, sidebar and messages. Click and
 * selection handlers call TeamsChat or TeamsAuth and then redraw.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using DalroLia.App.Controls;
using DalroLia.App.Services;
using DalroLia.App.ViewModels;

namespace DalroLia.App.Views;

public sealed partial class TeamsChatPage : Page
{
    public TeamsChatPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Initialization errors are logged, not rethrown, so the page still loads local chats.
        try
        {
            await AppServices.App.InitializeAsync();
        }
        catch (Exception ex)
        {
            AppServices.App.Session.LogError(ex.Message);
        }

        // Local chats are drawn before any network work.
        await AppServices.TeamsChat.LoadLocalAsync();
        RefreshFromState();

        if (AppServices.TeamsAuth.SetupRequired)
        {
            // Uses a default title when the auth snapshot has no Issue.
            SetupPanel.Title = AppServices.TeamsAuth.Snapshot().Issue ?? "Cloud Teams chat setup required";
            SetupPanel.Show();
        }

        await AppServices.TeamsChat.RefreshSessionAsync();
        RefreshFromState();
        // StartAutoConnect is not awaited, so the check below reads whatever auth state exists
        // once it returns.
        if (!AppServices.TeamsAuth.IsAuthenticated)
        {
            AppServices.TeamsAuth.StartAutoConnect();
        }

        // Cloud sync runs only when signed in and no sync has yet completed.
        if (AppServices.TeamsAuth.IsAuthenticated && !AppServices.TeamsChat.CloudSynced)
        {
            await AppServices.TeamsChat.SyncChatsAsync();
            RefreshFromState();
        }
    }

    private void RefreshFromState()
    {
        // Chrome errors are logged so the sidebar and messages still render.
        try
        {
            ChatWorkspaceUi.RefreshChrome(this);
        }
        catch (Exception ex)
        {
            AppServices.App.Session.LogError(ex.Message);
        }
        RenderSidebar();
        RenderMessages();
    }

    private async void NewChat_Click(object sender, RoutedEventArgs e)
    {
        await CreateNewChatAsync();
        ChatWorkspaceUi.UpdateActions(this);
    }

    private async void Sync_Click(object sender, RoutedEventArgs e)
    {
        await AppServices.TeamsChat.SyncChatsAsync();
        RefreshFromState();
    }

    private async void Authorize_Click(object sender, RoutedEventArgs e)
    {
        await AppServices.TeamsAuth.StartInteractiveAuthorizeAsync();
        RefreshFromState();
    }

    private void CancelAuthorize_Click(object sender, RoutedEventArgs e)
    {
        AppServices.TeamsAuth.CancelOurselfInterrupt();
        RefreshFromState();
    }

    private async void SetupSettings_Click(object sender, RoutedEventArgs e)
    {
        AppNav.NavigateToSettings();
        await Task.CompletedTask;
    }

    private async void ChatList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early while ChatWorkspaceUi is already handling a navigate or selection change,
        // or when the selection is cleared or not a ChatSidebarItem.
        if (ChatWorkspaceUi.IsHandlingRosterNavigate(this)
            || ChatWorkspaceUi.IsHandlingSelectionChanged(this)
            || ChatList.SelectedItem is not ChatSidebarItem item)
        {
            return;
        }

        await ChatWorkspaceUi.SelectAndOpenListItemAsync(this, item);
    }

    private async void AccountTreeList_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Account header rows and rows without a chat are ignored.
        if (ChatWorkspaceUi.IsHandlingNavigate(this)
            || e.ClickedItem is not AccountTreeItem branch
            || branch.IsAccountHeader
            || branch.Chat is not { } chat)
        {
            return;
        }

        await AppServices.TeamsChat.SelectChatAsync(chat.Id);
        RefreshFromState();
    }

    private async void AccountTreeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ChatWorkspaceUi.IsHandlingNavigate(this))
        {
            return;
        }

        if (AccountTreeList.SelectedItem is AccountTreeItem branch && branch.Chat is { } chat)
        {
            await AppServices.TeamsChat.SelectChatAsync(chat.Id);
            RefreshFromState();
        }
    }

    private void RenderSidebar()
    {
        AccountTreeList.Visibility = ChatWorkspaceUi.ChatListVisibility();
        AccountTreeList.ItemsSource = AppServices.TeamsChat.FilteredAccountBranches();
        AccountTreeList.SelectionMode = ListViewSelectionMode.Single;
    }

    private void RenderMessages()
    {
        var session = AppServices.App.Session;
        // Outside the Chat module the existing message children are left untouched.
        if (session.ActiveModule != DalroLiaModule.Chat)
        {
            return;
        }

        var vm = AppServices.TeamsChat;
        var selected = vm.SelectedId;
        var visuals = ChatVisualsFactory.Build(vm.Snapshot(), selected);

        // Rebuilds in order: suggestion dock first, then message visuals, then scroll to the end.
        MessageStack.Children.Clear();
        MessageStack.Children.Add(ChatWorkspaceUi.BuildGameplaySuggestDock(this));
        ChatWorkspaceUi.AppendMessageVisuals(this, visuals, selected);
        ChatWorkspaceUi.ScrollToEnd(this);
        // Shown only with a selected chat and at least one visual; a null SelectedId or zero
        // visuals collapses it. The assignment below runs only when the value changes.
        var loadOlderVisibility = selected != null && visuals.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (LoadOlderButton.Visibility != loadOlderVisibility)
        {
            LoadOlderButton.Visibility = loadOlderVisibility;
        }
    }
}
