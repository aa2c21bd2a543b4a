using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using DalroLia.App.Controls;
using DalroLia.Core.Email;
using WinRT.Interop;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;

namespace DalroLia.App.Views;

public sealed partial class InboxPage : Microsoft.UI.Xaml.Controls.Page
{
    /// <summary>
    /// Pairs each TeamFilter value with its German display label, seven entries in all.
    /// </summary>
    private static readonly (TeamFilter Filter, string Label)[] FilterChoices =
    [
        (TeamFilter.All, "Alle"),
        (TeamFilter.Unread, "Ungelesen"),
        (TeamFilter.Mine, "Mir zugewiesen"),
        (TeamFilter.Open, "Offen"),
        (TeamFilter.InProgress, "In Arbeit"),
        (TeamFilter.Done, "Erledigt"),
        (TeamFilter.Snoozed, "Zurückgestellt"),
    ];

    /// <summary>
    /// The message counts as expanded only when its Id equals _activeMessageId, so at most one
    /// message is expanded by this test.
    /// </summary>
    private bool IsExpanded(MessageViewModel m) => m.Id == _activeMessageId;
    /// <summary>
    /// This is the exact opposite of IsExpanded.
    /// </summary>
    private bool IsCollapsed(MessageViewModel m) => m.Id != _activeMessageId;

    // ---------- Server search ----------
    private static readonly Dictionary<Guid, bool> ServerHasMore = new();

    /// <summary>
    /// The handler is async void to fit the event signature, and it hands the work to the awaited
    /// dialog method.
    /// </summary>
    private async void FollowUp_Click(object sender, RoutedEventArgs e) => await RemindIfNoReplyWithDialogAsync();
    private async void ClearFollowUp_Click(object sender, RoutedEventArgs e) => await ClearFollowUpAsync();

    // ---------- Attachments ----------
    private sealed class AttachmentRow(
        ProgressRing ring, Button open, Button save, TextBlock size)
    {
        public TextBlock Size { get; } = size;

        /// <summary>
        /// While busy, the ring spins and shows, and the open and save buttons are disabled so they
        /// can't be clicked until SetBusy(false) runs.
        /// </summary>
        public void SetBusy(bool busy)
        {
            ring.IsActive = busy;
            ring.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            open.IsEnabled = !busy;
            save.IsEnabled = !busy;
        }
    }

    private sealed class MessageCardParts
    {
        public required Border Card { get; init; }
        public required StackPanel Body { get; init; }
        public required FontIcon Chevron { get; init; }
        public required TextBlock Preview { get; init; }
        /// <summary>
        /// Unlike the required parts, Viewer is null until it is assigned after construction.
        /// </summary>
        public HtmlEmailViewer? Viewer { get; set; }
    }

    /// <summary>
    /// Checks the _expandedMessages set, not _activeMessageId, so its answer can differ from
    /// IsExpanded.
    /// </summary>
    private bool IsMessageExpanded(MessageViewModel m) => _expandedMessages.Contains(m.Id);

    private sealed record PrintJob(string? Html, string InlineFolder, string Subject, bool AllowRemoteContent);
}
