/*
 * Lists cached mail attachments, filtered by the search box, and offers per-row preview, open and
 * save actions. ReloadAsync queries AttachmentCatalog through a fresh database context and
 * rebuilds the list panel in code. Each row's buttons route through EnsurePathAsync, which yields
 * a local file path either from the cached row or by asking the inbox service to materialize the
 * attachment. Previews show images directly and PDFs through a WebView2 mapped onto the
 * attachment's folder. Failures are surfaced in StatusText rather than thrown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DalroLia.App.Services;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;

namespace DalroLia.App.Views;

public sealed partial class AttachmentOverviewPage : Page
{
    private readonly IEmailInboxService _inbox;
    /// <summary>
    /// Factory rather than a single context, so each reload creates and disposes its own context.
    /// </summary>
    private readonly Func<VelrorixDbContext> _db;
    /// <summary>
    /// Token source of the most recent search-triggered reload; replaced on every keystroke.
    /// </summary>
    private CancellationTokenSource? _search;

    public AttachmentOverviewPage()
    {
        InitializeComponent();
        _inbox = App.Services.GetRequiredService<IEmailInboxService>();
        _db = App.Services.GetRequiredService<Func<VelrorixDbContext>>();
        // The initial load runs with the default token, so typing cannot cancel it.
        Loaded += async (_, _) => await ReloadAsync().ConfigureAwait(true);
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to the inbox page when the page was reached without navigation history.
        if (Frame.CanGoBack)
            Frame.GoBack();
        else
            Frame.Navigate(typeof(InboxPage));
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Cancels the previous reload so only the newest search text ends up populating the list.
        _search?.Cancel();
        var cts = new CancellationTokenSource();
        _search = cts;
        // Fire-and-forget; ReloadAsync catches its own exceptions, so nothing escapes unobserved.
        _ = ReloadAsync(cts.Token);
    }

    private async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await using var db = _db();
            var rows = await AttachmentCatalog.ListAsync(db, SearchBox.Text, cancellationToken).ConfigureAwait(true);
            // A newer keystroke may have cancelled this token after the query finished; returning
            // here keeps stale results from overwriting the newer list.
            if (cancellationToken.IsCancellationRequested)
                return;
            ListPanel.Children.Clear();
            StatusText.Text = rows.Count == 0 ? "Keine Anhänge im lokalen Cache." : $"{rows.Count} Anhänge";
            foreach (var row in rows)
                ListPanel.Children.Add(BuildRow(row));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            AppLog.Error("E-Mail", "Anhangsliste", ex);
        }
    }

    /// <summary>
    /// The name block stays in the default column 0, the star column, so it takes the leftover
    /// width while the three buttons size to their icons.
    /// </summary>
    private UIElement BuildRow(CachedAttachmentRow row)
    {
        var grid = new Grid { ColumnSpacing = 8, Padding = new Thickness(4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var nameBlock = new TextBlock
        {
            Text = $"{row.FileName} · {row.Subject}",
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2,
            VerticalAlignment = VerticalAlignment.Center
        };

        var previewBtn = SmallButton("\uE7B5", "Attach_Preview",
            async (_, _) => await PreviewAsync(row).ConfigureAwait(true));
        var openBtn = SmallButton("\uE8E5", "Attach_Open",
            async (_, _) => await OpenAsync(row).ConfigureAwait(true));
        var saveBtn = SmallButton("\uE74E", "Attach_Save",
            async (_, _) => await SaveAsync(row).ConfigureAwait(true));

        // Only images and PDFs have a preview path in PreviewAsync, so other kinds get a disabled
        // button.
        if (row.Kind is not (AttachmentKind.Image or AttachmentKind.Pdf))
            previewBtn.IsEnabled = false;

        Grid.SetColumn(previewBtn, 1);
        Grid.SetColumn(openBtn, 2);
        Grid.SetColumn(saveBtn, 3);
        grid.Children.Add(nameBlock);
        grid.Children.Add(previewBtn);
        grid.Children.Add(openBtn);
        grid.Children.Add(saveBtn);
        return grid;
    }

    private static Button SmallButton(string glyph, string key, RoutedEventHandler click)
    {
        var button = new Button { Padding = new Thickness(8, 6, 8, 6), MinWidth = 36 };
        button.Content = new FontIcon
        {
            Glyph = glyph,
            FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SymbolThemeFontFamily"],
            FontSize = 14
        };
        // Loc.Apply receives the key for this button; the glyph alone carries no text.
        Loc.Apply(button, key);
        button.Click += click;
        return button;
    }

    private async Task<string?> EnsurePathAsync(CachedAttachmentRow row)
    {
        // A cached path is reused only if the file still exists on disk; otherwise the inbox
        // service is asked to produce it.
        if (!string.IsNullOrWhiteSpace(row.LocalPath) && File.Exists(row.LocalPath))
            return row.LocalPath;
        try
        {
            // Run on the thread pool so the service call does not block the UI thread;
            // ConfigureAwait(true) returns here to touch StatusText.
            var detail = await Task.Run(() => _inbox.EnsureAttachmentFileAsync(row.AttachmentId)).ConfigureAwait(true);
            return detail.LocalPath;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            // Null tells every caller to stop silently, since the error is already shown.
            return null;
        }
    }

    private async Task PreviewAsync(CachedAttachmentRow row)
    {
        var path = await EnsurePathAsync(row).ConfigureAwait(true);
        if (path is null)
            return;

        PreviewHint.Visibility = Visibility.Collapsed;
        if (row.Kind == AttachmentKind.Image)
        {
            PreviewWeb.Visibility = Visibility.Collapsed;
            PreviewImage.Visibility = Visibility.Visible;
            // The path is absolute, so new Uri(path) yields a file URI the bitmap can load.
            PreviewImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path));
            return;
        }

        if (row.Kind != AttachmentKind.Pdf)
            return;

        PreviewImage.Visibility = Visibility.Collapsed;
        PreviewWeb.Visibility = Visibility.Visible;
        try
        {
            var env = await WebView2Environments.GetEmailAsync().ConfigureAwait(true);
            await WebView2Environments.EnsureAsync(PreviewWeb, env).ConfigureAwait(true);
            var core = PreviewWeb.CoreWebView2;
            WebView2Environments.KeepDocumentLight(core!);
            var folder = Path.GetDirectoryName(path)!;
            // Serves the attachment's folder under a virtual HTTPS host, with Deny as the access
            // kind for requests from other origins.
            core!.SetVirtualHostNameToFolderMapping(
                "attachments.velrorix.localhost",
                folder,
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Deny);
            // Escaping makes the file name a valid URL segment, e.g. "Rechnung 1.pdf" becomes
            // "Rechnung%201.pdf".
            var name = Uri.EscapeDataString(Path.GetFileName(path));
            core.Navigate($"https://attachments.velrorix.localhost/{name}");
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            AppLog.Error("E-Mail", "PDF-Vorschau", ex);
        }
    }

    private async Task OpenAsync(CachedAttachmentRow row)
    {
        var path = await EnsurePathAsync(row).ConfigureAwait(true);
        if (path is null)
            return;
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            await Windows.System.Launcher.LaunchFileAsync(file);
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private async Task SaveAsync(CachedAttachmentRow row)
    {
        try
        {
            // "anhang.bin" is the fallback name passed to the sanitizer; a name without an
            // extension still gets ".bin" below so the picker has a file type.
            var suggested = MailAttachments.SanitizeFileName(row.FileName, "anhang.bin");
            var ext = Path.GetExtension(suggested);
            if (string.IsNullOrEmpty(ext))
                ext = ".bin";
            var picker = new Windows.Storage.Pickers.FileSavePicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Downloads,
                SuggestedFileName = Path.GetFileNameWithoutExtension(suggested)
            };
            picker.FileTypeChoices.Add(ext, new List<string> { ext });
            // In a desktop WinUI app the picker must be tied to the main window handle before it
            // can be shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker,
                WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindowInstance!));
            // The target is chosen before the source is resolved, so cancelling the dialog never
            // triggers fetching the attachment.
            var target = await picker.PickSaveFileAsync();
            if (target is null)
                return;
            var source = await EnsurePathAsync(row).ConfigureAwait(true);
            if (source is null)
                return;
            // The whole attachment is read into memory and written in one call.
            var bytes = await File.ReadAllBytesAsync(source).ConfigureAwait(true);
            await Windows.Storage.FileIO.WriteBytesAsync(target, bytes);
            StatusText.Text = $"Gespeichert: {target.Path}";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }
}
