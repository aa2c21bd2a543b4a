/*
 * Saves a chat attachment where the user picks: the attachment is first made available as a local
 * file, then a save dialog is shown and that file is copied over the chosen destination, and any
 * exception goes to ReportFailure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using DalroLia.App.Services;
using DalroLia.Core.Teams;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace DalroLia.App.Views;

public sealed partial class TeamsChatPage : Page
{
    private async Task SaveAttachmentAsync(TeamsAttachmentViewModel attachment)
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the picker and status calls
            // below need.
            string local = await _teams.EnsureAttachmentFileAsync(attachment.Id).ConfigureAwait(true);
            string ext = Path.GetExtension(attachment.FileName);
            // A name without an extension gets ".bin" so the picker has a file type to offer.
            if (string.IsNullOrEmpty(ext)) ext = ".bin";
            var picker = new FileSavePicker { SuggestedFileName = Path.GetFileNameWithoutExtension(attachment.FileName) };
            picker.FileTypeChoices.Add(Strings.Get("Teams_SaveFileType"), new List<string> { ext });
            // In a desktop app the picker must be tied to a window handle before it is shown.
            InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindowInstance));
            StorageFile? destination = await picker.PickSaveFileAsync();
            // Null means the dialog was cancelled, so nothing is copied or reported.
            if (destination is null) return;
            StorageFile source = await StorageFile.GetFileFromPathAsync(local);
            await source.CopyAndReplaceAsync(destination);
            ShowStatus(Strings.Format("Teams_AttachmentSaved", destination.Name));
        }
        catch (Exception ex) { ReportFailure("Teams_AttachmentFailed", ex); }
    }
}
