/*
 * Shows a contact form as a modal dialog and sends what the user enters there. It first loads the
 * user's e-mail accounts, then rebuilds a draft through ContactRequestBuilder after every edit;
 * that draft drives both the preview text and whether the send button is enabled. On send, the
 * message goes out through the chosen account's send service, or through a mailto link when no
 * account could be loaded. A static timestamp, shared by every opening of the dialog, allows at
 * most one send per minute.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DalroLia.App.Services;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using DalroLia.Core.Support;

namespace DalroLia.App.Views;

public static class ContactDialog
{
    /// <summary>
    /// Starting at MinValue means the first send is never throttled.
    /// </summary>
    static DateTimeOffset _lastSent = DateTimeOffset.MinValue;

    public static async Task ShowAsync(XamlRoot root)
    {
        var accounts = new List<Account>();
        // If the accounts cannot be listed, the error is logged and the list stays empty, which
        // switches sending to the mailto path.
        try { accounts.AddRange(await App.Services.GetRequiredService<IEmailAccountService>().ListEmailAccountsAsync()); }
        catch (Exception ex) { AppLog.Error("E-Mail", "Konten für das Kontaktformular nicht geladen", ex); }
        var nameBox = new TextBox();
        // Prefilled with the first account's address, or left empty when there are no accounts.
        var replyBox = new TextBox { Text = accounts.FirstOrDefault()?.AddressOrId ?? string.Empty };
        var topic = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        topic.Items.Add(Strings.Get("Contact_TopicQuestion"));
        topic.Items.Add(Strings.Get("Contact_TopicProblem"));
        topic.Items.Add(Strings.Get("Contact_TopicWish"));
        topic.SelectedIndex = 0;
        var from = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (Account account in accounts) from.Items.Add(account);
        from.DisplayMemberPath = nameof(Account.AddressOrId);
        // This box is added to the layout only when there is more than one account, but it is
        // always filled so that SelectedItem works at send time.
        if (from.Items.Count > 0) from.SelectedIndex = 0;
        var subject = new TextBox();
        var message = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120 };
        var diagnosis = new CheckBox { Content = Strings.Get("Contact_Diagnosis"), IsChecked = false };
        var preview = new TextBlock { TextWrapping = TextWrapping.Wrap, Style = (Style)Application.Current.Resources["CaptionStyle"] };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["NavyMidBrush"] };
        // The send button starts disabled, and Refresh decides when to enable it.
        var dialog = new ContentDialog { Title = Strings.Get("Help_Contact"), XamlRoot = root, PrimaryButtonText = Strings.Get("Contact_Send"), CloseButtonText = Strings.Get("Help_Close"), DefaultButton = ContentDialogButton.Close, IsPrimaryButtonEnabled = false };
        void Refresh()
        {
            ContactDraft draft = Current(nameBox, replyBox, topic, subject, message, diagnosis);
            // Example: after a send at 10:00:30, an edit at 10:01:10 sees a 40-second gap, so the
            // button stays disabled. The check runs only on edits, so the button does not enable
            // itself when the minute passes.
            dialog.IsPrimaryButtonEnabled = draft.IsValid && DateTimeOffset.Now - _lastSent >= TimeSpan.FromMinutes(1);
            preview.Text = draft.IsValid ? Strings.Format("Contact_Preview", draft.Recipient, draft.Subject, draft.Body) : Strings.Get("Contact_PreviewEmpty");
        }
        nameBox.TextChanged += (_, _) => Refresh(); replyBox.TextChanged += (_, _) => Refresh(); subject.TextChanged += (_, _) => Refresh(); message.TextChanged += (_, _) => Refresh(); diagnosis.Checked += (_, _) => Refresh(); diagnosis.Unchecked += (_, _) => Refresh(); topic.SelectionChanged += (_, _) => Refresh(); Refresh();
        var panel = new StackPanel { Spacing = 8, Width = 460 };
        panel.Children.Add(Label("Contact_Name", nameBox)); panel.Children.Add(Label("Contact_ReplyTo", replyBox));
        if (accounts.Count > 1) panel.Children.Add(Label("Contact_From", from));
        panel.Children.Add(Label("Contact_Topic", topic)); panel.Children.Add(Label("Contact_Subject", subject)); panel.Children.Add(Label("Contact_Message", message));
        panel.Children.Add(diagnosis); panel.Children.Add(new TextBlock { Text = Strings.Get("Contact_PreviewTitle"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(preview); panel.Children.Add(status);
        dialog.Content = panel;
        // The deferral holds the dialog open until this async handler finishes, and the finally
        // block completes it on every path, including the early returns.
        dialog.PrimaryButtonClick += async (_, args) => { var deferral = args.GetDeferral(); try
        {
            // Checked again here because the button state may be stale, since it is set only at
            // the last edit.
            if (DateTimeOffset.Now - _lastSent < TimeSpan.FromMinutes(1)) { args.Cancel = true; status.Text = Strings.Get("Contact_RateLimit"); return; }
            ContactDraft draft = Current(nameBox, replyBox, topic, subject, message, diagnosis);
            if (!draft.IsValid) { args.Cancel = true; status.Text = Strings.Get("Contact_PreviewEmpty"); return; }
            // This path opens the default mail handler and returns early, so the form fields are
            // not cleared.
            if (accounts.Count == 0) { await Windows.System.Launcher.LaunchUriAsync(ContactRequestBuilder.Mailto(draft)); _lastSent = DateTimeOffset.Now; status.Text = Strings.Get("Contact_Thanks"); return; }
            else
            {
                // Falls back to the first account if nothing is selected.
                Account account = from.SelectedItem as Account ?? accounts[0];
                await App.Services.GetRequiredService<IEmailSendService>().SendAsync(new ComposeMessageRequest { AccountId = account.Id, To = draft.Recipient, Subject = draft.Subject, BodyText = draft.Body, AutoSubmitted = false });
            }
            // Name and reply address are kept for another message. Clearing the fields raises
            // TextChanged, and the Refresh it triggers disables the button because of the new
            // timestamp. Cancel stays false, so the dialog closes.
            _lastSent = DateTimeOffset.Now; status.Text = Strings.Get("Contact_Thanks"); message.Text = string.Empty; subject.Text = string.Empty; diagnosis.IsChecked = false;
        }
        catch (Exception ex) { args.Cancel = true; status.Text = ex.Message; AppLog.Error("E-Mail", "Kontaktformular nicht gesendet", ex); }
        finally { deferral.Complete(); } };
        await dialog.ShowAsync();
    }

    static ContactDraft Current(TextBox name, TextBox reply, ComboBox topic, TextBox subject, TextBox message, CheckBox diagnosis)
    {
        // The diagnostic text is gathered again on every Refresh while the box is checked.
        string? technicalInfo = diagnosis.IsChecked == true ? Diagnosis() : null;
        return ContactRequestBuilder.Build(new ContactInput(name.Text, reply.Text, topic.SelectedItem as string, subject.Text, message.Text, diagnosis.IsChecked == true, technicalInfo));
    }

    static string Diagnosis()
    {
        var builder = new StringBuilder();
        // ToString(3) yields major.minor.build.
        builder.Append("App ").AppendLine(typeof(ContactDialog).Assembly.GetName().Version?.ToString(3));
        builder.Append("Windows ").AppendLine(Environment.OSVersion.VersionString);
        // Formats each of the last 50 log entries on its own line.
        foreach (AppLogEntry entry in AppLog.Recent().TakeLast(50)) builder.AppendLine(AppLog.Format([entry]));
        return builder.ToString();
    }

    /// <summary>
    /// Stacks a bold caption, taken from the string resources, above the given field.
    /// </summary>
    static StackPanel Label(string key, UIElement field) => new()
    {
        Spacing = 2,
        Children = { new TextBlock { Text = Strings.Get(key), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold }, field }
    };
}
