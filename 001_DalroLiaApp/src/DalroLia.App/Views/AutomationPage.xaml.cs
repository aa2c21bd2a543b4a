/*
 * Lets the user manage mail automation rules and scheduled messages and view an activity log, all
 * stored and run through IAutomationService. Each navigation to the page runs ReloadAllAsync. It
 * loads the accounts, keeps the supported providers, refills both account boxes, then rebuilds the
 * rules, schedule and log panels one after another. Every list row is built by Row, and its
 * toggle, edit and delete actions save through RunSafeAsync and then reload the panel.
 * _editingRule and _editingScheduled decide whether saving updates the loaded entity or creates a
 * new one. End dates are inclusive in the date pickers but stored as the exclusive start of the
 * following local day.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using DalroLia.Core.Automation;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;

namespace DalroLia.App.Views;

/// <summary>
/// Automations: E-Mail-Regeln (Filter + Aktion, z. B. Abwesenheitsnotiz oder KI-Antwortentwurf),
/// geplante Nachrichten (einmalig, täglich, werktags, wöchentlich, monatlich) und ein Protokoll.
/// </summary>
public sealed partial class AutomationPage : Page
{
    /// <summary>
    /// Both services are resolved from the app's service provider when the page instance is
    /// created, before the constructor body runs.
    /// </summary>
    private readonly IAutomationService _automation = App.Services.GetRequiredService<IAutomationService>();
    private readonly IEmailAccountService _accounts = App.Services.GetRequiredService<IEmailAccountService>();

    /// <summary>
    /// The order of this table defines the rule action combo box: item i is ActionLabels[i], which
    /// SelectedAction, LoadRuleIntoForm and BuildRuleRow depend on. Every action a stored rule can
    /// carry must appear here, because BuildRuleRow uses First, which throws when no entry matches.
    /// </summary>
    private static readonly (AutomationAction Action, string Label)[] ActionLabels =
    {
        (AutomationAction.AutoReply, "Automatisch antworten (z. B. Abwesenheitsnotiz)"),
        (AutomationAction.Forward, "An eine Adresse weiterleiten"),
        (AutomationAction.MarkRead, "Als gelesen markieren"),
        (AutomationAction.Flag, "Markieren (Stern)"),
        (AutomationAction.Archive, "Archivieren"),
        (AutomationAction.Trash, "In den Papierkorb"),
        (AutomationAction.AiDraft, "KI schreibt einen Antwortentwurf"),
        (AutomationAction.FileInvoice, "Rechnung ablegen"),
        (AutomationAction.ContactForm, "Kontaktformular")
    };

    /// <summary>
    /// The order of this table defines the recurrence combo box: item i is RecurrenceLabels[i].
    /// BuildScheduledRow's First throws for a recurrence that is missing here.
    /// </summary>
    private static readonly (ScheduleRecurrence Recurrence, string Label)[] RecurrenceLabels =
    {
        (ScheduleRecurrence.Once, "Einmalig"),
        (ScheduleRecurrence.Daily, "Täglich"),
        (ScheduleRecurrence.Weekdays, "Werktags (Mo–Fr)"),
        (ScheduleRecurrence.Weekly, "Wöchentlich"),
        (ScheduleRecurrence.Monthly, "Monatlich")
    };

    /// <summary>
    /// Null means saving creates a new rule. LoadRuleIntoForm sets it, and ResetRuleForm and
    /// InsertTemplate clear it.
    /// </summary>
    private AutomationRule? _editingRule;
    /// <summary>
    /// Set to true only by InsertTemplate for a disabled template; ApplyFormToRule then forces
    /// IsEnabled to false.
    /// </summary>
    private bool _saveDisabled;
    /// <summary>
    /// Null means saving creates a new scheduled message; otherwise the loaded item is changed in
    /// place.
    /// </summary>
    private ScheduledMessage? _editingScheduled;
    /// <summary>
    /// The filtered account list behind both account boxes. RuleAccountBox index i (i &gt; 0) maps
    /// to _accountList[i - 1] because index 0 is "Alle Postfächer"; SchedAccountBox index i maps
    /// directly to _accountList[i].
    /// </summary>
    private IReadOnlyList<Account> _accountList = Array.Empty<Account>();

    public AutomationPage()
    {
        InitializeComponent();
        // Items are added in table order, so combo box indexes match the table indexes.
        foreach (var (_, label) in ActionLabels) RuleActionBox.Items.Add(label);
        foreach (var (_, label) in RecurrenceLabels) SchedRecurrenceBox.Items.Add(label);
        // Each known placeholder is wrapped in double braces for display, so a placeholder named
        // Vorname is listed as {{Vorname}}.
        PlaceholderHintText.Text = "Platzhalter in Texten und Betreffen: " +
            string.Join(", ", Core.Automation.AutomationTemplate.KnownPlaceholders.Select(p => "{{" + p + "}}")) +
            ". Bei geplanten Nachrichten stehen Datum, Uhrzeit, Wochentag und Monat zur Verfügung. " +
            "Automatische Antworten gehen nie an noreply-Adressen, Newsletter oder an eigene Postfächer und tragen den Header „Auto-Submitted“.";
        // At this point the account boxes are still empty, so ResetRuleForm leaves RuleAccountBox
        // at -1; FillAccountBoxes later turns that into 0.
        ResetRuleForm();
        ResetScheduledForm();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Fire and forget: ReloadAllAsync catches its own exceptions and shows them in
        // RuleStatusText, so nothing escapes unobserved.
        _ = ReloadAllAsync();
    }

    private async Task ReloadAllAsync()
    {
        try
        {
            // ConfigureAwait(true) keeps each continuation on the UI thread, which the following
            // control updates require.
            var accounts = await _accounts.ListEmailAccountsAsync().ConfigureAwait(true);
            // Only Gmail, Ms365 and Imap accounts are offered; accounts of any other provider
            // appear in neither box.
            _accountList = accounts.Where(a => a.Provider is AccountProvider.Gmail
                or AccountProvider.Ms365 or AccountProvider.Imap).ToList();
            FillAccountBoxes();
            // The three reloads run in sequence. If one throws, the later ones are skipped and the
            // error text is shown.
            await ReloadRulesAsync().ConfigureAwait(true);
            await ReloadScheduledAsync().ConfigureAwait(true);
            await ReloadLogAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            RuleStatusText.Text = "Laden fehlgeschlagen: " + ex.Message;
        }
    }

    /// <summary>
    /// Refills both account boxes and keeps each previous selection by position only, not by
    /// account identity.
    /// </summary>
    private void FillAccountBoxes()
    {
        var ruleSel = RuleAccountBox.SelectedIndex;
        var schedSel = SchedAccountBox.SelectedIndex;
        RuleAccountBox.Items.Clear();
        SchedAccountBox.Items.Clear();
        RuleAccountBox.Items.Add("Alle Postfächer");
        foreach (var a in _accountList)
        {
            RuleAccountBox.Items.Add(a.AddressOrId);
            SchedAccountBox.Items.Add(a.AddressOrId);
        }
        // Example: a previous rule index of 2 with only one account left (Items.Count 2) is out of
        // range and falls back to 0, "Alle Postfächer".
        RuleAccountBox.SelectedIndex = ruleSel >= 0 && ruleSel < RuleAccountBox.Items.Count ? ruleSel : 0;
        // The schedule box has no "all" entry, so it becomes 0 when at least one account exists
        // and -1 when none does.
        SchedAccountBox.SelectedIndex = schedSel >= 0 && schedSel < SchedAccountBox.Items.Count ? schedSel
            : (SchedAccountBox.Items.Count > 0 ? 0 : -1);
    }

    /// <summary>
    /// A null id stands for a rule covering all mailboxes. An id that is absent from the filtered
    /// list, for example an account of an unsupported provider, is shown as "unbekanntes Postfach".
    /// </summary>
    private string AccountLabel(Guid? accountId)
    {
        if (accountId is null) return "alle Postfächer";
        return _accountList.FirstOrDefault(a => a.Id == accountId)?.AddressOrId ?? "unbekanntes Postfach";
    }

    // ---- Regeln ----
    private async Task ReloadRulesAsync()
    {
        // The panel is cleared and rebuilt from the service each time, so rows and their toggles
        // are always fresh objects.
        var rules = await _automation.ListRulesAsync().ConfigureAwait(true);
        RulesPanel.Children.Clear();
        if (rules.Count == 0)
        {
            RulesPanel.Children.Add(Hint("Noch keine Regeln. Lege unten z. B. eine Abwesenheitsnotiz an."));
            return;
        }
        foreach (var rule in rules) RulesPanel.Children.Add(BuildRuleRow(rule));
    }

    private UIElement BuildRuleRow(AutomationRule rule)
    {
        // The details line lists the action, the mailbox and only the filters that are set, joined
        // with " · " at the end.
        var actionLabel = ActionLabels.First(a => a.Action == rule.Action).Label;
        var details = new List<string> { actionLabel, AccountLabel(rule.AccountId) };
        if (!string.IsNullOrWhiteSpace(rule.FromContains)) details.Add("Absender: " + rule.FromContains);
        if (!string.IsNullOrWhiteSpace(rule.SubjectContains)) details.Add("Betreff: " + rule.SubjectContains);
        if (!string.IsNullOrWhiteSpace(rule.BodyContains)) details.Add("Text: " + rule.BodyContains);
        if (rule.RequireAttachment) details.Add("mit Anhang");
        if (!string.IsNullOrWhiteSpace(rule.AttachmentNameContains)) details.Add("Datei: " + rule.AttachmentNameContains);
        if (rule.ActiveFrom is { } from) details.Add($"ab {from.LocalDateTime:dd.MM.yyyy}");
        if (rule.ActiveUntil is { } to) details.Add($"bis {to.LocalDateTime:dd.MM.yyyy}");
        // Example: RunCount 3 gives "3× ausgelöst"; 0 gives the "never triggered" text.
        details.Add(rule.RunCount == 0 ? "noch nie ausgelöst" : $"{rule.RunCount}× ausgelöst");

        var toggle = new ToggleSwitch
        {
            IsOn = rule.IsEnabled,
            OnContent = "An",
            OffContent = "Aus",
            MinWidth = 0
        };
        // The toggle changes the row's rule object directly and saves it. The panel is not rebuilt
        // afterwards, and a failure only shows its message in RuleStatusText.
        toggle.Toggled += async (_, _) =>
        {
            rule.IsEnabled = toggle.IsOn;
            await RunSafeAsync(() => _automation.SaveRuleAsync(rule), RuleStatusText).ConfigureAwait(true);
        };

        // The delete action reloads the list only when the delete succeeded; edit just copies the
        // rule into the form.
        return Row(rule.Name, string.Join(" · ", details), toggle,
            ("Bearbeiten", () => LoadRuleIntoForm(rule)),
            ("Löschen", async () =>
            {
                if (await RunSafeAsync(() => _automation.DeleteRuleAsync(rule.Id), RuleStatusText).ConfigureAwait(true))
                    await ReloadRulesAsync().ConfigureAwait(true);
            }));
    }

    /// <summary>
    /// With no selection (index -1) the action defaults to AutoReply.
    /// </summary>
    private AutomationAction SelectedAction() =>
        RuleActionBox.SelectedIndex < 0 ? AutomationAction.AutoReply : ActionLabels[RuleActionBox.SelectedIndex].Action;

    /// <summary>
    /// Switches which form controls are visible and how the argument box is labelled, based on the
    /// selected action. ResetRuleForm and LoadRuleIntoForm call it directly with null arguments, so
    /// it must never read sender or e.
    /// </summary>
    private void RuleAction_Changed(object sender, SelectionChangedEventArgs e)
    {
        var action = SelectedAction();
        RuleReplyOptions.Visibility = action == AutomationAction.AutoReply ? Visibility.Visible : Visibility.Collapsed;
        RuleContactOptions.Visibility = action == AutomationAction.ContactForm ? Visibility.Visible : Visibility.Collapsed;
        // This list of actions that take an argument must stay identical to the list in
        // ApplyFormToRule; otherwise a visible box would not be saved, or a hidden one would be.
        var hasArg = action is AutomationAction.AutoReply or AutomationAction.Forward
            or AutomationAction.FileInvoice or AutomationAction.AiDraft or AutomationAction.ContactForm;
        RuleArgBox.Visibility = hasArg ? Visibility.Visible : Visibility.Collapsed;
        RuleArgBox.Header = action switch
        {
            AutomationAction.Forward => "Weiterleiten an (E-Mail-Adresse)",
            AutomationAction.FileInvoice => "Buchhaltung (optional, E-Mail-Adresse)",
            AutomationAction.AiDraft => "Anweisung an die KI (nur Entwurf, nichts wird gesendet)",
            AutomationAction.ContactForm => "Antwortentwurf (optional, wird nicht gesendet)",
            _ => "Antworttext"
        };
        // Reply text, AI instructions and contact-form drafts can span several lines, so these get
        // a taller box (110); single-line arguments get MinHeight 0.
        RuleArgBox.AcceptsReturn = action is AutomationAction.AutoReply or AutomationAction.AiDraft
            or AutomationAction.ContactForm;
        RuleArgBox.MinHeight = RuleArgBox.AcceptsReturn ? 110 : 0;
        RuleActionHint.Text = action switch
        {
            AutomationAction.AiDraft => "Der Entwurf landet in Entwürfe. Es wird nichts gesendet.",
            AutomationAction.FileInvoice => "Anhänge nach Dokumente/DalroLia/Rechnungen/JJJJ-MM. Die Mail bleibt. Weiterleiten nur an die eingetragene Adresse. Ohne eigene Filter gilt „Rechnung“ in Betreff, Text oder Dateiname.",
            AutomationAction.ContactForm => "Etikett, optional Entwurf, optional lokale Team-Aufgabe. Nichts wird gesendet.",
            _ => string.Empty
        };
        // Actions without a hint return an empty string, which hides the hint block entirely.
        RuleActionHint.Visibility = string.IsNullOrEmpty(RuleActionHint.Text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ResetRuleForm()
    {
        _editingRule = null;
        RuleFormTitle.Text = "NEUE REGEL";
        RuleNameBox.Text = string.Empty;
        RuleActionBox.SelectedIndex = 0;
        RuleAccountBox.SelectedIndex = RuleAccountBox.Items.Count > 0 ? 0 : -1;
        RuleFromBox.Text = string.Empty;
        RuleSubjectBox.Text = string.Empty;
        RuleBodyBox.Text = string.Empty;
        RuleAttachmentCheck.IsChecked = false;
        RuleAttachmentNameBox.Text = string.Empty;
        // The default argument is an out-of-office reply that uses the {{Vorname}} and {{Betreff}}
        // placeholders.
        RuleArgBox.Text = "Guten Tag {{Vorname}},\n\nvielen Dank für Ihre Nachricht „{{Betreff}}“. " +
                          "Ich bin derzeit nicht erreichbar und melde mich nach meiner Rückkehr bei Ihnen.\n\nFreundliche Grüße";
        RuleReplySubjectBox.Text = string.Empty;
        RuleDraftCheck.IsChecked = false;
        // The default cooldown is 24 hours, the same value ApplyFormToRule falls back to when the
        // number box is empty.
        RuleCooldownBox.Value = 24;
        RuleFromDate.Date = null;
        RuleUntilDate.Date = null;
        RuleStopCheck.IsChecked = false;
        RuleTeamCheck.IsChecked = false;
        RuleLabelBox.Text = string.Empty;
        _saveDisabled = false;
        RuleCancelButton.Visibility = Visibility.Collapsed;
        // Called last so the visibility of the option controls matches action index 0.
        RuleAction_Changed(this, null!);
    }

    private void LoadRuleIntoForm(AutomationRule rule)
    {
        _editingRule = rule;
        RuleFormTitle.Text = "REGEL BEARBEITEN";
        RuleNameBox.Text = rule.Name;
        // If the rule's action is not in ActionLabels, FindIndex returns -1 and SelectedAction
        // treats the form as AutoReply.
        RuleActionBox.SelectedIndex = Array.FindIndex(ActionLabels, a => a.Action == rule.Action);
        // The +1 skips the "Alle Postfächer" entry. Example: an account at list position 2 selects
        // index 3. An id that is not found gives -1 + 1 = 0, the all-mailboxes entry.
        var accIdx = rule.AccountId is { } id ? _accountList.ToList().FindIndex(a => a.Id == id) + 1 : 0;
        RuleAccountBox.SelectedIndex = Math.Max(accIdx, 0);
        RuleFromBox.Text = rule.FromContains ?? string.Empty;
        RuleSubjectBox.Text = rule.SubjectContains ?? string.Empty;
        RuleBodyBox.Text = rule.BodyContains ?? string.Empty;
        RuleAttachmentCheck.IsChecked = rule.RequireAttachment;
        RuleAttachmentNameBox.Text = rule.AttachmentNameContains ?? string.Empty;
        RuleArgBox.Text = rule.ActionArg ?? string.Empty;
        RuleReplySubjectBox.Text = rule.ReplySubject ?? string.Empty;
        RuleDraftCheck.IsChecked = rule.AsDraft;
        RuleCooldownBox.Value = rule.CooldownHours;
        // Zeitraum: das Bis-Datum des Kalenders ist inklusive, der Automatik ist es exklusiv.
        RuleFromDate.Date = rule.ActiveFrom?.ToLocalTime();
        // Example: a stored exclusive end at the start of the 11th shows as the 10th in the
        // picker; ApplyFormToRule adds the day back.
        RuleUntilDate.Date = rule.ActiveUntil?.ToLocalTime().AddDays(-1);
        RuleStopCheck.IsChecked = rule.StopProcessing;
        RuleTeamCheck.IsChecked = rule.CreateTeamTask;
        RuleLabelBox.Text = rule.LabelName ?? string.Empty;
        // Editing an existing rule never forces it to be saved disabled.
        _saveDisabled = false;
        RuleCancelButton.Visibility = Visibility.Visible;
        RuleAction_Changed(this, null!);
    }

    private void InsertInvoiceTemplate_Click(object sender, RoutedEventArgs e)
    {
        InsertTemplate(InvoiceFiling.Template());
    }

    private void InsertContactTemplate_Click(object sender, RoutedEventArgs e)
    {
        InsertTemplate(ContactFormMail.Template());
    }

    /// <summary>Legt die Vorlage als neue Regel ins Formular; eine ausgeschaltete Vorlage wird ausgeschaltet gespeichert.</summary>
    private void InsertTemplate(AutomationRule template)
    {
        // LoadRuleIntoForm sets _editingRule to the template and clears _saveDisabled, so the
        // following lines must run after it to turn the form into a new, possibly disabled, rule.
        LoadRuleIntoForm(template);
        _editingRule = null;
        _saveDisabled = !template.IsEnabled;
        RuleFormTitle.Text = "NEUE REGEL";
        RuleCancelButton.Visibility = Visibility.Visible;
    }

    private void CancelRule_Click(object sender, RoutedEventArgs e)
    {
        ResetRuleForm();
        RuleStatusText.Text = string.Empty;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // If there is no back history, for example when the page was opened directly, the app
        // navigates to the inbox instead.
        if (Frame.CanGoBack) Frame.GoBack();
        else Frame.Navigate(typeof(InboxPage));
    }

    private void SectionBar_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        // Compares the selected item with the named tab items by reference and shows exactly the
        // matching section.
        var tag = sender.SelectedItem;
        RulesSection.Visibility = tag == RulesTab ? Visibility.Visible : Visibility.Collapsed;
        ScheduledSection.Visibility = tag == ScheduledTab ? Visibility.Visible : Visibility.Collapsed;
        LogSection.Visibility = tag == LogTab ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Previews a rule built from the current form without saving it. The rule is checked against
    /// up to 200 non-draft threads with inbound mail, in the order GetThreadsAsync returns them.
    /// </summary>
    private async void TestRule_Click(object sender, RoutedEventArgs e)
    {
        RuleTestPanel.Children.Clear();
        try
        {
            // IsEnabled is set explicitly so the test does not depend on the saved or default
            // state of the rule.
            var probe = new AutomationRule { IsEnabled = true };
            ApplyFormToRule(probe);
            var inbox = App.Services.GetRequiredService<Core.Email.IEmailInboxService>();
            // The inbox call runs on the thread pool, and the continuation returns to the UI
            // thread for the panel updates.
            var threads = await Task.Run(() => inbox.GetThreadsAsync(probe.AccountId)).ConfigureAwait(true);
            var now = DateTimeOffset.UtcNow;
            var needsBody = AutomationRules.HasBodyCondition(probe);
            var needsFiles = AutomationRules.HasAttachmentCondition(probe);
            var hits = new List<ThreadListItem>();
            // Each thread is turned into a NewMailInfo, with LastSender used as both the display
            // name and the address.
            foreach (var thread in threads.Where(t => !t.IsDraft && t.HasInbound).Take(200))
            {
                var mail = new Core.Email.NewMailInfo
                {
                    AccountId = thread.AccountId,
                    ThreadId = thread.Id,
                    FromDisplay = thread.LastSender,
                    FromAddress = thread.LastSender,
                    Subject = thread.Subject,
                    SentAt = thread.LastMessageAt ?? now,
                    HasAttachments = thread.HasAttachments
                };
                // Thread details are loaded per thread only when the rule filters on body text or
                // attachments, because that costs an extra load for each thread.
                if (needsBody || needsFiles) mail = await EnrichProbeAsync(inbox, mail, needsBody, needsFiles).ConfigureAwait(true);
                // The same now is used for every thread, so ActiveFrom and ActiveUntil are judged
                // at a single moment.
                if (AutomationRules.Matches(probe, mail, now)) hits.Add(thread);
            }
            RuleTestPanel.Children.Add(new TextBlock
            {
                Text = hits.Count == 0 ? "Die Regel passt auf keine der letzten 200 Konversationen."
                    : $"Die Regel passt auf {hits.Count} der letzten 200 Konversationen (Vorschau, es wird nichts gesendet):",
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            // At most 8 hits are listed. Example: 11 hits give 8 lines plus "… und 3 weitere".
            foreach (var t in hits.Take(8))
                RuleTestPanel.Children.Add(new TextBlock { Text = $"{t.LastMessageLabel} · {t.LastSender} · {t.Subject}", FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });
            if (hits.Count > 8)
                RuleTestPanel.Children.Add(new TextBlock { Text = $"… und {hits.Count - 8} weitere", FontSize = 12 });
        }
        catch (Exception ex)
        {
            // Errors are shown in the rule status line, not in the test panel.
            RuleStatusText.Text = "Test fehlgeschlagen: " + ex.Message;
        }
    }

    /// <summary>
    /// Ergänzt die Vorschau um Absenderadresse, Text und Dateinamen aus der Konversation,
    /// damit dieselbe Auswertung wie beim Regellauf greift.
    /// </summary>
    private static async Task<Core.Email.NewMailInfo> EnrichProbeAsync(Core.Email.IEmailInboxService inbox,
        Core.Email.NewMailInfo mail, bool needsBody, bool needsFiles)
    {
        // A thread that cannot be loaded returns the mail unchanged, so the test still runs on the
        // list data alone.
        var detail = await Task.Run(() => inbox.GetThreadAsync(mail.ThreadId)).ConfigureAwait(true);
        if (detail is null) return mail;
        // Bodies are fetched only when a body condition exists and at least one message lacks its
        // body. If the re-read returns null, the earlier detail is kept.
        if (needsBody && detail.Messages.Any(m => !m.BodyLoaded))
        {
            await Task.Run(() => inbox.EnsureBodiesAsync(mail.ThreadId)).ConfigureAwait(true);
            detail = await Task.Run(() => inbox.GetThreadAsync(mail.ThreadId)).ConfigureAwait(true) ?? detail;
        }
        // The newest message by SentAt supplies the body text and the sender address.
        var latest = detail.Messages.OrderByDescending(m => m.SentAt).FirstOrDefault();
        var text = latest?.BodyText ?? string.Empty;
        // When the plain text is blank, the HTML body is converted to plain text instead.
        if (string.IsNullOrWhiteSpace(text))
            if (!string.IsNullOrWhiteSpace(latest?.BodyHtml))
                text = EmailHtml.ToPlainText(latest.BodyHtml);
        // The text is cut to 32000 characters to bound the amount matched per thread.
        if (text.Length > 32000) text = text[..32000];
        // Attachment names are collected from every message in the thread, with empty names and
        // duplicates removed.
        var fileNames = detail.Messages.SelectMany(m => m.Attachments).Select(a => a.FileName)
            .Where(n => n.Length > 0).Distinct().ToList();
        return new Core.Email.NewMailInfo
        {
            AccountId = mail.AccountId,
            ThreadId = mail.ThreadId,
            FromDisplay = mail.FromDisplay,
            FromAddress = string.IsNullOrWhiteSpace(latest?.FromAddress) ? mail.FromAddress : latest.FromAddress,
            Subject = mail.Subject,
            SentAt = mail.SentAt,
            BodyText = needsBody ? text : string.Empty,
            HasAttachments = mail.HasAttachments || fileNames.Count > 0,
            AttachmentNames = needsFiles ? fileNames : new List<string>()
        };
    }

    /// <summary>
    /// Saves the form as a new rule, or as the loaded one when _editingRule is set. Only on success
    /// is the form reset and the list reloaded.
    /// </summary>
    private async void SaveRule_Click(object sender, RoutedEventArgs e)
    {
        var rule = _editingRule ?? new AutomationRule();
        ApplyFormToRule(rule);
        if (await RunSafeAsync(() => _automation.SaveRuleAsync(rule), RuleStatusText).ConfigureAwait(true))
        {
            ResetRuleForm();
            RuleStatusText.Text = "Regel gespeichert.";
            await ReloadRulesAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Copies every form field into the given rule. It is shared by saving and by the test preview,
    /// so both judge the rule the same way.
    /// </summary>
    private void ApplyFormToRule(AutomationRule rule)
    {
        var action = SelectedAction();
        rule.Name = RuleNameBox.Text;
        rule.Action = action;
        // Index 0 or -1 means all mailboxes (null); otherwise the index is shifted by one to skip
        // the "Alle Postfächer" entry.
        rule.AccountId = RuleAccountBox.SelectedIndex <= 0 ? null : _accountList[RuleAccountBox.SelectedIndex - 1].Id;
        rule.FromContains = NullIfBlank(RuleFromBox.Text);
        rule.SubjectContains = NullIfBlank(RuleSubjectBox.Text);
        rule.BodyContains = NullIfBlank(RuleBodyBox.Text);
        rule.RequireAttachment = RuleAttachmentCheck.IsChecked ?? false;
        rule.AttachmentNameContains = NullIfBlank(RuleAttachmentNameBox.Text);
        // Actions outside this list store no argument at all. The list must match hasArg in
        // RuleAction_Changed.
        rule.ActionArg = action is AutomationAction.AutoReply or AutomationAction.Forward
            or AutomationAction.FileInvoice or AutomationAction.AiDraft or AutomationAction.ContactForm
            ? RuleArgBox.Text.Trim() : null;
        // Bei Ablage, Entwurf und Kontaktformular ist ein leerer Eintrag erlaubt und wird als kein Wert gespeichert.
        if (string.IsNullOrEmpty(rule.ActionArg) && action != AutomationAction.AutoReply && action != AutomationAction.Forward)
            rule.ActionArg = null;
        rule.ReplySubject = action == AutomationAction.AutoReply ? NullIfBlank(RuleReplySubjectBox.Text) : null;
        // Contact-form rules are always stored as drafts; for auto-replies it follows the
        // checkbox, and every other action stores false.
        rule.AsDraft = action == AutomationAction.ContactForm
            || (action == AutomationAction.AutoReply && (RuleDraftCheck.IsChecked ?? false));
        rule.CreateTeamTask = action == AutomationAction.ContactForm && (RuleTeamCheck.IsChecked ?? false);
        rule.LabelName = action == AutomationAction.ContactForm ? NullIfBlank(RuleLabelBox.Text) : null;
        // This only ever turns a rule off; when _saveDisabled is false, the existing IsEnabled
        // value is kept.
        if (_saveDisabled) rule.IsEnabled = false;
        // An empty NumberBox reports NaN, which falls back to 24. The cast truncates, so 1.9
        // becomes 1.
        rule.CooldownHours = (int)(double.IsNaN(RuleCooldownBox.Value) ? 24 : RuleCooldownBox.Value);
        rule.ActiveFrom = RuleFromDate.Date is { } df ? StartOfLocalDay(df) : null;
        // The inclusive picker date becomes an exclusive bound. Example: picking the 10th stores
        // the start of the 11th in local time.
        rule.ActiveUntil = RuleUntilDate.Date is { } du ? StartOfLocalDay(du).AddDays(1) : null;
        rule.StopProcessing = RuleStopCheck.IsChecked ?? false;
    }

    // ---- Geplante Nachrichten ----
    private async Task ReloadScheduledAsync()
    {
        // Like the rules panel, this list is rebuilt in full from the service.
        var items = await _automation.ListScheduledAsync().ConfigureAwait(true);
        ScheduledPanel.Children.Clear();
        if (items.Count == 0)
        {
            ScheduledPanel.Children.Add(Hint("Noch nichts geplant. Lege unten eine Nachricht an, z. B. eine wöchentliche Erinnerung an das Team."));
            return;
        }
        foreach (var item in items) ScheduledPanel.Children.Add(BuildScheduledRow(item));
    }

    private UIElement BuildScheduledRow(ScheduledMessage item)
    {
        var recurrence = RecurrenceLabels.First(r => r.Recurrence == item.Recurrence).Label;
        // A disabled message that has been sent at least once and has no error is shown as
        // finished; any other disabled one is shown as paused. An enabled one shows its next run
        // in local time.
        var status = !item.IsEnabled
            ? (item.SentCount > 0 && item.LastError is null ? "abgeschlossen" : "pausiert")
            : $"nächster Versand {item.NextRunAt.LocalDateTime:dd.MM.yyyy HH:mm}";
        var details = new List<string> { "an " + item.ToAddresses, recurrence, status };
        details.Add($"{item.SentCount}× gesendet");
        if (!string.IsNullOrEmpty(item.LastError)) details.Add("Fehler: " + item.LastError);

        var toggle = new ToggleSwitch
        {
            IsOn = item.IsEnabled,
            OnContent = "An",
            OffContent = "Aus",
            MinWidth = 0
        };
        // Unlike the rule toggle, this handler reloads the list after saving, whether or not the
        // save succeeded, so the row shows the stored state.
        toggle.Toggled += async (_, _) =>
        {
            item.IsEnabled = toggle.IsOn;
            // Wer eine einmalige Nachricht mit überschrittenem Zeitpunkt wieder einschaltet,
            // will sie jetzt senden — nicht stillschweigend verfallen lassen.
            if (item.IsEnabled && item.Recurrence == ScheduleRecurrence.Once && item.NextRunAt < DateTimeOffset.UtcNow)
                item.NextRunAt = DateTimeOffset.UtcNow;
            await RunSafeAsync(() => _automation.SaveScheduledAsync(item), SchedStatusText).ConfigureAwait(true);
            await ReloadScheduledAsync().ConfigureAwait(true);
        };

        return Row(item.Name, string.Join(" · ", details), toggle,
            ("Bearbeiten", () => LoadScheduledIntoForm(item)),
            ("Löschen", async () =>
            {
                if (await RunSafeAsync(() => _automation.DeleteScheduledAsync(item.Id), SchedStatusText).ConfigureAwait(true))
                    await ReloadScheduledAsync().ConfigureAwait(true);
            }));
    }

    /// <summary>
    /// The account box is left unchanged here, and only the other fields are reset.
    /// </summary>
    private void ResetScheduledForm()
    {
        _editingScheduled = null;
        ScheduleFormTitle.Text = "NEUE GEPLANTE NACHRICHT";
        SchedNameBox.Text = string.Empty;
        SchedToBox.Text = string.Empty;
        SchedCcBox.Text = string.Empty;
        SchedSubjectBox.Text = string.Empty;
        SchedBodyBox.Text = string.Empty;
        // The default start is the next full hour. Example: at 14:35 the form shows today at
        // 15:00; at 23:20 it shows tomorrow at 00:00.
        var start = DateTime.Now.AddHours(1);
        SchedDate.Date = new DateTimeOffset(start.Date);
        SchedTime.Time = new TimeSpan(start.Hour, 0, 0);
        SchedRecurrenceBox.SelectedIndex = 0;
        SchedEndDate.Date = null;
        SchedCancelButton.Visibility = Visibility.Collapsed;
    }

    private void LoadScheduledIntoForm(ScheduledMessage item)
    {
        _editingScheduled = item;
        ScheduleFormTitle.Text = "GEPLANTE NACHRICHT BEARBEITEN";
        SchedNameBox.Text = item.Name;
        // There is no "all" entry in this box, so the index is used directly; an unknown account
        // falls back to the first one (0).
        SchedAccountBox.SelectedIndex = Math.Max(_accountList.ToList().FindIndex(a => a.Id == item.AccountId), 0);
        SchedToBox.Text = item.ToAddresses;
        SchedCcBox.Text = item.CcAddresses ?? string.Empty;
        SchedSubjectBox.Text = item.Subject;
        SchedBodyBox.Text = item.BodyText;
        // The stored time is converted to local time and then split into the date picker and the
        // time picker.
        var local = item.NextRunAt.ToLocalTime();
        SchedDate.Date = new DateTimeOffset(local.Date);
        SchedTime.Time = local.TimeOfDay;
        SchedRecurrenceBox.SelectedIndex = Array.FindIndex(RecurrenceLabels, r => r.Recurrence == item.Recurrence);
        // Shows the exclusive stored end as the inclusive last day, the reverse of the AddDays(1)
        // in SaveScheduled_Click.
        SchedEndDate.Date = item.EndAt?.ToLocalTime().AddDays(-1);
        SchedCancelButton.Visibility = Visibility.Visible;
    }

    private void CancelScheduled_Click(object sender, RoutedEventArgs e)
    {
        ResetScheduledForm();
        SchedStatusText.Text = string.Empty;
    }

    private async void SaveScheduled_Click(object sender, RoutedEventArgs e)
    {
        // A scheduled message needs a concrete account, so an empty box or an out-of-range index
        // stops the save.
        if (SchedAccountBox.SelectedIndex < 0 || SchedAccountBox.SelectedIndex >= _accountList.Count)
        {
            SchedStatusText.Text = "Bitte zuerst ein Postfach anlegen und auswählen.";
            return;
        }
        if (SchedDate.Date is not { } date)
        {
            SchedStatusText.Text = "Bitte ein Datum wählen.";
            return;
        }
        var item = _editingScheduled ?? new ScheduledMessage();
        item.Name = SchedNameBox.Text.Trim();
        item.AccountId = _accountList[SchedAccountBox.SelectedIndex].Id;
        item.ToAddresses = SchedToBox.Text.Trim();
        item.CcAddresses = NullIfBlank(SchedCcBox.Text);
        item.Subject = SchedSubjectBox.Text.Trim();
        item.BodyText = SchedBodyBox.Text;
        // With no recurrence selected, the message is saved as a one-time message.
        item.Recurrence = SchedRecurrenceBox.SelectedIndex >= 0 ? RecurrenceLabels[SchedRecurrenceBox.SelectedIndex].Recurrence : ScheduleRecurrence.Once;
        // The picked date and time are combined as local time. Example: the 10th plus 15:00 gives
        // the 10th at 15:00 with the local UTC offset.
        item.NextRunAt = new DateTimeOffset(DateTime.SpecifyKind(date.Date + SchedTime.Time, DateTimeKind.Local));
        item.EndAt = SchedEndDate.Date is { } endPick ? StartOfLocalDay(endPick).AddDays(1) : null;
        // Saving always re-enables the message, including a paused one that is being edited.
        item.IsEnabled = true;
        // The subject is required; the recipient and body text are saved as entered.
        if (string.IsNullOrWhiteSpace(item.Subject))
        {
            SchedStatusText.Text = "Bitte einen Betreff eingeben.";
            return;
        }
        if (await RunSafeAsync(() => _automation.SaveScheduledAsync(item), SchedStatusText).ConfigureAwait(true))
        {
            ResetScheduledForm();
            SchedStatusText.Text = "Gespeichert — die App sendet zum geplanten Zeitpunkt, solange sie läuft.";
            await ReloadScheduledAsync().ConfigureAwait(true);
        }
    }

    // ---- Protokoll ----
    private async Task ReloadLogAsync()
    {
        // Requests the log with a count of 40 and rebuilds the panel from it.
        var log = await _automation.GetLogAsync(40).ConfigureAwait(true);
        LogPanel.Children.Clear();
        if (log.Count == 0)
        {
            LogPanel.Children.Add(Hint("Noch keine Aktivität."));
            return;
        }
        foreach (var entry in log)
        {
            LogPanel.Children.Add(new TextBlock
            {
                Text = $"{entry.At.LocalDateTime:dd.MM. HH:mm}  {(entry.Success ? "✓" : "✗")}  {entry.Summary}",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources[entry.Success ? "NavyBrush" : "CoralBrush"]
            });
        }
    }

    private async void ClearLog_Click(object sender, RoutedEventArgs e)
    {
        // Errors while clearing appear in the rule status line; the log is reloaded either way.
        await RunSafeAsync(() => _automation.ClearLogAsync(), RuleStatusText).ConfigureAwait(true);
        await ReloadLogAsync().ConfigureAwait(true);
    }

    // ---- Gemeinsame Hilfsmethoden ----
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Nimmt das im Kalender gewählte Datum als Beginn dieses Tages in Ortszeit.
    /// </summary>
    private static DateTimeOffset StartOfLocalDay(DateTimeOffset picked) =>
        new(DateTime.SpecifyKind(picked.Date, DateTimeKind.Local));

    /// <summary>
    /// Builds the small muted text used for empty-list messages.
    /// </summary>
    private static TextBlock Hint(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["NavyMidBrush"]
        };
    }

    /// <summary>
    /// Runs the work and reports success. Any exception is caught, and its message is written to
    /// the given status text instead of being rethrown.
    /// </summary>
    private static async Task<bool> RunSafeAsync(Func<Task> work, TextBlock status)
    {
        try
        {
            await work().ConfigureAwait(true);
            return true;
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Overload for work that returns a value: the result is discarded and only success or failure
    /// is reported.
    /// </summary>
    private static async Task<bool> RunSafeAsync<T>(Func<Task<T>> work, TextBlock status)
    {
        return await RunSafeAsync(async () => { await work().ConfigureAwait(true); }, status).ConfigureAwait(true);
    }

    /// <summary>
    /// Builds a list row as a grid: a star-width text column, then auto-width columns for the
    /// toggle and up to two buttons.
    /// </summary>
    private static UIElement Row(string title, string subtitle, UIElement toggle,
        params (string Label, Action Click)[] buttons)
    {
        var grid = new Grid { ColumnSpacing = 8, Padding = new Thickness(0, 6, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.Resources["NavyBrush"],
            TextWrapping = TextWrapping.Wrap
        });
        text.Children.Add(new TextBlock
        {
            Text = subtitle,
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["NavyMidBrush"],
            TextWrapping = TextWrapping.Wrap
        });
        grid.Children.Add(text);

        // The toggle must be a FrameworkElement for this cast; Row is only called with
        // ToggleSwitch instances.
        Grid.SetColumn((FrameworkElement)toggle, 1);
        grid.Children.Add(toggle);

        // Only the first two buttons are placed, because the grid has columns 2 and 3 for them;
        // any further entries are ignored.
        for (var i = 0; i < buttons.Length && i < 2; i++)
        {
            var (label, click) = buttons[i];
            var button = new Button { Content = label, Padding = new Thickness(12, 4, 12, 4) };
            // Async lambdas passed as Action run as async void, so each button action handles its
            // own errors through RunSafeAsync.
            button.Click += (_, _) => click();
            Grid.SetColumn(button, 2 + i);
            grid.Children.Add(button);
        }
        return grid;
    }
}
