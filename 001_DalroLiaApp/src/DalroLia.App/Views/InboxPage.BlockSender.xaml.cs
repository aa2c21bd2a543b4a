/*
 * Adds to the inbox page a toggle that blocks or unblocks the sender of a thread's newest incoming
 * message through the blocked-sender service, then signals the shell that mailboxes changed and
 * reloads the selected folder.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using DalroLia.App.Navigation;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;

namespace DalroLia.App.Views;

public sealed partial class InboxPage : Page
{
    /// <summary>
    /// Blockiert den Absender der letzten eingegangenen Mail eines Themas oder lässt ihn wieder zu,
    /// wenn er schon blockiert ist. Auf dem Server bleibt dabei alles liegen.
    /// </summary>
    private async Task ToggleBlockSenderAsync(Guid threadId)
    {
        try
        {
            // Reuses the detail already shown when it is the same thread; otherwise loads it off
            // the UI thread, and ConfigureAwait(true) brings the later status and reload calls
            // back to the page's context.
            var detail = _detail?.Id == threadId
                ? _detail
                : await Task.Run(() => _inbox.GetThreadAsync(threadId)).ConfigureAwait(true);
            // Prefers the last incoming message and falls back to the last message of any
            // direction; a null detail leaves msg null.
            var msg = detail?.Messages.LastOrDefault(m => m.Direction == MessageDirection.In)
                ?? detail?.Messages.LastOrDefault();
            if (msg is null || string.IsNullOrWhiteSpace(msg.FromAddress))
            {
                ShowStatus("Kein Absender zum Blockieren.", AppLogLevel.Warning, true);
                return;
            }

            var blocked = App.Services.GetRequiredService<IBlockedSenderService>();
            // The current blocked state decides the direction of the toggle, so calling twice
            // restores the original state.
            if (await blocked.IsBlockedAsync(msg.FromAddress).ConfigureAwait(true))
            {
                await blocked.UnblockAsync(msg.FromAddress).ConfigureAwait(true);
                ShowStatus(BlockedSenderService.Canonical(msg.FromAddress) + " ist wieder zugelassen. Auf dem Server bleibt alles liegen.", AppLogLevel.Info, true);
            }
            else
            {
                await blocked.BlockAsync(msg.FromAddress, msg.FromDisplay).ConfigureAwait(true);
                ShowStatus(BlockedSenderService.Canonical(msg.FromAddress) + " blockiert. Die Mail bleibt auf dem Server und liegt lokal unter Blockiert.", AppLogLevel.Info, true);
            }

            // Runs only after a successful block or unblock, since the early return above skips
            // it.
            InboxShellState.NotifyMailboxesChanged();
            await LoadSelectedFolderAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Any failure, including loading the thread, ends as an error status instead of
            // escaping the async method.
            ShowStatus("Blockieren fehlgeschlagen: " + ex.Message, AppLogLevel.Error, true);
        }
    }
}
