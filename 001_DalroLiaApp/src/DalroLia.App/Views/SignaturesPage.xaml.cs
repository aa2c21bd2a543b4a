/*
 * Edits email signatures: one global signature in a fixed editor and one per account in editor
 * rows built at runtime. Each navigation to the page reloads the global HTML and rebuilds the
 * account rows. Every row's Save and Clear buttons carry a shared tag object holding the account
 * id and that row's editor, so one pair of click handlers serves all rows. Saving reads the
 * editor's HTML and stores it, while clearing stores null and then empties the editor. Errors
 * during loading, saving or clearing are caught and shown in the status text.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using DalroLia.App.Controls;
using DalroLia.App.Navigation;
using DalroLia.App.Services;
using DalroLia.Core.Email;

namespace DalroLia.App.Views;

public sealed partial class SignaturesPage : Page
{
    private readonly IEmailAccountService _accounts;
    private readonly IEmailSignatureService _signatures;

    public SignaturesPage()
    {
        InitializeComponent();
        // GetRequiredService throws when a service is not registered, so the page cannot be built
        // without both services.
        _accounts = App.Services.GetRequiredService<IEmailAccountService>();
        _signatures = App.Services.GetRequiredService<IEmailSignatureService>();

        // Apply localized strings.
        BackButton.Content = Strings.Get("Signature_Back");
        TitleText.Text = Strings.Get("Signature_Title");
        IntroText.Text = Strings.Get("Signature_Intro");
        GlobalHeading.Text = Strings.Get("Signature_Global");
        GlobalSignatureEditor.Header = Strings.Get("Signature_GlobalHeader");
        GlobalSignatureEditor.Placeholder = Strings.Get("Signature_Placeholder");
        SaveGlobalButton.Content = Strings.Get("Signature_SaveGlobal");
        ClearGlobalButton.Content = Strings.Get("Signature_ClearGlobal");
        AccountHeading.Text = Strings.Get("Signature_PerAccount");
        AccountHint.Text = Strings.Get("Signature_PerAccountHint");
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The task is discarded rather than awaited, which is safe because ReloadSignaturesAsync
        // catches its own exceptions. The reload runs on every navigation to the page, so the
        // editors always show stored values.
        _ = ReloadSignaturesAsync();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // With no back history, the Back button goes to settings instead of doing nothing.
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
        }
        else
        {
            AppNavigation.GoToSettings();
        }
    }

    /// <summary>
    /// The status text is only written on failure, so a message from an earlier save stays visible
    /// after a reload.
    /// </summary>
    private async Task ReloadSignaturesAsync()
    {
        try
        {
            // Global editor
            var globalHtml = await _signatures.GetGlobalAsync();
            GlobalSignatureEditor.LoadDocument(globalHtml);

            // Per-account editors
            AccountSignaturesPanel.Children.Clear();
            var accounts = await _accounts.ListEmailAccountsAsync();
            // With no accounts, the panel gets a single hint text instead of editor rows, and the
            // method returns early.
            if (accounts.Count == 0)
            {
                AccountSignaturesPanel.Children.Add(new TextBlock
                {
                    Text = Strings.Get("Signature_NoAccounts"),
                    FontSize = 12,
                    Foreground = (Brush)Application.Current.Resources["NavyMidBrush"],
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }

            // Rows are built one at a time, each waiting for its own signature fetch, so they
            // appear in the order the account list returns. If a fetch throws, the rows already
            // added stay in the panel.
            foreach (var account in accounts)
            {
                var row = await BuildAccountSignatureRowAsync(account);
                AccountSignaturesPanel.Children.Add(row);
            }
        }
        catch (Exception ex)
        {
            SignatureStatusText.Text = Strings.Format("Signature_Error", ex.Message);
        }
    }

    /// <summary>
    /// Builds one account's row: an image-free editor loaded with the stored HTML, a Save and a
    /// Clear button, all wrapped in a bordered panel.
    /// </summary>
    private async Task<Border> BuildAccountSignatureRowAsync(DalroLia.Core.Entities.Account account)
    {
        var sigHtml = await _signatures.GetAccountAsync(account.Id);

        var editor = new RichTextEditor
        {
            Header = $"{account.DisplayName} · {account.AddressOrId}",
            Placeholder = Strings.Get("Signature_Placeholder"),
            AllowImages = false,
            EditorHeight = 140d
        };
        editor.LoadDocument(sigHtml);

        // Both buttons get the same tag instance, so Save and Clear always act on the same account
        // and editor.
        var tag = new SignatureEditTag { AccountId = account.Id, Editor = editor };

        var saveButton = new Button
        {
            Content = Strings.Get("Signature_Save"),
            Tag = tag,
            Padding = new Thickness(12, 6, 12, 6),
            Style = (Style)Application.Current.Resources["CoralButtonStyle"]
        };
        // Rows are rebuilt on each reload, and the old buttons are dropped along with their
        // handlers when the panel is cleared.
        saveButton.Click += SaveAccountSignature_Click;

        var clearButton = new Button
        {
            Content = Strings.Get("Signature_ClearAccount"),
            Tag = tag,
            Padding = new Thickness(12, 6, 12, 6)
        };
        clearButton.Click += ClearAccountSignature_Click;

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(saveButton);
        buttons.Children.Add(clearButton);

        var outer = new StackPanel { Spacing = 8 };
        outer.Children.Add(editor);
        outer.Children.Add(buttons);

        return new Border
        {
            Background = (Brush)Application.Current.Resources["MistBrush"],
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(2),
            Child = outer
        };
    }

    private async void SaveGlobalSignature_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var html = await GlobalSignatureEditor.ReadDocumentAsync();
            await _signatures.SetGlobalAsync(html);
            SignatureStatusText.Text = Strings.Get("Signature_SavedGlobal");
        }
        catch (Exception ex)
        {
            SignatureStatusText.Text = Strings.Format("Signature_Error", ex.Message);
        }
    }

    private async void ClearGlobalSignature_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The stored value is cleared before the editor. If the store call throws, the editor
            // keeps its text and only the error is shown.
            await _signatures.SetGlobalAsync(null);
            GlobalSignatureEditor.LoadDocument(null);
            SignatureStatusText.Text = Strings.Get("Signature_ClearedGlobal");
        }
        catch (Exception ex)
        {
            SignatureStatusText.Text = Strings.Format("Signature_Error", ex.Message);
        }
    }

    private async void SaveAccountSignature_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from anything other than a button carrying a SignatureEditTag are ignored.
        if (sender is not Button button || button.Tag is not SignatureEditTag tag)
        {
            return;
        }

        try
        {
            var html = await tag.Editor.ReadDocumentAsync();
            await _signatures.SetAccountAsync(tag.AccountId, html);
            SignatureStatusText.Text = Strings.Get("Signature_SavedAccount");
        }
        catch (Exception ex)
        {
            SignatureStatusText.Text = Strings.Format("Signature_Error", ex.Message);
        }
    }

    private async void ClearAccountSignature_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SignatureEditTag tag })
        {
            return;
        }

        try
        {
            await _signatures.SetAccountAsync(tag.AccountId, null);
            // This runs only after the stored signature was set to null, so the editor matches the
            // store.
            tag.Editor.LoadDocument(null);
            SignatureStatusText.Text = Strings.Get("Signature_ClearedAccount");
        }
        catch (Exception ex)
        {
            SignatureStatusText.Text = Strings.Format("Signature_Error", ex.Message);
        }
    }

    /// <summary>
    /// Links a dynamically created button to the account id and editor it acts on. Both members are
    /// required, so every tag has both set.
    /// </summary>
    private sealed class SignatureEditTag
    {
        public required Guid AccountId { get; init; }
        public required RichTextEditor Editor { get; init; }
    }
}
