/*
 * Turns a tree of chat nodes (accounts, mail folders, chats) into a flat observable list of rows
 * for a WinUI sidebar, and picks a data template for each row. Flatten walks the roots depth
 * first, reads each node's expansion state from a key map, and skips the children of collapsed
 * rows. FromNode copies each node into a row together with its depth and expansion flag.
 * SameContentAs compares two rows field by field, and the template selector maps a row's Kind to
 * one of three templates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DalroLia.Core.Chat;

namespace DalroLia.App.Views;

/// <summary>Ein sichtbarer Tree-Eintrag für die WinUI-Sidebar.</summary>
public sealed class ChatSidebarItem : DalroLia.App.ViewModels.AccountTreeItem
    {
        public bool IsAccountHeader => IsAccount;

        public string AccountLabel => Title;

        public string BranchGlyph => ChevronGlyph;

        public ChatTreeNodeKind Kind { get; init; }

        public string Key { get; init; } = string.Empty;

        public string Title { get; init; } = string.Empty;

        public string Subtitle { get; init; } = string.Empty;

        public Guid? AccountId { get; init; }

        public Guid? ChatId { get; init; }

        public int Depth { get; init; }

        public bool IsExpanded { get; set; } = true;

        public int ChildCount { get; init; }

        public int UnreadCount { get; init; }

        public string ChatTimeLabel { get; init; } = string.Empty;

        public string ChatSnippet { get; init; } = string.Empty;

        public bool IsChat => Kind == ChatTreeNodeKind.Chat;

        public bool IsAccount => Kind == ChatTreeNodeKind.Account;

        public bool IsFolder => Kind == ChatTreeNodeKind.MailFolder;

        public string ChevronGlyph => IsExpanded ? "\uE70D" : "\uE76C";

        /// <summary>
        /// Example: an account with UnreadCount 3 shows "3 ungelesen"; with 0 unread and ChildCount
        /// 0 it shows "keine Chats"; with ChildCount 4 it shows "4 Chat(s)". A folder shows "leer"
        /// or its child count, and any other kind shows nothing.
        /// </summary>
        public string CountLabel =>
            Kind switch
            {
                ChatTreeNodeKind.Account => UnreadCount > 0 ? $"{UnreadCount} ungelesen" : ChildCount == 0 ? "keine Chats" : $"{ChildCount} Chat(s)",
                ChatTreeNodeKind.MailFolder => ChildCount == 0 ? "leer" : $"{ChildCount}",
                _ => string.Empty
            };

        /// <summary>
        /// Compares only the copied data fields, not the derived ones. IsExpanded is included, so
        /// toggling a row makes two otherwise equal rows differ. Passing null throws a
        /// NullReferenceException.
        /// </summary>
        public bool SameContentAs(ChatSidebarItem other) =>
            Kind == other.Kind &&
            Key == other.Key &&
            Title == other.Title &&
            Subtitle == other.Subtitle &&
            AccountId == other.AccountId &&
            ChatId == other.ChatId &&
            Depth == other.Depth &&
            IsExpanded == other.IsExpanded &&
            ChildCount == other.ChildCount &&
            UnreadCount == other.UnreadCount &&
            ChatTimeLabel == other.ChatTimeLabel &&
            ChatSnippet == other.ChatSnippet;

        public static ObservableCollection<ChatSidebarItem> Flatten(
            IReadOnlyList<ChatTreeNode> roots,
            IReadOnlyDictionary<string, bool> expandedByKey)
        {
            var list = new ObservableCollection<ChatSidebarItem>();
            foreach (var account in roots)
            {
                // An account with no stored key counts as expanded, and only a stored false
                // collapses it. A collapsed account still gets its own row, but its folders are
                // left out.
                var isAccountExpanded = !expandedByKey.TryGetValue(account.Key, out var accExp) || accExp;
                list.Add(FromNode(account, 0, isAccountExpanded));

                if (!isAccountExpanded)
                    continue;

                foreach (var folder in account.Children)
                {
                    // A stored value wins. Without one, a folder starts expanded only if it has
                    // children.
                    var isFolderExpanded = expandedByKey.TryGetValue(folder.Key, out var fExp)
                        ? fExp
                        : folder.ChildCount > 0;
                    list.Add(FromNode(folder, 1, isFolderExpanded));
                    if (!isFolderExpanded)
                        continue;

                    // Chats always sit at depth 2 and are never expanded. Any children a chat node
                    // has are not listed, so the list holds at most three levels.
                    foreach (var chat in folder.Children)
                        list.Add(FromNode(chat, 2, false));
                }
            }

            return list;
        }

        /// <summary>
        /// Depth comes from where the node sits in Flatten's walk, not from the node itself.
        /// </summary>
        private static ChatSidebarItem FromNode(ChatTreeNode node, int depth, bool isExpanded) =>
            new()
            {
                Kind = node.Kind,
                Key = node.Key,
                Title = node.Title,
                Subtitle = node.Subtitle,
                AccountId = node.AccountId,
                ChatId = node.ChatId,
                Depth = depth,
                IsExpanded = isExpanded,
                ChildCount = node.ChildCount,
                UnreadCount = node.UnreadCount,
                ChatTimeLabel = node.ChatTimeLabel,
                ChatSnippet = node.ChatSnippet
            };
    }

    /// <summary>Wählt pro Zeile die passende WinUI-DataTemplate (Account / Folder / Chat).</summary>
    public sealed class ChatSidebarTemplateSelector : DataTemplateSelector
    {
        public DataTemplate? AccountTemplate { get; set; }

        public DataTemplate? FolderTemplate { get; set; }

        public DataTemplate? ChatTemplate { get; set; }

        protected override DataTemplate? SelectTemplateCore(object item) =>
            Select(item);

        protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container) =>
            Select(item);

        private DataTemplate? Select(object? item)
        {
            // Null or foreign items fall back to ChatTemplate, as do kinds other than Account and
            // MailFolder. The result is null if the matching template property was never set.
            if (item is not ChatSidebarItem sidebarItem)
                return ChatTemplate;

            return sidebarItem.Kind switch
            {
                ChatTreeNodeKind.Account => AccountTemplate,
                ChatTreeNodeKind.MailFolder => FolderTemplate,
                _ => ChatTemplate
            };
        }
    }
