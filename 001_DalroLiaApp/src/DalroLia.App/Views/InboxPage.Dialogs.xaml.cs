/*
 * Provides the inbox page's dialogs and attachment actions: a delete confirmation, copying an
 * attachment into a picked file, opening an attachment, and date/time prompts for snoozing and for
 * a no-reply reminder. The two prompt methods build their picker controls in code. Each one
 * rejects a moment that is not in the future, then passes the moment to SnoozeSelectedAsync or
 * SetFollowUpAsync. Opening an attachment first gets a local path from EnsureLocalFileAsync, then
 * launches the file. If no app opens it, the app chooser is offered.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DalroLia.App.Services;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using Windows.Storage;
using Windows.System;
using WinRT.Interop;

namespace DalroLia.App.Views;

public sealed partial class InboxPage : Page
{
    // ------------------------------------------------------- Löschen

    private async Task<bool> ConfirmDeleteAsync(int count)
    {
        try
        {
            // Close is the default button, so pressing Enter cancels rather than deletes.
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = Strings.Get("Inbox_DeleteConfirmTitle"),
                Content = Strings.Format("Inbox_DeleteConfirmText", count),
                PrimaryButtonText = Strings.Get("Inbox_DeleteConfirmYes"),
                CloseButtonText = Strings.Get("Inbox_Cancel"),
                DefaultButton = ContentDialogButton.Close
            };
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
        catch (Exception ex)
        {
            // A dialog that fails to show counts as a refusal, so callers see the same false as
            // after Cancel.
            AppLog.Error("E-Mail", "Bestätigungsdialog konnte nicht angezeigt werden.", ex);
            return false;
        }
    }

    // ------------------------------------------------------- Anhänge

    private static async Task CopyToPickedFileAsync(string source, StorageFile target)
    {
        // A target with a file-system path is copied on a pool thread and overwritten. Otherwise
        // the StorageFile API copies the source into the picked item.
        if (!string.IsNullOrEmpty(target.Path))
        {
            await Task.Run(() => File.Copy(source, target.Path, overwrite: true)).ConfigureAwait(true);
            return;
        }

        var file = await StorageFile.GetFileFromPathAsync(source);
        await file.CopyAndReplaceAsync(target);
    }

    private async Task OpenAttachmentAsync(AttachmentViewModel attachment, AttachmentRow row)
    {
        var path = await EnsureLocalFileAsync(attachment, row).ConfigureAwait(true);
        // A null path ends the method here without any status message.
        if (path is null) return;

        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            var opened = await Launcher.LaunchFileAsync(file);
            if (!opened)
            {
                // Keine verknüpfte App: die Auswahl anbieten.
                var options = new LauncherOptions { DisplayApplicationPicker = true };
                try
                {
                    // Ties the chooser to this window's handle. A failure is ignored, so the
                    // launch with the chooser is still attempted.
                    InitializeWithWindow.Initialize(options, WindowHandle);
                }
                catch (Exception)
                {
                }
                opened = await Launcher.LaunchFileAsync(file, options);
            }

            if (opened)
                AppLog.Info("E-Mail", Strings.Format("Reading_AttachmentOpened", attachment.FileName));
            else
                ShowStatus(Strings.Format("Reading_AttachmentOpenFailed", attachment.FileName,
                    Strings.Get("Reading_AttachmentNoApp")), AppLogLevel.Warning, true);
        }
        catch (Exception ex)
        {
            AppLog.Error("E-Mail", "Anhang öffnen: " + attachment.FileName, ex);
            ShowStatus(Strings.Format("Reading_AttachmentOpenFailed", attachment.FileName, ex.Message),
                AppLogLevel.Error, false);
        }
    }

    // ------------------------------------------------------- Lesefenster: Aktionen

    private async Task SnoozeWithDialogAsync(IReadOnlyList<ThreadListItem>? targets = null)
    {
        var datePicker = new CalendarDatePicker
        {
            Header = "Datum",
            Date = DateTimeOffset.Now.AddHours(1)
        };
        // The time is preset to the start of the next hour. At 14:37, now plus one hour has hour
        // 15, giving 15:00. At 23:30 the date picker shows tomorrow and the time is 00:00.
        var timePicker = new TimePicker
        {
            Header = "Uhrzeit",
            ClockIdentifier = "24HourClock",
            MinuteIncrement = 5,
            Time = new TimeSpan(DateTime.Now.AddHours(1).Hour, 0, 0)
        };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(datePicker);
        panel.Children.Add(timePicker);

        var dialog = new ContentDialog
        {
            Title = "Wiedervorlage",
            Content = panel,
            PrimaryButtonText = "Zurückstellen",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        // Cancelling the dialog or leaving the date empty both stop here, with no message.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || datePicker.Date is not DateTimeOffset date)
            return;

        // The picked day's midnight plus the picked time is read as local time. For example, that
        // day plus 15:00 becomes 15:00 at the local offset.
        var until = new DateTimeOffset(DateTime.SpecifyKind(date.Date + timePicker.Time, DateTimeKind.Local));
        // A moment that has already passed is rejected before any snooze. For example, today at
        // 09:00 when it is now 10:00.
        if (until <= DateTimeOffset.Now)
        {
            ShowStatus("Der Zeitpunkt liegt in der Vergangenheit.", AppLogLevel.Warning, true);
            return;
        }

        await SnoozeSelectedAsync(until, targets).ConfigureAwait(true);
    }

    private async Task RemindIfNoReplyWithDialogAsync()
    {
        var datePicker = new CalendarDatePicker
        {
            Header = "Bis wann soll eine Antwort da sein?",
            Date = DateTimeOffset.Now.AddDays(1)
        };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(datePicker);
        panel.Children.Add(new TextBlock
        {
            Text = "Erinnerung um 18:00, wenn bis dahin keine Antwort in dieser Konversation liegt.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        });

        var dialog = new ContentDialog
        {
            Title = "Erinnere mich, wenn keine Antwort kommt",
            Content = panel,
            PrimaryButtonText = "Merken",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || datePicker.Date is not DateTimeOffset date)
            return;

        // The picked value is reduced to its day, and FollowUpOptions.EndOf supplies the reminder
        // moment from it. That moment is checked against now just like the snooze time.
        var at = new DateTimeOffset(FollowUpOptions.EndOf(date.Date));
        if (at <= DateTimeOffset.Now)
        {
            ShowStatus("Der Zeitpunkt liegt in der Vergangenheit.", AppLogLevel.Warning, true);
            return;
        }

        await SetFollowUpAsync(at).ConfigureAwait(true);
    }
}
