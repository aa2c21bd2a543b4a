/*
 * Builds chat sidebar and chat list entries in code instead of templates. Each factory creates its
 * child controls once and hooks DataContextChanged, and the handler copies fields from the bound
 * item into those captured controls. A container can then be re-bound to another item just by
 * changing its DataContext.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DalroLia.Core.Teams;
namespace DalroLia.App.Views;
public sealed partial class TeamsChatPage : Page
{
    private static Border CreateSidebarGroupItem()
    {
        var chevron = new FontIcon();
        var title = new TextBlock();
        var count = new TextBlock();
        var root = new Border
        {
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { chevron, title, count }
            }
        };
        root.DataContextChanged += (sender, args) =>
        {
            // A context that is not a ChatSidebarItem, including null when unbound, returns early
            // and leaves the previous item's text showing.
            if (args.NewValue is not ChatSidebarItem item) return;
            chevron.Glyph = item.ChevronGlyph;
            title.Text = item.Title;
            count.Text = item.CountLabel;
        };
        return root;
    }
    private static StackPanel CreateSidebarChatItem()
    {
        var subtitle = new TextBlock();
        var snippet = new TextBlock();
        var title = new TextBlock();
        var time = new TextBlock();
        // Children stack vertically in this order, so the subtitle sits above the snippet, title
        // and time.
        var root = new StackPanel
        {
            Children = { subtitle, snippet, title, time }
        };
        root.DataContextChanged += (sender, args) =>
        {
            if (args.NewValue is not ChatSidebarItem item) return;
            subtitle.Text = item.Subtitle;
            snippet.Text = item.ChatSnippet;
            title.Text = item.Title;
            time.Text = item.ChatTimeLabel;
        };
        return root;
    }
    private static Grid CreateChatListItem()
    {
        var groupBadge = new Border();
        var snippet = new TextBlock();
        var kind = new TextBlock();
        var title = new TextBlock();
        var lastMessage = new TextBlock();
        var initials = new TextBlock();
        // No row or column is assigned here, so all six children share the grid's first cell.
        var root = new Grid
        {
            Children = { groupBadge, snippet, kind, title, lastMessage, initials }
        };
        root.DataContextChanged += (sender, args) =>
        {
            if (args.NewValue is not TeamsChatListItem item) return;
            kind.Text = item.ChatKindLabel;
            snippet.Text = item.Snippet;
            title.Text = item.Title;
            lastMessage.Text = item.LastMessageLabel;
            // Badge visibility and initials are derived by helpers from the kind label and title.
            groupBadge.Visibility = GroupVisibility(item.ChatKindLabel);
            initials.Text = Initials(item.Title);
        };
        return root;
    }
}
