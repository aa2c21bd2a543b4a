/*
 * Adds reading-pane extras to the inbox page for the open message: a print job, a label for the
 * detected language, an AI conversation brief with snooze buttons for deadlines, translation, a
 * link to the sender's person sheet and storing a card in the vault. Most handlers find the open
 * message through _detail and _activeMessageId, and they stop quietly when either is missing.
 * Async loads drop stale results by comparing the _briefToken counter, the selected thread or the
 * active message id after each await. Translations are kept per message id in _translations, and
 * AppendSafety shows them when RenderMessages rebuilds the headers.
 * UpdateTranslateAvailabilityAsync hides the AI buttons unless a non-demo provider is available.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DalroLia.App.Services;
using DalroLia.Core.Ai;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using DalroLia.Core.Vault;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using DataTransferManager = Windows.ApplicationModel.DataTransfer.DataTransferManager;

namespace DalroLia.App.Views;

/// <summary>
/// Lesefunktionen, die zu unserem Mailprogramm gehören: Drucken, KI‑Zusammenfassung, erkannte Sprache
/// und Zeitpunkte, Übersetzen, Personenblatt und Ablage in der Mappe. Die KI‑Teile bleiben verborgen,
/// wenn keine KI eingerichtet ist.
/// </summary>
public sealed partial class InboxPage
{
    /// <summary>Bereitet die aufgeschlagene Nachricht fürs Drucken vor.</summary>
    private async Task<PrintJob?> PreparePrintAsync()
    {
        // With no open message there is nothing to print, and the caller gets null, as it also
        // does for an unloaded body below.
        var message = ActiveMessage();
        if (message is null) return null;
        // Ist der Text noch nicht geladen, wird nicht gedruckt.
        if (!message.BodyLoaded)
        {
            ShowStatus(Strings.Get("Reading_PrintNotReady"), AppLogLevel.Warning, true);
            return null;
        }
        InlineImageSet? inline = null;
        // Inline images are fetched only when the HTML references content ids. If fetching fails,
        // the failure is only logged and printing goes on without those images.
        if (InlineImages.ReferencedContentIds(message.BodyHtml).Count > 0)
        {
            try { inline = await Task.Run(() => _inbox.EnsureInlineImagesAsync(message.Id)).ConfigureAwait(true); }
            catch (Exception ex) { AppLog.Warning("E-Mail", Strings.Format("Reading_InlineImagesFailed", ex.Message)); }
        }
        var html = message.BodyHtml;
        // Points cid references at the fetched local URLs so that the printed HTML can show the
        // images. This is skipped when there is no HTML or the set is empty.
        if (html is not null && inline is not null && !inline.IsEmpty)
            html = InlineImages.RewriteCidReferences(html, inline.Urls);

        // Was darf sichtbar sein: so, wie es die Frage für diesen Absender erlaubt.
        var remote = RemoteContentDecision.Blocked;
        // The decision starts as Blocked, so if asking fails, remote content stays hidden in the
        // printout. The question is keyed per message and sender.
        try { remote = await _remoteContent.DecideAsync(message.FromAddress, RemoteContentSource.For(message.Id, message.FromAddress).MessageKey).ConfigureAwait(true); }
        catch (Exception ex) { AppLog.Warning("E-Mail", Strings.Format("Reading_RemoteDecisionFailed", ex.Message)); }

        // The message subject is preferred; otherwise the thread detail's subject is used, and
        // otherwise an empty string.
        var subject = !string.IsNullOrWhiteSpace(message.Subject) ? message.Subject : _detail?.Subject ?? string.Empty;
        // From becomes "Name <address>" when a display name exists, and the bare address
        // otherwise.
        var model = new MailPrintModel
        {
            Subject = subject,
            From = string.IsNullOrWhiteSpace(message.FromDisplay) ? message.FromAddress : message.FromDisplay + " <" + message.FromAddress + ">",
            To = message.ToAddresses,
            Cc = message.CcAddresses,
            Date = message.SentAt.ToLocalTime(),
            BodyHtml = html,
            BodyText = message.BodyText,
            Attachments = message.Attachments.Select(a => (a.FileName, a.Size)).ToList(),
        };
        // Captions are localized here and passed separately, so the print document gets its labels
        // from the caller.
        var labels = new MailPrintLabels
        {
            From = Strings.Get("Reading_PrintFrom"),
            To = Strings.Get("Reading_PrintTo"),
            Cc = Strings.Get("Reading_PrintCc"),
            Date = Strings.Get("Reading_PrintDate"),
            Subject = Strings.Get("Reading_PrintSubject"),
            Attachments = Strings.Get("Reading_PrintAttachments"),
        };
        // The same remote decision goes into the document build and into the job. The inline
        // folder is handed over only when images were actually fetched.
        var id = MailPrintDocument.Build(model, labels, remote.Allow);
        return new PrintJob(id, inline is not null && !inline.IsEmpty ? inline.Folder : null, subject, remote.Allow);
    }

    /// <summary>
    /// Incrementing _briefToken makes any LoadBriefAsync still in flight stale: its token no longer
    /// matches, so it returns without showing its brief.
    /// </summary>
    private void HideReadingExtras()
    {
        _briefToken++;
        BriefHost.Visibility = Visibility.Collapsed;
        DetectedLanguageText.Visibility = Visibility.Collapsed;
        BriefDeadlines.Children.Clear();
        OpenPersonButton.IsEnabled = false;
    }

    /// <summary>
    /// Zeigt an, in welcher Sprache der Text ist — nicht erst, wenn man auf „Übersetzen“ drückt.
    /// Deutsch wird nicht genannt: es ist die Arbeitssprache.
    /// </summary>
    private void UpdateDetectedLanguage(ThreadDetail detail)
    {
        // Die aufgeschlagene Mail zählt — nicht blind die oberste.
        var latest = detail.Messages.FirstOrDefault(m => m.Id == _activeMessageId) ?? detail.Messages.LastOrDefault();
        // Plain text is preferred, and the HTML is converted only when the text is blank. A thread
        // without messages yields an empty string to detect on.
        var basis = latest is null
            ? string.Empty
            : string.IsNullOrWhiteSpace(latest.BodyText) ? EmailHtml.ToPlainText(latest.BodyHtml) : latest.BodyText;
        var language = MailLanguages.Detect(basis);
        // Both an undetected language and German hide the label; the "de" code is compared
        // case-insensitively.
        if (language is null || string.Equals(language.Code, "de", StringComparison.OrdinalIgnoreCase))
        {
            DetectedLanguageText.Visibility = Visibility.Collapsed;
            return;
        }
        DetectedLanguageText.Text = Strings.Format("Reading_DetectedLanguage", language.GermanName);
        DetectedLanguageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Klappt die Zusammenfassung auf/zu. Zugeklappt bleibt ein kurzer Anriss sichtbar.
    /// </summary>
    private void ApplyBriefOpen(bool open)
    {
        // The open state shows the full body and hides the teaser, and the closed state does the
        // reverse; the chevron follows the state.
        BriefBody.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        BriefTeaser.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        BriefChevron.Glyph = open ? "\uE70E" : "\uE70D";
    }

    private async void BriefToggle_Click(object sender, RoutedEventArgs e)
    {
        // The new state is derived from what is visible, not from s_briefOpen, so a click always
        // flips what the user sees. It is stored as "1" or "0". A failed save is only logged, and
        // the static field keeps the state for the session.
        s_briefOpen = BriefBody.Visibility != Visibility.Visible;
        ApplyBriefOpen(s_briefOpen);
        try { await App.Services.GetRequiredService<SettingsService>().SavePlainAsync(BriefOpenKey, s_briefOpen ? "1" : "0"); }
        catch (Exception ex) { AppLog.Warning("Einstellungen", "Zusammenfassung: Zustand nicht gespeichert: " + ex.Message); }
    }

    /// <summary>Einzeiliger Anriss der Zusammenfassung, höchstens 140 Zeichen.</summary>
    private static string Teaser(string summary)
    {
        // Null counts as empty. The text is split on CR and LF, empty lines are dropped, each line
        // is trimmed, and the lines are joined with single spaces, for example "Hi\r\n\r\n  there
        // " becomes "Hi there".
        var flat = string.Join(' ', (summary ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // Longer text is cut to 140 characters, trailing spaces are trimmed and "…" is appended,
        // so a 200-character summary yields at most 141 characters.
        return flat.Length > 140 ? flat[..140].TrimEnd() + "…" : flat;
    }

    private async Task LoadBriefAsync(Guid threadId)
    {
        // The token is captured for this call; any later LoadBriefAsync or HideReadingExtras
        // raises _briefToken. The host is hidden during loading so that the previous thread's
        // brief is not shown.
        var token = ++_briefToken;
        BriefHost.Visibility = Visibility.Collapsed;
        try
        {
            // The open preference is read once per process, since the fields are static. Only "1"
            // means open, so a missing value starts the brief closed.
            if (!s_briefPrefLoaded)
            {
                s_briefOpen = await App.Services.GetRequiredService<SettingsService>().GetPlainAsync(BriefOpenKey) == "1";
                s_briefPrefLoaded = true;
            }
            var brief = await App.Services.GetRequiredService<IConversationBriefService>().TryGetAsync(threadId).ConfigureAwait(true);
            // After the await, the result is dropped if a newer load started, another thread was
            // selected, or no brief exists. In that case the host stays collapsed.
            if (token != _briefToken || _selectedThreadId != threadId || brief is null) return;

            BriefTitle.Text = Strings.Get("Reading_BriefTitle");
            BriefSummary.Text = brief.Summary;
            BriefTeaser.Text = Teaser(brief.Summary);
            ApplyBriefOpen(s_briefOpen);

            BriefDeadlines.Children.Clear();
            foreach (var deadline in brief.Deadlines)
            {
                var captured = deadline;
                var button = new Button
                {
                    Content = deadline.Text,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(10, 4, 10, 4),
                };
                var tip = Strings.Get("Reading_BriefSnooze");
                ToolTipService.SetToolTip(button, tip);
                // The automation name joins the snooze tooltip and the deadline text, so screen
                // readers hear the action as well as the date.
                AutomationProperties.SetName(button, tip + " " + deadline.Text);
                button.Click += async (_, _) =>
                {
                    try
                    {
                        // The wake time is computed when the button is clicked, from the current
                        // time, not when the brief was rendered. The whole thread is snoozed, and
                        // the confirmation shows the local time in short "g" format.
                        var until = ConversationBriefRules.WakeAt(captured, DateTimeOffset.Now);
                        await App.Services.GetRequiredService<ISnoozeService>().SnoozeAsync(threadId, until).ConfigureAwait(true);
                        ShowStatus(Strings.Format("Reading_SnoozeFromDeadline", until.LocalDateTime.ToString("g")), AppLogLevel.Info, true);
                    }
                    catch (Exception ex) { ShowStatus(ex.Message, AppLogLevel.Error, true); }
                };
                BriefDeadlines.Children.Add(button);
            }

            // With no questions the block is hidden; otherwise a heading line is followed by one
            // bulleted line per question.
            if (brief.Questions.Count == 0)
                BriefQuestions.Visibility = Visibility.Collapsed;
            else
            {
                BriefQuestions.Text = Strings.Get("Reading_BriefQuestions") + "\n" + string.Join("\n", brief.Questions.Select(q => "• " + q));
                BriefQuestions.Visibility = Visibility.Visible;
            }
            // The host becomes visible only after every part has been filled.
            BriefHost.Visibility = Visibility.Visible;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures are logged only while this call is still current.
            // OperationCanceledException is excluded by the filter and leaves the task as
            // cancelled.
            if (token == _briefToken)
                AppLog.Warning("E-Mail", Strings.Format("Reading_BriefFailed", ex.Message));
        }
    }

    /// <summary>KI‑Knöpfe nur zeigen, wenn eine echte KI eingerichtet ist; die Mappe braucht zusätzlich einen Schlüssel.</summary>
    private async Task UpdateTranslateAvailabilityAsync()
    {
        try
        {
            var kinds = await App.Services.GetRequiredService<IAiProviderResolver>().ListAvailableAsync().ConfigureAwait(true);
            // The Demo provider does not count, so a list containing only Demo hides all AI
            // buttons.
            var real = kinds.Any(k => k != AiProviderKind.Demo);
            var visibility = real ? Visibility.Visible : Visibility.Collapsed;
            TranslateButton.Visibility = visibility;
            TranslatePickButton.Visibility = visibility;
            ReplyWithAiButton.Visibility = visibility;
            var hasKey = await App.Services.GetRequiredService<VaultRemoteProvider>().HasKeyAsync().ConfigureAwait(true);
            // The vault button needs both a real provider and a stored key.
            SaveToMappeButton.Visibility = real && hasKey ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // On any failure all four AI buttons are hidden.
            ReplyWithAiButton.Visibility = Visibility.Collapsed;
            SaveToMappeButton.Visibility = Visibility.Collapsed;
            AppLog.Warning("E-Mail", "Übersetzung nicht verfügbar: " + ex.Message);
            TranslateButton.Visibility = Visibility.Collapsed;
            TranslatePickButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Lässt die KI aus der aufgeschlagenen Mail und bis zu vier Anhängen eine Karte für die Mappe lesen.</summary>
    private async void SaveToMappe_Click(object sender, RoutedEventArgs e)
    {
        if (_detail is null || _activeMessageId is not { } id) return;
        var message = _detail.Messages.FirstOrDefault(m => m.Id == id);
        if (message is null) return;
        var body = string.IsNullOrWhiteSpace(message.BodyText)
            ? EmailHtml.ToPlainText(message.BodyHtml) : message.BodyText;
        // The button stays disabled for the whole run; the finally block re-enables it, including
        // after early returns.
        SaveToMappeButton.IsEnabled = false;
        ShowStatus("Die KI liest die Mail für die Mappe…", AppLogLevel.Info, true);
        try
        {
            var vault = App.Services.GetRequiredService<IVaultService>();
            // The text sent to the AI starts with the subject as shown in DetailSubject, then a
            // blank line and the body.
            var text = DetailSubject.Text + Environment.NewLine + Environment.NewLine + body;
            var pdfPaths = new List<string>();
            if (message.Attachments.Count > 0)
            {
                try
                {
                    var files = await Task.Run(() => _inbox.EnsureAttachmentFilesAsync(message.Id)).ConfigureAwait(true);
                    // Only the first four attachment files are read, off the UI thread. PDF paths
                    // are collected even when no text comes out, and only non-blank content is
                    // appended under an "Anhang <name>:" heading.
                    foreach (var file in files.Take(4))
                    {
                        var content = await Task.Run(() => VaultFileText.Read(file.LocalPath, file.FileName, null)).ConfigureAwait(true);
                        if (VaultFileText.IsPdf(file.FileName, null) && !string.IsNullOrWhiteSpace(file.LocalPath))
                            pdfPaths.Add(file.LocalPath);
                        if (!string.IsNullOrWhiteSpace(content))
                            text = text + Environment.NewLine + Environment.NewLine + "Anhang " + file.FileName + ":" + Environment.NewLine + content;
                    }
                }
                catch (Exception ex)
                {
                    // An attachment failure keeps whatever text and PDF paths were gathered before
                    // it, and the extraction still runs.
                    AppLog.Warning("E-Mail", "Mappe: Anhänge nicht gelesen: " + ex.Message);
                }
            }

            // A null card means nothing usable was extracted; the user is warned and nothing is
            // saved.
            var card = await vault.ExtractAsync(text).ConfigureAwait(true);
            if (card is null)
            {
                ShowStatus("Aus dieser Mail konnte keine Karte gelesen werden.", AppLogLevel.Warning, true);
                return;
            }
            ShowStatus(string.Empty, AppLogLevel.Info, true);
            var edit = new VaultFileEdit();
            // The dialog starts with the collected PDFs as added files and may change that list.
            // It returns true only when the user confirms storing.
            edit.Added.AddRange(pdfPaths);
            if (await VaultCardDialog.ShowAsync(XamlRoot, card, "Karte prüfen", "In Mappe ablegen", edit).ConfigureAwait(true))
            {
                try
                {
                    await vault.SaveAsync(card, edit.Added).ConfigureAwait(true);
                }
                catch (InvalidOperationException ex)
                {
                    // If saving with files throws InvalidOperationException, the card is saved
                    // again without files and the user is warned. Other exceptions reach the outer
                    // catch.
                    await vault.SaveAsync(card, null).ConfigureAwait(true);
                    ShowStatus("In der Mappe abgelegt, aber ohne neue Dateien: " + ex.Message, AppLogLevel.Warning, true);
                    return;
                }
                ShowStatus("In der Mappe abgelegt.", AppLogLevel.Success, true);
            }
        }
        catch (Exception ex)
        {
            ShowStatus("Ablegen in der Mappe fehlgeschlagen.", AppLogLevel.Warning, true);
            AppLog.Warning("E-Mail", "Mappe: " + ex.Message);
        }
        finally
        {
            SaveToMappeButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The returned task is not awaited; TranslateActiveAsync catches its own failures after the
    /// message lookup.
    /// </summary>
    private void TranslateGerman_Click(object sender, RoutedEventArgs e) => TranslateActiveAsync("de");

    /// <summary>
    /// Füllt das Sprachmenü mit allen bekannten Sprachen; ein Klick übersetzt die aufgeschlagene Nachricht.
    /// </summary>
    private void TranslateMenu_Opening(object? sender, object e)
    {
        // The menu is rebuilt on every opening. Each item's handler captures its own copy of the
        // language code.
        TranslateMenu.Items.Clear();
        foreach (var language in MailLanguages.All)
        {
            var item = new MenuFlyoutItem { Text = language.GermanName, Tag = language.Code };
            var code = language.Code;
            item.Click += (_, _) => TranslateActiveAsync(code);
            TranslateMenu.Items.Add(item);
        }
    }

    private async Task TranslateActiveAsync(string code)
    {
        if (_detail is null || _activeMessageId is not { } id) return;
        var message = _detail.Messages.FirstOrDefault(m => m.Id == id);
        if (message is null) return;
        var source = string.IsNullOrWhiteSpace(message.BodyText)
            ? EmailHtml.ToPlainText(message.BodyHtml) : message.BodyText;
        try
        {
            var translation = await App.Services.GetRequiredService<IMailTranslationService>()
                .TranslateAsync(source, code).ConfigureAwait(true);
            // If the user opened another message during the translation, the result is dropped.
            if (_activeMessageId != id) return;
            if (string.IsNullOrWhiteSpace(translation))
            {
                // An empty translation is reported like a missing key, the same as a thrown error
                // below.
                ShowStatus(Strings.Get("Reading_TranslateNeedsKey"), AppLogLevel.Warning, true);
                return;
            }
            // The translation is stored per message id, replacing an earlier one. RenderMessages
            // then rebuilds the view, so AppendSafety can show it.
            _translations[id] = translation;
            RenderMessages();
        }
        catch (Exception ex)
        {
            ShowStatus(Strings.Get("Reading_TranslateNeedsKey"), AppLogLevel.Warning, true);
            AppLog.Warning("E-Mail", "Übersetzung fehlgeschlagen: " + ex.Message);
        }
    }

    private void OpenPerson_Click(object sender, RoutedEventArgs e)
    {
        // Nicht der Absender des Gesprächsanfangs: das Blatt der aufgeschlagenen Nachricht.
        var message = _detail?.Messages.FirstOrDefault(m => m.Id == _activeMessageId);
        // The sender of the active message is used; nothing happens when no message matches.
        if (message is not null) OpenPerson(message.FromAddress);
    }

    private void OpenPerson(string address)
    {
        // A blank address is ignored; the trimmed address is the navigation parameter for
        // PersonPage.
        if (string.IsNullOrWhiteSpace(address)) return;
        Frame.Navigate(typeof(PersonPage), address.Trim());
    }

    /// <summary>
    /// Pille am Absender: öffnet das Personenblatt zur Adresse. Die Beschriftung zeigt den
    /// Anzeigenamen, sonst die Adresse.
    /// </summary>
    private Button BuildPersonChip(string display, string address)
    {
        // The display name is shown unless it is blank or equals the address ignoring case; a
        // display name differing from the address only in case therefore shows the address.
        var shown = string.IsNullOrWhiteSpace(display) || string.Equals(display, address, StringComparison.OrdinalIgnoreCase)
            ? address : display.Trim();
        var button = new Button
        {
            Content = Strings.Get("Reading_PersonChip") + " · " + shown,
            Padding = new Thickness(10, 4, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xFF, 0xF1, 0xEA)),
            BorderThickness = new Thickness(0),
        };
        Loc.Apply(button, "Reading_OpenPerson");
        // The handler passes the untrimmed address; OpenPerson trims it before navigating.
        button.Click += (_, _) => OpenPerson(address);
        return button;
    }

    /// <summary>Sicherheitszeilen im Nachrichtenkopf, darunter eine vorhandene Übersetzung.</summary>
    private void AppendSafety(Microsoft.UI.Xaml.Controls.StackPanel header, MessageViewModel msg)
    {
        // The safety lines come first, so an existing translation always sits beneath them.
        AppendSafetyCore(header, msg);

        // Liegt eine Übersetzung dieser Nachricht vor, steht sie unter dem Kopf.
        if (_translations.TryGetValue(msg.Id, out var translation) && !string.IsNullOrWhiteSpace(translation))
        {
            // The translation goes in a tinted, wrapping, selectable block, so it can be copied.
            header.Children.Add(new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xEA, 0xF1, 0xF7)),
                Padding = new Thickness(10, 8, 10, 8),
                Child = new TextBlock { Text = translation, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
            });
        }
    }
}
