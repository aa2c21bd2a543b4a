/*
 * Drives the compose page: it loads accounts plus an optional stored draft or reply/forward
 * source, fills the fields, and only then marks the page loaded so that later edits count. Each
 * edit calls MarkDirty, which restarts a one-shot timer. When the timer fires, SaveDraftAsync
 * compares a field snapshot with the last saved one and writes through the draft service under a
 * one-slot semaphore, which discard and post-send deletion also take. An AI card turns keywords
 * and options into a suggested body and records the keep/discard decision. A spell coordinator
 * offers diffs for the subject and body paragraphs. Sending and scheduling set _closed so that no
 * later save recreates the draft.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using DalroLia.App.Controls;
using DalroLia.App.Navigation;
using DalroLia.App.Services;
using DalroLia.Core.Ai;
using DalroLia.Core.Automation;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using DalroLia.Core.Spelling;

namespace DalroLia.App.Views;

/// <summary>
/// Schreiben einer neuen Nachricht: Empfänger, Betreff, Text, Anhänge, Absenden/-planen
/// sowie die KI-Karte (Stichworte → Formulierungsvorschlag, immer nur als Entwurf).
/// </summary>
public sealed partial class ComposePage
{
    private readonly IEmailAccountService _accounts;
    private readonly IEmailSendService _send;
    private readonly IEmailInboxService _inbox;
    private readonly IEmailSignatureService _signatures;
    private readonly IReplySuggestionService _suggestions;
    private readonly IContactService _contacts;
    /// <summary>
    /// Holds only the attachments the user added or a forward brought in; inline pictures stay with
    /// the body editor and are merged in by AllAttachments, so the count and size shown by
    /// RefreshAttachmentLabel exclude them.
    /// </summary>
    private readonly List<ComposeAttachment> _attachments = [];
    /// <summary>
    /// Starts empty and is replaced by the navigation parameter, then patched from a resumed draft
    /// so that the reply and forward links survive reopening the window.
    /// </summary>
    private ComposeNavArgs _args = new();
    private IReadOnlyList<Account> _accountList = [];

    // KI-Stand: Vorschlag-ID + Originaltext (für accept_unchanged/accept_edited) + Optionen.
    private Guid? _pendingSuggestionId;
    private string _originalSuggestion = string.Empty;
    /// <summary>
    /// Language code detected in the replied-to message, or null when detection found nothing; it
    /// reaches the AI request only while the reply-language box is checked.
    /// </summary>
    private string? _replyLanguageCode;

    // Groq-Korrektur
    private bool _suppressAccountSignature;
    /// <summary>
    /// Field keys passed to the spell coordinator and carried on each suggestion; ShowCorrection
    /// and ApplyCorrection_Click branch on SubjectField, and everything else is treated as body.
    /// </summary>
    private const string SubjectField = "subject";
    private const string BodyField = "body";
    /// <summary>
    /// Both stay null when no correction client is registered, and QueueSpellCheck then returns at
    /// once.
    /// </summary>
    private readonly ISpellCorrectionClient? _spellClient;
    private readonly SpellCorrectionCoordinator? _spell;
    /// <summary>
    /// Becomes true only after the client reports it is configured. OnNavigatedFrom clears it, and
    /// QueueSpellCheck checks it again after its await, so a result that arrives after leaving the
    /// page is dropped.
    /// </summary>
    private bool _spellEnabled;
    /// <summary>
    /// The suggestion shown in the correction bar and, for body suggestions, the editor block it
    /// came from; a subject check passes a null block.
    /// </summary>
    private SpellSuggestion? _correction;
    private string? _correctionBlock;
    /// <summary>
    /// Serialises SaveDraftAsync, Discard_Click and DeleteDraftAfterSendAsync, so a timer save
    /// cannot write while the draft is being deleted, and two overlapping saves cannot each create
    /// a new draft.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    // Entwurfs-Autosave. Das Fenster wird nach dem Senden bzw. Planen verlassen — ein
    // laufendes Speichern darf den Entwurf dann nicht neu anlegen.
    private readonly IEmailDraftService _drafts;
    private readonly DispatcherQueueTimer _autosave;
    /// <summary>
    /// Null until the first successful save or a resume; later saves send it back so that the
    /// service stores the same draft instead of a new one.
    /// </summary>
    private Guid? _draftId;
    /// <summary>
    /// _loaded gates MarkDirty and the leave-time save until every field has been filled; _closed
    /// blocks both once the message was handed off or discarded.
    /// </summary>
    private bool _loaded;
    private bool _closed;
    /// <summary>
    /// Field snapshot of the last stored or loaded state; setting it to null forces the next save
    /// to write.
    /// </summary>
    private string? _lastSavedSnapshot;
    private static readonly TimeSpan AutosaveDelay = TimeSpan.FromSeconds(3);

    // KI-Karte: Provider, Ton/Länge/Haltung, Ausklappzustand, letzter Stand zum Verwerfen.
    private readonly IAiProviderResolver _aiResolver;
    /// <summary>
    /// Tone, length and stance for the AI request; each combo replaces it through a
    /// with-expression, so every change produces a new value instead of mutating a shared one.
    /// </summary>
    private DraftOptions _options = DraftOptions.Default;
    /// <summary>
    /// Blocks re-entry into GenerateSuggestionAsync and stops LoadAiPreferencesAsync from expanding
    /// the card while a draft is being generated.
    /// </summary>
    private bool _generating;
    private bool _showCc;
    private bool _showBcc;
    /// <summary>
    /// Body HTML from before the first suggestion of a round. The ??= assignment keeps the oldest
    /// value across regenerations, so Undo returns to the user's own text; CloseDraftBar clears it.
    /// </summary>
    private string? _htmlBeforeAi;

    // AI tone/length/stance + the draft box's expanded state are remembered across
    // sessions. These keys are distinct on purpose — reusing the ReplyAssist keys
    // would let the two cards overwrite each other's settings.
    private const string AiExpandedKey = "ui.compose.ai.expanded";
    private const string AiToneKey = "ui.compose.ai.tone";
    private const string AiLengthKey = "ui.compose.ai.length";
    private const string AiStanceKey = "ui.compose.ai.stance";
    /// <summary>
    /// True while stored AI options are applied, so the combo handlers do not write the same values
    /// straight back to settings.
    /// </summary>
    private bool _loadingAiPrefs;

    public ComposePage()
    {
        InitializeComponent();
        // Before anything else: IComponentConnector.Connect assigns the elements declared in
        // XAML, which are exactly what the card's handlers work on.
        SetUpAiCard();
        // Services are resolved from the application container after SetUpAiCard; the card setup
        // itself reads only _options and the XAML elements.
        _aiResolver = App.Services.GetRequiredService<IAiProviderResolver>();
        _drafts = App.Services.GetRequiredService<IEmailDraftService>();
        // One-shot timer on the UI dispatcher. MarkDirty restarts it, so a save happens only after
        // AutosaveDelay (3 s) without further edits. The tick discards the task, and
        // SaveDraftAsync catches and logs its own errors.
        _autosave = DispatcherQueue.CreateTimer();
        _autosave.Interval = AutosaveDelay;
        _autosave.IsRepeating = false;
        _autosave.Tick += (_, _) => _ = SaveDraftAsync().ConfigureAwait(true);
        _accounts = App.Services.GetRequiredService<IEmailAccountService>();
        _send = App.Services.GetRequiredService<IEmailSendService>();
        _inbox = App.Services.GetRequiredService<IEmailInboxService>();
        _signatures = App.Services.GetRequiredService<IEmailSignatureService>();
        _suggestions = App.Services.GetRequiredService<IReplySuggestionService>();
        _spellClient = App.Services.GetService<ISpellCorrectionClient>();
        // The coordinator exists only when a correction client is registered.
        _spell = _spellClient is null ? null : new SpellCorrectionCoordinator(_spellClient);
        _contacts = App.Services.GetRequiredService<IContactService>();
        foreach (var box in new[] { ToBox, CcBox, BccBox })
        {
            // Each box asks the contact service for up to 8 suggestions and passes every address
            // already in To, Cc and Bcc; AllRecipientAddresses is evaluated for each query, so it
            // reflects the current boxes.
            box.SuggestionProvider = (query, _, ct) => _contacts.SuggestAsync(query, AllRecipientAddresses(), 8, ct);
            box.RecipientsChanged += Recipients_Changed;
        }
        // Wiring lives in code-behind, never inside the Connected control.
        BodyEditor.ContentChanged += BodyEditor_ContentChanged;
        BodyEditor.ParagraphEdited += BodyEditor_ParagraphEdited;
        BodyEditor.AttachmentDropped += BodyEditor_AttachmentDropped;
        BodyEditor.StatusMessage += BodyEditor_StatusMessage;
        AccountCombo.SelectionChanged += AccountCombo_SelectionChanged;
        // Registered with handledEventsToo set to true, so drag events reach the page even after a
        // child control, such as the editor, has marked them handled.
        PageScroller.AddHandler(DragOverEvent, new DragEventHandler(Page_DragOver), true);
        PageScroller.AddHandler(DragLeaveEvent, new DragEventHandler(Page_DragLeave), true);
        PageScroller.AddHandler(DropEvent, new DragEventHandler(Page_Drop), true);
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Die Korrektur darf das Grammatik-Feld und `_spell` nicht mehr anfassen.
        _spellEnabled = false;
        _spell?.Cancel(SubjectField);
        _spell?.Cancel(BodyField);
        _autosave.Stop();
        // Beim Verlassen wird der Entwurf gespeichert und zum Weiterschreiben gemerkt.
        if (_loaded && !_closed)
        {
            // Not awaited: navigation goes on while the save runs, and SaveAndRememberAsync
            // records the draft id only if the save succeeds.
            _ = SaveAndRememberAsync();
        }
        // Cleared after the save has started, so change events raised while the page tears down no
        // longer arm the timer.
        _loaded = false;
    }

    /// <summary>
    /// Speichert den Entwurf und merkt ihn sich, zum Weitermachen mit «Schreiben».
    /// </summary>
    private async Task SaveAndRememberAsync()
    {
        // The id is remembered only when the write succeeded, an id exists, and the message was
        // not sent, scheduled or discarded meanwhile; OnNavigatedTo clears ComposeResume.DraftId
        // again on the next entry.
        if (await SaveDraftAsync(leaving: true).ConfigureAwait(true) && _draftId is { } id && !_closed)
        {
            ComposeResume.DraftId = id;
        }
    }
    // The draft box: tone/length/stance are persisted (one key per setting, so the
    // ReplyAssist card's values stay untouched), and the box starts collapsed — the
    // draft itself is the point; the options behind it are reference material.
    private void SetUpAiCard()
    {
        FillCombo<DraftTone>(ToneBox,
        [
            ("Freundlich", DraftTone.Friendly),
            ("Formell", DraftTone.Formal),
            ("Locker", DraftTone.Casual),
        ], () => _options.Tone, value => _options = _options with { Tone = value }, AiToneKey);
        FillCombo<DraftLength>(LengthBox,
        [
            ("Kurz", DraftLength.Short),
            ("Normal", DraftLength.Normal),
            ("Ausführlich", DraftLength.Detailed),
        ], () => _options.Length, value => _options = _options with { Length = value }, AiLengthKey);
        FillCombo<DraftStance>(StanceBox,
        [
            ("Neutral", DraftStance.Neutral),
            ("Zustimmend", DraftStance.Affirm),
            ("Ablehnend", DraftStance.Decline),
        ], () => _options.Stance, value => _options = _options with { Stance = value }, AiStanceKey);

        // The card starts collapsed. LoadAiPreferencesAsync runs without being awaited and may
        // expand it later if the stored state says so.
        SetAiExpanded(false);
        _ = LoadAiPreferencesAsync();

        // The whole window scrolls as one page: the header, recipients, card and draft box stay
        // above the editor — which owns its own internal scrolling and can therefore never be
        // pushed off the top.
        PageScroller.SizeChanged += (_, args) => PageStack.MinHeight = args.NewSize.Height;
    }

    // The ComboBox items are German labels; the enums underneath never change.
    private void FillCombo<T>(ComboBox box, (string Label, T Value)[] items, Func<T> current,
        Action<T> set, string settingKey) where T : struct, Enum
    {
        // Only the labels go into the combo; items keeps each label with its value in the same
        // order, so SelectedIndex maps straight back to the enum value.
        foreach (var (label, _) in items)
        {
            box.Items.Add(label);
        }

        // Preselects the entry equal to the current option. FindIndex returns -1 when nothing
        // matches, and Math.Max then falls back to the first entry.
        box.SelectedIndex = Math.Max(0, Array.FindIndex(items, i => EqualityComparer<T>.Default.Equals(i.Value, current())));
        // Each user change stores the enum name under settingKey. A failed write is only logged,
        // and the in-memory option stays changed for this session.
        box.SelectionChanged += async (_, _) =>
        {
            // An index of -1 occurs while the selection is cleared; during preference loading the
            // handler leaves before set, which is why LoadAiPreferencesAsync assigns _options
            // itself.
            if (box.SelectedIndex < 0 || _loadingAiPrefs)
            {
                return;
            }
            var value = items[box.SelectedIndex].Value;
            set(value);
            try
            {
                await App.Services.GetRequiredService<SettingsService>()
                    .SavePlainAsync(settingKey, value.ToString()).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLog.Warning("Einstellungen", "KI-Auswahl nicht gespeichert: " + ex.Message);
            }
        };
    }

    private async Task LoadAiPreferencesAsync()
    {
        try
        {
            var settings = App.Services.GetRequiredService<SettingsService>();
            // The combos selecting would persist right back what we just read, so the
            // write-back is suppressed while the stored values are applied.
            _loadingAiPrefs = true;
            // A missing or unparsable setting makes TryParse return false, so that option keeps
            // its default value.
            if (Enum.TryParse<DraftTone>(await settings.GetPlainAsync(AiToneKey).ConfigureAwait(true), out var tone))
            {
                _options = _options with { Tone = tone };
                // The enum's numeric value is used as the combo index, which requires each enum's
                // values to follow the same order as the items built in SetUpAiCard.
                ToneBox.SelectedIndex = (int)tone;
            }
            if (Enum.TryParse<DraftLength>(await settings.GetPlainAsync(AiLengthKey).ConfigureAwait(true), out var length))
            {
                _options = _options with { Length = length };
                LengthBox.SelectedIndex = (int)length;
            }
            if (Enum.TryParse<DraftStance>(await settings.GetPlainAsync(AiStanceKey).ConfigureAwait(true), out var stance))
            {
                _options = _options with { Stance = stance };
                StanceBox.SelectedIndex = (int)stance;
            }
            // Re-expand when the card was left expanded; once generation has begun or the
            // draft bar is showing, the expanded state is owned by GenerateSuggestionAsync.
            if (await settings.GetPlainAsync(AiExpandedKey).ConfigureAwait(true) == "1"
                && !_generating && DraftBar.Visibility != Visibility.Visible)
            {
                SetAiExpanded(true);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("Einstellungen", "KI-Einstellungen im Schreibfenster nicht geladen: " + ex.Message);
        }
        finally
        {
            _loadingAiPrefs = false;
        }
    }

    /// <summary>
    /// The draft surface is directly underneath and is what matters; everything that
    /// configuration-while-writing would show is collapsed behind in a compact bar.
    /// </summary>
    private void SetAiExpanded(bool expanded)
    {
        AiBody.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        AiSubtitleText.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        // The emblem scales with the bar rather than drawing one huge circle across a
        // tiny strip.
        AiIconCircle.Width = AiIconCircle.Height = expanded ? 40 : 28;
        // The radius is half the size so the emblem stays a circle at both sizes: 40 gives 20, and
        // 28 gives 14.
        AiIconCircle.CornerRadius = new CornerRadius(expanded ? 20 : 14);
        AiPanel.Padding = expanded
            ? new Thickness(16)
            : new Thickness(16, 8, 16, 8);
        AiToggleIcon.Glyph = expanded ? "\uE70E" : "\uE70D"; // ChevronUp / ChevronDown
        AutomationProperties.SetName(AiToggleButton, expanded ? "KI-Karte einklappen" : "KI-Karte ausklappen");
    }

    private async void AiToggle_Click(object sender, RoutedEventArgs e)
    {
        // The new state comes from the current visibility rather than from a field, so it stays
        // correct after GenerateSuggestionAsync has expanded or collapsed the card.
        var expand = AiBody.Visibility != Visibility.Visible;
        SetAiExpanded(expand);
        try
        {
            await App.Services.GetRequiredService<SettingsService>()
                .SavePlainAsync(AiExpandedKey, expand ? "1" : "0").ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppLog.Warning("Einstellungen", "KI-Karte: Zustand nicht gespeichert: " + ex.Message);
        }
    }

    // Opens the settings at the section holding the provider selector.
    private void OpenAiSettings_Click(object sender, RoutedEventArgs e)
    {
        if (App.MainWindowInstance is MainWindow window)
        {
            window.OpenSettingsSection("ai");
        }
    }

    /// <summary>
    /// The AI card is shown only while a real provider is configured; otherwise the card
    /// and the draft bar stay hidden.
    /// </summary>
    private async Task RefreshKeyHintAsync()
    {
        bool hasProvider;
        try
        {
            var providers = await _aiResolver.ListAvailableAsync().ConfigureAwait(true);
            // Demo alone does not count; any other provider kind makes the card visible. A failing
            // lookup is treated as having no provider.
            hasProvider = providers.Any(kind => kind != AiProviderKind.Demo);
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", "KI-Provider nicht ermittelt: " + ex.Message);
            hasProvider = false;
        }
        AiPanel.Visibility = hasProvider ? Visibility.Visible : Visibility.Collapsed;
        if (!hasProvider)
        {
            // Without a provider the draft bar is hidden as well, so no AI control stays on
            // screen.
            DraftBar.Visibility = Visibility.Collapsed;
        }
        KeyHint.Visibility = Visibility.Collapsed;
    }
    private void CloseCc_Click(object sender, RoutedEventArgs e)
    {
        _showCc = false;
        // The text is cleared because UpdateCcBccVisibility keeps a row visible while its box
        // holds text, even when the flag is false.
        CcBox.Text = string.Empty;
        UpdateCcBccVisibility();
    }

    private void CloseBcc_Click(object sender, RoutedEventArgs e)
    {
        _showBcc = false;
        BccBox.Text = string.Empty;
        UpdateCcBccVisibility();
    }

    private void ShowCc_Click(object sender, RoutedEventArgs e)
    {
        _showCc = true;
        UpdateCcBccVisibility();
        CcBox.FocusInput();
    }

    private void ShowBcc_Click(object sender, RoutedEventArgs e)
    {
        _showBcc = true;
        UpdateCcBccVisibility();
        BccBox.FocusInput();
    }

    private void UpdateCcBccVisibility()
    {
        // A row shows when the user opened it or when it already holds text, such as Cc from the
        // navigation args or a restored draft; its show button is hidden in exactly those cases.
        var showCc = _showCc || !string.IsNullOrWhiteSpace(CcBox.Text);
        var showBcc = _showBcc || !string.IsNullOrWhiteSpace(BccBox.Text);
        CcRow.Visibility = showCc ? Visibility.Visible : Visibility.Collapsed;
        BccRow.Visibility = showBcc ? Visibility.Visible : Visibility.Collapsed;
        ShowCcButton.Visibility = showCc ? Visibility.Collapsed : Visibility.Visible;
        ShowBccButton.Visibility = showBcc ? Visibility.Collapsed : Visibility.Visible;
    }
    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // A draft restored from local state writes into the page as if the user were typing —
        // that must neither save nor trigger Groq. These flags open the gates at the very end;
        // until then every autosave path returns immediately.
        base.OnNavigatedTo(e);
        // Cleared on entry so a remembered draft is offered once; OnNavigatedFrom sets it again if
        // this session leaves a draft behind.
        ComposeResume.DraftId = null;
        if (e.Parameter is ComposeNavArgs a)
        {
            _args = a;
        }

        // Snippets are loaded first so that typed triggers already expand while the body is being
        // filled and edited.
        await LoadSnippetsAsync().ConfigureAwait(true);

        DraftData? draft = null;
        if (_args.DraftId is { } resumeId)
        {
            try
            {
                draft = await _drafts.GetAsync(resumeId).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLog.Error("E-Mail", "Entwurf konnte nicht geladen werden.", ex);
            }
            // A null result covers both a failed load and a draft that no longer exists; the page
            // then continues as a fresh compose window.
            if (draft is null)
            {
                // The draft was deleted elsewhere, e.g. discarded; keep the window usable.
                StatusText.Text = Strings.Get("Compose_DraftNotFound");
            }
            else
            {
                _draftId = draft.Id;
                // The draft's account and reply/forward links override the navigation args, and
                // AutoSuggest is turned off, so reopening never generates a new suggestion over
                // stored text.
                _args.AccountId = draft.AccountId;
                _args.ReplyToThreadId = draft.ReplyToThreadId;
                _args.ForwardMessageId = draft.ForwardOfMessageId;
                _args.ForwardThreadId = draft.ForwardThreadId;
                _args.AutoSuggest = false;
            }
        }

        _accountList = await _accounts.ListEmailAccountsAsync().ConfigureAwait(true);
        AccountCombo.Items.Clear();
        foreach (var account in _accountList)
        {
            AccountCombo.Items.Add(account.DisplayName + " <" + account.AddressOrId + ">");
        }
        // With no account the page never calls MarkLoaded, so MarkDirty and the leave-time save do
        // nothing and nothing is stored.
        if (_accountList.Count == 0)
        {
            StatusText.Text = "Kein Konto — bitte zuerst eines hinzufügen.";
            return;
        }
        var index = 0;
        if (_args.AccountId is { } preferred)
        {
            // A preferred account that is no longer listed leaves index at 0, so the first account
            // is selected.
            var found = _accountList.ToList().FindIndex(a => a.Id == preferred);
            if (found >= 0)
            {
                index = found;
            }
        }
        // Suppressed: the initial selection must not apply the signature yet; that happens
        // once the body has been prefilled or restored.
        _suppressAccountSignature = true;
        AccountCombo.SelectedIndex = index;
        _suppressAccountSignature = false;

        if (draft is not null)
        {
            // The restore path returns here because RestoreDraftAsync enables correction and calls
            // MarkLoaded itself; the prefill, signature and auto-suggest steps below apply only to
            // a new message.
            await RestoreDraftAsync(draft).ConfigureAwait(true);
            return;
        }
        if (!string.IsNullOrWhiteSpace(_args.To))
        {
            ToBox.Text = _args.To;
        }

        if (!string.IsNullOrWhiteSpace(_args.Cc))
        {
            CcBox.Text = _args.Cc;
        }

        if (!string.IsNullOrWhiteSpace(_args.Subject))
        {
            SubjectBox.Text = _args.Subject;
        }

        if (_args.ReplyToThreadId is { } threadId)
        {
            await PrefillReplyAsync(threadId).ConfigureAwait(true);
        }

        if (_args.ForwardMessageId is { } messageId)
        {
            // Reply and forward can both be set; the forward prefill then empties To again after
            // the reply prefill may have filled it.
            await PrefillForwardAsync(messageId).ConfigureAwait(true);
        }

        // The signature is applied after any reply or forward content has been written, so it is
        // added to the final prefilled body.
        await ApplySignatureForSelectedAccountAsync().ConfigureAwait(true);
        RefreshAttachmentLabel();
        await EnableSpellCorrectionAsync().ConfigureAwait(true);
        // MarkLoaded comes after every programmatic fill, so none of these writes counted as
        // edits; the snapshot taken here is the baseline for the first autosave.
        MarkLoaded();
        UpdateCcBccVisibility();
        await RefreshKeyHintAsync().ConfigureAwait(true);
        if (_args.AutoSuggest)
        {
            // Runs after loading, so a generated suggestion that changes the body does count as an
            // edit and is autosaved.
            await GenerateSuggestionAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Re-opens a stored draft: every field, the attachments and the body together with the
    /// signature the account shows now.
    /// </summary>
    private async Task RestoreDraftAsync(DraftData draft)
    {
        ToBox.Text = draft.To;
        CcBox.Text = draft.Cc ?? string.Empty;
        BccBox.Text = draft.Bcc ?? string.Empty;
        UpdateCcBccVisibility();
        SetAiExpanded(false);
        // Shows or hides the AI card and the draft bar depending on whether a real provider is
        // available.
        RefreshKeyHintAsync();
        SubjectBox.Text = draft.Subject;

        _attachments.Clear();
        // The inline pictures live in the body and come back through it, exactly like most
        // drafts whose account signature carries an embedded logo. Listed twice they would
        // not just appear twice — a second CID reference cannot be added next to the first,
        // so the send would be rejected outright instead of going out.
        _attachments.AddRange(draft.Attachments.Where(a => !a.IsInline));
        RefreshAttachmentLabel();

        // The signature the account currently shows is handed over with the stored body.
        string? signature = null;
        try
        {
            signature = await _signatures.ResolveForAccountAsync(draft.AccountId).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", "Signatur für Entwurf nicht ermittelbar: " + ex.Message);
        }
        // Inline attachments go to the editor rather than the list, together with the signature
        // the account shows now instead of the one stored in the draft.
        BodyEditor.Load(draft.BodyHtml, draft.BodyText, draft.Attachments.Where(a => a.IsInline), signature);

        if (_args.ForwardMessageId is { } messageId)
        {
            // Only the preview of the original is rebuilt; the forwarded files are already among
            // the draft's stored attachments.
            await ShowForwardOriginalAsync(messageId).ConfigureAwait(true);
        }
        await EnableSpellCorrectionAsync().ConfigureAwait(true);
        MarkLoaded();
        // Shows the draft's own timestamp in local time with the general short pattern, because
        // restoring did not write anything.
        DraftStatusText.Text = Strings.Format("Compose_DraftSaved", draft.UpdatedAt.ToLocalTime().ToString("g"));
    }

    /// <summary>
    /// The window is field for field as on entry; only now may edits count as changes.
    /// </summary>
    private void MarkLoaded()
    {
        // The snapshot is taken before _loaded is set, so the restored or prefilled state becomes
        // the state that counts as already saved.
        _lastSavedSnapshot = Snapshot();
        _loaded = true;
    }

    private async Task PrefillReplyAsync(Guid threadId)
    {
        try
        {
            // Ensure the bodies are cached before the reply quotes them.
            try
            {
                // Runs on the thread pool. A failure only means the quote may lack the body text,
                // so it is logged and the prefill continues.
                await Task.Run(() => _inbox.EnsureBodiesAsync(threadId)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLog.Warning("E-Mail", "Text der beantworteten Nachricht nicht geladen: " + ex.Message);
            }

            var detail = await _inbox.GetThreadAsync(threadId).ConfigureAwait(true);
            if (detail is null)
            {
                return;
            }
            // Prefers the newest incoming message; a thread that holds only outgoing messages
            // falls back to its last message.
            var inbound = detail.Messages.LastOrDefault(m => m.Direction == MessageDirection.In)
                ?? detail.Messages.LastOrDefault();
            // To is filled only when the navigation args left it without recipients.
            if (inbound is not null && ToBox.Recipients.Count == 0)
            {
                // The display name is dropped when it only repeats the address, so the box does
                // not show the same text twice.
                var name = string.Equals(inbound.FromDisplay, inbound.FromAddress, StringComparison.OrdinalIgnoreCase)
                    ? null : inbound.FromDisplay;
                ToBox.Text = MailAddresses.Format(new MailAddress(name, inbound.FromAddress));
            }
            if (string.IsNullOrWhiteSpace(SubjectBox.Text))
            {
                // The Re: prefix is added once, with a case-insensitive check: "RE: Offer" stays
                // as it is, and "Offer" becomes "Re: Offer". A subject from the navigation args is
                // never replaced.
                SubjectBox.Text = detail.Subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase)
                    ? detail.Subject
                    : "Re: " + detail.Subject;
            }
            if (inbound is not null)
            {
                // An empty paragraph before the quote is the place to write.
                BodyEditor.SetContent("<div><br></div>" + ComposeHtml.ReplyQuote(inbound));
                await ShowReplyLanguageAsync(inbound).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", "Antwort-Vorbelegung unvollständig: " + ex.Message);
        }
    }

    private async Task ShowReplyLanguageAsync(MessageViewModel inbound)
    {
        // Detection reads the subject and the plain body together, skipping blank parts.
        var text = string.Join('\n', new[] { inbound.Subject, EmailHtml.SafePlainBody(inbound.BodyHtml, inbound.BodyText) }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
        var language = MailLanguages.Detect(text);
        _replyLanguageCode = language?.Code;
        ReplyLanguageCheck.IsChecked = false;
        ReplyLanguageCheck.Content = Strings.Get("Compose_ReplyInSenderLanguage");
        // The box starts unchecked and can be checked only when a language was detected;
        // GenerateSuggestionAsync adds the language instruction only while it is checked.
        ReplyLanguageCheck.IsEnabled = language is not null;
        ReplyLanguageText.Text = language is null
            ? Strings.Get("Compose_ReplyLanguageUnknown")
            : Strings.Format("Compose_DetectedLanguage", language.GermanName);
        var real = false;
        try
        {
            var providers = await App.Services.GetRequiredService<IAiProviderResolver>().ListAvailableAsync().ConfigureAwait(true);
            real = providers.Any(k => k != AiProviderKind.Demo);
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", "KI-Sprache nicht geprüft: " + ex.Message);
        }
        if (!real)
        {
            // With only the demo provider the hint is extended to say that answering in the
            // sender's language needs a real provider.
            ReplyLanguageText.Text += " " + Strings.Get("Compose_ReplyLanguageNeedsKey");
        }
        ReplyLanguageText.Visibility = Visibility.Visible;
        ReplyLanguageCheck.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Legt eine Weiterleitung als neue Nachricht an — mit dem Betreff und den Anhängen
    /// des Originals.
    /// </summary>
    private async Task PrefillForwardAsync(Guid messageId)
    {
        // Forward rules out answering back to the original sender (that would be the same
        // as a reply); the To box stays free so the user types the recipient themselves.
        ToBox.Text = string.Empty;
        try
        {
            var (original, threadSubject) = await ShowForwardOriginalAsync(messageId).ConfigureAwait(true);
            if (original is null)
            {
                return;
            }
            // Uses the message's own subject and falls back to the thread subject when it is
            // blank; EmailForward.Subject then forms the forward subject.
            SubjectBox.Text = EmailForward.Subject(string.IsNullOrWhiteSpace(original.Subject) ? threadSubject : original.Subject);
            if (original.HasAttachments)
            {
                AttachmentListText.Text = "Anhänge des Originals werden geladen…";
                // Files are fetched on the thread pool and then join the list as ordinary
                // attachments, so they can be removed like user-added ones.
                var files = await Task.Run(() => _inbox.EnsureAttachmentFilesAsync(messageId)).ConfigureAwait(true);
                foreach (var file in files)
                {
                    _attachments.Add(new ComposeAttachment
                    {
                        FileName = file.FileName,
                        Mime = file.Mime,
                        LocalPath = file.LocalPath,
                        Size = file.Size,
                    });
                }
                RefreshAttachmentLabel();
                // Compares against at least 1, so a message flagged with attachments but an empty
                // attachment list still warns when no file came back; for example, 3 listed and 2
                // fetched shows the warning.
                if (files.Count < System.Math.Max(1, original.Attachments.Count))
                {
                    StatusText.Text = "Nicht alle Anhänge des Originals sind verfügbar.";
                }
            }
        }
        catch (Exception ex)
        {
            RefreshAttachmentLabel();
            StatusText.Text = "Original/Anhänge konnten nicht geladen werden: " + ex.Message;
        }
    }

    /// <summary>
    /// Löst das Original auf (per Nachrichten-ID im weitergeleiteten Verlauf) und zeigt es
    /// im Vorschaubereich — sowohl bei der Erstbelegung als auch beim Wiederherstellen
    /// eines gespeicherten Entwurfs.
    /// </summary>
    private async Task<(MessageViewModel? Message, string Subject)> ShowForwardOriginalAsync(Guid messageId)
    {
        // The panel is made visible first so that the loading text appears while the thread is
        // fetched.
        ForwardPanel.Visibility = Visibility.Visible;
        ForwardViewer.SetBody(null, "Originalnachricht wird geladen…");
        try
        {
            // The message is looked up inside its thread, so without a forward thread id the
            // original cannot be shown at all.
            if (_args.ForwardThreadId is not { } threadId)
            {
                StatusText.Text = "Originalnachricht nicht gefunden.";
                return (null, string.Empty);
            }
            await Task.Run(() => _inbox.EnsureBodiesAsync(threadId)).ConfigureAwait(true);
            var detail = await Task.Run(() => _inbox.GetThreadAsync(threadId)).ConfigureAwait(true);
            var original = detail?.Messages.FirstOrDefault(m => m.Id == messageId);
            if (original is null)
            {
                StatusText.Text = "Originalnachricht nicht gefunden.";
                return (null, string.Empty);
            }
            // Die Kopfzeilen des Originals, je eine pro Zeile.
            ForwardHeaderText.Text = string.Join("\n", EmailForward.HeaderLines(original));
            ForwardViewer.SetBody(original.BodyHtml, original.BodyText);
            // detail is not null here, because original was found in its message list.
            return (original, detail!.Subject);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Originalnachricht konnte nicht geladen werden: " + ex.Message;
            return (null, string.Empty);
        }
    }

    private async void AccountCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // -1 occurs while the combo is empty or cleared; the range check also covers a list that
        // has been reloaded.
        if (AccountCombo.SelectedIndex < 0 || AccountCombo.SelectedIndex >= _accountList.Count)
        {
            return;
        }
        // Suppressed only while OnNavigatedTo selects the initial account — manual account
        // switches put the new account's signature into the body.
        if (!_suppressAccountSignature)
        {
            await ApplySignatureForSelectedAccountAsync().ConfigureAwait(true);
        }
        // An account change counts as an edit even while the signature is suppressed; before
        // MarkLoaded, MarkDirty does nothing anyway.
        MarkDirty();
    }

    /// <summary>
    /// Puts the selected account's signature into the body.
    /// </summary>
    private async Task ApplySignatureForSelectedAccountAsync()
    {
        if (AccountCombo.SelectedIndex < 0 || AccountCombo.SelectedIndex >= _accountList.Count)
        {
            return;
        }
        var account = _accountList[AccountCombo.SelectedIndex];
        // Resolves the signature for the selected account and lets the editor place it in the
        // body.
        var signature = await _signatures.ResolveForAccountAsync(account.Id).ConfigureAwait(true);
        await BodyEditor.SetSignatureAsync(signature).ConfigureAwait(true);
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (Frame.CanGoBack)
        {
            // Leaving through Back goes through OnNavigatedFrom, which saves the draft and
            // remembers it for resuming.
            Frame.GoBack();
        }
        else
        {
            Frame.Navigate(typeof(InboxPage));
        }
    }

    // ---- Anhänge ----

    private async void AddAttachment_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { "*" } };
            // In a desktop WinUI app the picker must be tied to the main window handle before it
            // can open.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindowInstance);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
            var files = await picker.PickMultipleFilesAsync();
            if (files is { Count: > 0 })
            {
                await AddFilesAsync(files).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("E-Mail", "Anhang hinzufügen", ex);
            StatusText.Text = Strings.Format("Compose_AttachmentFailed", ex.Message);
        }
    }
    private async Task AddFilesAsync(IEnumerable<StorageFile> files)
    {
        var added = 0;
        foreach (var file in files)
        {
            // Skips items without a file-system path and files already attached, comparing paths
            // without regard to case. Repeats within a single pick or drop are caught too, because
            // each file joins the list before the next one is checked.
            if (string.IsNullOrEmpty(file.Path) || _attachments.Any(a =>
                string.Equals(a.LocalPath, file.Path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // The display size comes from the file's basic properties.
            var properties = await file.GetBasicPropertiesAsync();
            _attachments.Add(new ComposeAttachment
            {
                FileName = file.Name,
                Mime = string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType,
                LocalPath = file.Path,
                Size = (long)properties.Size,
            });
            added++;
        }
        RefreshAttachmentLabel();
        // Only an actual addition arms the autosave; a pick that contained only duplicates changes
        // nothing.
        if (added > 0)
        {
            MarkDirty();
            AppLog.Info("E-Mail", Strings.Format("Compose_AttachmentsAdded", added));
        }
    }

    private void Page_DragOver(object sender, DragEventArgs e)
    {
        // Only drags carrying storage items are accepted; anything else is left unhandled for
        // other controls.
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            return;
        }
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = Strings.Get("Compose_DropCaption");
        e.DragUIOverride.IsCaptionVisible = true;
        e.DragUIOverride.IsGlyphVisible = true;
        e.Handled = true;
        SetDropHighlight(active: true);
    }

    private void Page_DragLeave(object sender, DragEventArgs e) => SetDropHighlight(active: false);

    private async void Page_Drop(object sender, DragEventArgs e)
    {
        SetDropHighlight(active: false);
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            return;
        }
        e.Handled = true;
        // The deferral keeps the drag data valid across the awaits and is completed in finally on
        // every path.
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            await AddFilesAsync(items.OfType<StorageFile>()).ConfigureAwait(true);
            // Folders are not expanded into their files; their names are reported in the status
            // line and the log.
            var skipped = items.OfType<StorageFolder>().Select(f => f.Name).ToList();
            if (skipped.Count > 0)
            {
                StatusText.Text = Strings.Format("Compose_FoldersSkipped", string.Join(", ", skipped));
                AppLog.Warning("E-Mail", StatusText.Text);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("E-Mail", "Anhang per Drag & Drop", ex);
            StatusText.Text = Strings.Format("Compose_AttachmentFailed", ex.Message);
        }
        finally
        {
            deferral.Complete();
        }
    }

    private void SetDropHighlight(bool active)
    {
        // Switches between the two theme brushes and widens the border while a drag hovers over
        // the page.
        AttachmentDropZone.BorderBrush = Application.Current.Resources[active ? "CoralBrush" : "IceBrush"] as Microsoft.UI.Xaml.Media.Brush;
        AttachmentDropZone.BorderThickness = new Thickness(active ? 2 : 1);
    }

    // ---- KI ----

    private async void GenerateSuggestion_Click(object sender, RoutedEventArgs e)
    {
        await GenerateSuggestionAsync().ConfigureAwait(true);
    }

    private async Task GenerateSuggestionAsync()
    {
        // A second click while a request is running is ignored; the button is also disabled until
        // the finally block runs.
        if (_generating)
        {
            return;
        }
        _generating = true;
        // The options stay visible while the draft is being generated.
        SetAiExpanded(true);
        GenerateButton.IsEnabled = false;
        GenerateRing.IsActive = true;
        GenerateRing.Visibility = Visibility.Visible;
        GenerateIcon.Visibility = Visibility.Collapsed;
        GenerateLabel.Text = "Entwurf wird erstellt…";

        try
        {
            AiStatusText.Text = string.Empty;
            // Keeps the body from before the first suggestion; a later regeneration does not
            // overwrite it with an earlier suggestion.
            _htmlBeforeAi ??= BodyEditor.EditorHtml;
            var keywords = KeywordsBox.Text;
            // An open draft bar means an earlier suggestion already sits in the body; it is
            // never sent along as incoming text.
            var blocked = _htmlBeforeAi is not null && DraftBar.Visibility == Visibility.Visible;

            // SourceMessageId is sent only for a forward, because a reply is identified through
            // ThreadId.
            var result = await _suggestions.GenerateAsync(new ReplySuggestRequest
            {
                ThreadId = _args.ReplyToThreadId,
                SourceMessageId = _args.ReplyToThreadId is null ? _args.ForwardMessageId : null,
                SubjectOverride = SubjectBox.Text?.Trim(),
                // The body's own text is sent along only for a new mail without keywords;
                // a reply or forward is read from its original.
                IncomingTextOverride = _args.ReplyToThreadId is not null || _args.ForwardMessageId is not null
                    || BodyEditor.IsBlank
                    || blocked
                    || !string.IsNullOrWhiteSpace(keywords)
                        ? null : BodyEditor.PlainText,
                Channel = "email",
                UserInstruction = KeywordDraft.Instruction(
                    keywords,
                    ReplyLanguageCheck.IsChecked == true ? MailLanguages.ReplyInstruction(_replyLanguageCode) : null,
                    _options),
            }).ConfigureAwait(true);

            // The id and the raw text are kept until RecordDecisionAsync reports whether the
            // suggestion was kept or discarded.
            _pendingSuggestionId = result.SuggestionId;
            // Der Originaltext des Vorschlags wird für die spätere Entscheidung gemerkt.
            _originalSuggestion = result.SuggestedText;
            // The suggestion is written into the editor as user text, which raises the editor's
            // change events like any other edit.
            await BodyEditor.SetUserTextAsync(result.SuggestedText).ConfigureAwait(true);
            DraftBar.Visibility = Visibility.Visible;
            AiStatusText.Text = result.StatusNote;
            // The draft is what matters now: everything the user has to choose or configure
            // goes away, and the surface directly underneath takes the space.
            SetAiExpanded(false);
        }
        catch (Exception ex)
        {
            AiStatusText.Text = "KI-Fehler: " + ex.Message;
        }
        finally
        {
            // The finally block resets the button, spinner and label on success and on failure, so
            // a failed request can simply be retried.
            _generating = false;
            GenerateButton.IsEnabled = true;
            GenerateRing.IsActive = false;
            GenerateRing.Visibility = Visibility.Collapsed;
            GenerateIcon.Visibility = Visibility.Visible;
            GenerateLabel.Text = "Entwurf erstellen";
        }
    }

    private async Task RecordDecisionAsync(SuggestionStatus status)
    {
        // Without a pending suggestion nothing is recorded, so sending a message that never used
        // the AI, or one already kept, reports nothing.
        if (_pendingSuggestionId is not { } id)
        {
            return;
        }
        var original = _originalSuggestion;
        // Cleared before the await, so a second call, such as Send right after Keep, cannot report
        // the same suggestion twice.
        _pendingSuggestionId = null;
        _originalSuggestion = string.Empty;
        try
        {
            // Only an accepted decision passes the original suggested text along; a discard passes
            // null.
            await _suggestions.DecideAsync(id, status,
                status == SuggestionStatus.Accepted ? original : null).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", "KI-Entscheidung nicht gespeichert: " + ex.Message);
        }
    }

    private void CloseDraftBar()
    {
        _htmlBeforeAi = null;
        DraftBar.Visibility = Visibility.Collapsed;
    }

    private async void KeepDraft_Click(object sender, RoutedEventArgs e)
    {
        await RecordDecisionAsync(SuggestionStatus.Accepted).ConfigureAwait(true);
        CloseDraftBar();
        AiStatusText.Text = string.Empty;
        StatusText.Text = Strings.Get("Compose_SuggestionAccepted");
    }

    private async void UndoDraft_Click(object sender, RoutedEventArgs e)
    {
        await RecordDecisionAsync(SuggestionStatus.Discarded).ConfigureAwait(true);
        // Puts back the body from before the first suggestion of this round, even after several
        // regenerations.
        if (_htmlBeforeAi is not null)
        {
            BodyEditor.SetContent(_htmlBeforeAi);
        }
        CloseDraftBar();
        AiStatusText.Text = "Entwurf entfernt.";
    }

    private async void Regenerate_Click(object sender, RoutedEventArgs e)
    {
        // The current suggestion is recorded as discarded before the next one is requested;
        // _htmlBeforeAi is kept, so Undo still reaches the body from before the AI.
        await RecordDecisionAsync(SuggestionStatus.Discarded).ConfigureAwait(true);
        await GenerateSuggestionAsync().ConfigureAwait(true);
    }
    private void SendLaterAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        // Marks the shortcut handled and opens the Send-later flyout as if the button had been
        // clicked.
        SendLaterButton.Flyout?.ShowAt(SendLaterButton);
    }

    /// <summary>
    /// A subject line is expected, but not mandatory: the dialog lets the user either go
    /// back and type one or send as-is.
    /// </summary>
    private async Task<bool> ConfirmSubjectAsync()
    {
        if (!string.IsNullOrWhiteSpace(SubjectBox.Text))
        {
            return true;
        }
        var dialog = new ContentDialog
        {
            Title = "Kein Betreff",
            Content = "Diese Nachricht hat keinen Betreff. Trotzdem senden?",
            PrimaryButtonText = "Betreff eingeben",
            SecondaryButtonText = "Trotzdem senden",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        var result = await dialog.ShowAsync();
        // Only the secondary button confirms. The primary button or dismissing the dialog returns
        // false and puts focus in the subject box.
        if (result == ContentDialogResult.Secondary)
        {
            return true;
        }
        SubjectBox.Focus(FocusState.Programmatic);
        return false;
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Recipient validation runs before the subject dialog, so the dialog appears only for a
        // message that could otherwise be sent.
        if (!TryValidateForSend() || !await ConfirmSubjectAsync().ConfigureAwait(true))
        {
            return;
        }
        // The timer is stopped so that no autosave starts while the send path saves and arms the
        // message itself.
        _autosave.Stop();
        // Sending counts a suggestion that is still pending as accepted.
        await RecordDecisionAsync(SuggestionStatus.Accepted).ConfigureAwait(true);
        try
        {
            StatusText.Text = "Sende…";
            var account = _accountList[AccountCombo.SelectedIndex];
            // The inline pictures persist before the draft is saved; the draft then
            // points at the very same files.
            await BodyEditor.FlushAsync().ConfigureAwait(true);
            // Clearing the snapshot forces SaveDraftAsync to write even if nothing changed since
            // the last autosave, so the stored draft matches what is sent.
            _lastSavedSnapshot = null;
            // Senden mit Rückgängig braucht einen gespeicherten Entwurf: scheitert das
            // Speichern, wird nichts gesendet.
            if (!await SaveDraftAsync().ConfigureAwait(true) || _draftId is not { } retainedDraftId)
            {
                StatusText.Text = "Der Entwurf konnte nicht gespeichert werden. Nichts wurde gesendet.";
                MarkDirty();
                return;
            }
            var undoRequest = BuildRequest(account);
            // The draft id goes with the request. When TryArm refuses because another message is
            // still pending, the draft stays, the page stays open, and MarkDirty re-arms the
            // autosave.
            if (!App.Services.GetRequiredService<UndoSendController>().TryArm(undoRequest, retainedDraftId))
            {
                StatusText.Text = "Es wird bereits eine Nachricht gesendet. Warte auf Rückgängig oder das Ende der Frist.";
                MarkDirty();
                return;
            }
            // _closed is set before navigating so that OnNavigatedFrom neither saves nor remembers
            // this draft for resuming.
            _closed = true;
            Frame.Navigate(typeof(InboxPage));
        }
        catch (Exception ex)
        {
            _closed = false;
            StatusText.Text = "Fehler: " + ex.Message;
            MarkDirty();
        }
    }

    private ComposeMessageRequest BuildRequest(Account account)
    {
        // To is passed as typed, blank Cc and Bcc become null, the subject is trimmed, and the
        // attachments include the editor's inline pictures.
        return new ComposeMessageRequest
        {
            AccountId = account.Id,
            To = ToBox.Text,
            Cc = NullIfBlank(CcBox.Text),
            Bcc = NullIfBlank(BccBox.Text),
            Subject = SubjectBox.Text?.Trim() ?? string.Empty,
            BodyText = BodyEditor.PlainText,
            BodyHtml = BodyEditor.StoredHtml,
            ReplyToThreadId = _args.ReplyToThreadId,
            ForwardOfMessageId = _args.ForwardMessageId,
            Attachments = AllAttachments(),
        };
    }

    /// <summary>
    /// Nach dem erfolgreichen Planen: Entwurf löschen und zurück in die Inbox.
    /// </summary>
    private async Task FinishComposeAsync()
    {
        // Erst den Entwurf löschen, dann die Sitzungsdateien des Editors.
        await DeleteDraftAfterSendAsync().ConfigureAwait(true);
        // The draft goes before the editor's session files, so no stored draft is left pointing at
        // deleted files.
        BodyEditor.DeleteSessionFiles();
        // Die Ordneransicht neu zählen lassen.
        InboxShellState.NotifyMailboxesChanged();
        // The success line must survive the window's own dismissal: a short, single-purpose
        // timer beats wiring a completion event through every sender path.
        await Task.Delay(400).ConfigureAwait(true);
        Frame.Navigate(typeof(InboxPage));
    }

    // ---- Später senden ----

    private void SendLaterMenu_Opening(object sender, object e)
    {
        // Rebuilt every time the flyout opens, so the offered times are computed from the current
        // clock.
        SendLaterMenu.Items.Clear();
        foreach (var (label, at) in LaterOptions.For(DateTime.Now))
        {
            var item = new MenuFlyoutItem { Text = $"{label}  ·  {at:ddd dd.MM. HH:mm}" };
            // The local DateTime from LaterOptions becomes a DateTimeOffset with the machine's
            // local offset.
            item.Click += async (_, _) => await ScheduleAsync(new DateTimeOffset(at)).ConfigureAwait(true);
            SendLaterMenu.Items.Add(item);
        }
        SendLaterMenu.Items.Add(new MenuFlyoutSeparator());
        var custom = new MenuFlyoutItem { Text = "Datum und Uhrzeit wählen …" };
        custom.Click += async (_, _) => await PickAndScheduleAsync().ConfigureAwait(true);
        SendLaterMenu.Items.Add(custom);
    }

    private async Task PickAndScheduleAsync()
    {
        var datePicker = new CalendarDatePicker { Header = "Datum" };
        datePicker.Date = DateTimeOffset.Now.AddHours(1);
        var timePicker = new TimePicker
        {
            Header = "Uhrzeit",
            ClockIdentifier = "24HourClock",
            MinuteIncrement = 5,
        };
        // Defaults to the next full hour: at 14:37 the time is 15:00 today. At 23:30 the date
        // picker moves to tomorrow and the hour becomes 0, giving tomorrow at 00:00.
        timePicker.Time = new TimeSpan(DateTime.Now.AddHours(1).Hour, 0, 0);
        var panel = new StackPanel { Spacing = 12, Children = { datePicker, timePicker } };
        var dialog = new ContentDialog
        {
            Title = "Später senden",
            Content = panel,
            PrimaryButtonText = "Planen",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || datePicker.Date is not { } date)
        {
            return;
        }
        // The picker date's own time of day is dropped and the chosen time is added; the result is
        // marked local before the offset is applied.
        var when = new DateTimeOffset(DateTime.SpecifyKind(date.Date + timePicker.Time, DateTimeKind.Local));
        // A moment equal to now counts as past as well; nothing is scheduled and the page stays
        // open.
        if (when <= DateTimeOffset.Now)
        {
            StatusText.Text = "Der Zeitpunkt liegt in der Vergangenheit.";
            return;
        }
        await ScheduleAsync(when).ConfigureAwait(true);
    }

    private async Task ScheduleAsync(DateTimeOffset at)
    {
        if (!TryValidateForSend() || !await ConfirmSubjectAsync().ConfigureAwait(true))
        {
            return;
        }
        // Scheduling hands the composed request to the database: nothing may keep
        // saving (or composing) once the window has let go of it.
        _autosave.Stop();
        // Unlike Send, _closed is set before any await, so edits during scheduling cannot re-arm
        // autosave; it is reset when scheduling fails.
        _closed = true;
        try
        {
            StatusText.Text = "Plane…";
            var account = _accountList[AccountCombo.SelectedIndex];
            // Wie beim Senden: den Editorinhalt zuerst festschreiben.
            await BodyEditor.FlushAsync().ConfigureAwait(true);
            // The complete request is handed over together with the target time.
            await App.Services.GetRequiredService<IAutomationService>()
                .ScheduleComposedAsync(BuildRequest(account), at).ConfigureAwait(true);
            StatusText.Text = $"Geplant für {at.LocalDateTime:dd.MM.yyyy HH:mm} — die App muss dann laufen.";
            // Deletes the draft and the session files, then returns to the inbox after a short
            // pause so the status line can be read.
            await FinishComposeAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _closed = false;
            StatusText.Text = "Fehler: " + ex.Message;
            MarkDirty();
        }
    }

    /// <summary>
    /// Checks account and recipients before sending; recipient text that was typed but never
    /// confirmed is committed first.
    /// </summary>
    private bool TryValidateForSend()
    {
        if (AccountCombo.SelectedIndex < 0 || AccountCombo.SelectedIndex >= _accountList.Count)
        {
            StatusText.Text = "Bitte ein Konto wählen.";
            return false;
        }
        foreach (var box in new[] { ToBox, CcBox, BccBox })
        {
            box.CommitPending();
        }
        // Invalid entries from all three boxes are reported together in one status line, separated
        // by commas.
        var invalid = ToBox.InvalidEntries.Concat(CcBox.InvalidEntries).Concat(BccBox.InvalidEntries).ToList();
        if (invalid.Count > 0)
        {
            StatusText.Text = Strings.Format("Compose_InvalidRecipientsSend", string.Join(", ", invalid));
            return false;
        }
        // At least one To recipient is required; Cc or Bcc alone is not enough.
        if (ToBox.Recipients.Count == 0)
        {
            StatusText.Text = Strings.Get("Compose_NoRecipient");
            ToBox.FocusInput();
            return false;
        }
        return true;
    }

    // ---- Groq-Korrektur (Rechtschreibung/Grammatik im Schreibfenster) ----

    private async Task EnableSpellCorrectionAsync()
    {
        try
        {
            // The flag becomes true only with a registered client that reports itself configured;
            // any exception leaves correction off.
            _spellEnabled = _spellClient is not null
                && await _spellClient.IsConfiguredAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _spellEnabled = false;
            StartupLog.Error("Groq-Korrektur", ex);
        }
    }

    private void SubjectBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        MarkDirty();
        // Text set by code while the box has no focus, as in a prefill or restore, still marks the
        // page dirty but is not sent for correction.
        if (SubjectBox.FocusState != FocusState.Unfocused)
        {
            QueueSpellCheck(SubjectField, SubjectBox.Text ?? string.Empty,
                SubjectBox.SelectionStart, null);
        }
    }

    private void BodyEditor_ContentChanged(object sender, EventArgs e) => MarkDirty();

    private void BodyEditor_ParagraphEdited(object sender, EditorParagraph paragraph)
    {
        // Typed snippet triggers expand first; an expanded paragraph queues no correction.
        if (BodyEditor.TryExpandTypedTrigger(paragraph.BlockId, paragraph.Text, paragraph.Caret))
        {
            MarkDirty();
            return;
        }
        // Each edited paragraph is checked separately, and its block id ties the answer to that
        // paragraph.
        QueueSpellCheck(BodyField, paragraph.Text, paragraph.Caret, paragraph.BlockId);
    }

    private async Task LoadSnippetsAsync()
    {
        try
        {
            var snippets = await App.Services.GetRequiredService<ITextSnippetService>().ListAsync();
            // Tokens are matched without regard to case. A duplicate token makes ToDictionary
            // throw, which ends in the catch block and leaves no snippets loaded.
            BodyEditor.SetSnippets(snippets.ToDictionary(s => s.Token, s => s.Body, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", "Textbausteine nicht geladen: " + ex.Message);
        }
    }

    /// <summary>
    /// An image dropped or pasted into the text is a real message part: it lands in the
    /// attachment list and goes out with the message.
    /// </summary>
    private void BodyEditor_AttachmentDropped(object? sender, ComposeAttachment attachment)
    {
        // The attachment joins the user list, so it counts in the label, in the snapshot and in
        // AllAttachments.
        _attachments.Add(attachment);
        RefreshAttachmentLabel();
        MarkDirty();
        AppLog.Info("E-Mail", Strings.Format("Compose_AttachmentsAdded", 1));
    }

    private void BodyEditor_StatusMessage(object? sender, string message)
    {
        StatusText.Text = message;
        AppLog.Warning("E-Mail", message);
    }

    private void Recipients_Changed(object? sender, EventArgs e)
    {
        UpdateCcBccVisibility();
        MarkDirty();
    }

    private IReadOnlyList<string> AllRecipientAddresses() =>
        [.. ToBox.Recipients.Concat(CcBox.Recipients).Concat(BccBox.Recipients).Select(r => r.Address)];

    private List<ComposeAttachment> AllAttachments() =>
        [.. _attachments, .. BodyEditor.InlineAttachments];

    private static string? NullIfBlank(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // ---- Entwurf ----

    private void MarkDirty()
    {
        if (!_loaded || _closed)
        {
            return;
        }
        // Stop followed by Start restarts the countdown: continuous typing keeps postponing the
        // save until 3 s pass without an edit.
        _autosave.Stop();
        _autosave.Start();
    }

    private Account? SelectedAccount() =>
        AccountCombo.SelectedIndex < 0 || AccountCombo.SelectedIndex >= _accountList.Count
            ? null
            : _accountList[AccountCombo.SelectedIndex];

    /// <summary>
    /// The fields an edit can touch — the basis for deciding whether saving is worth a write.
    /// </summary>
    private string Snapshot() => string.Join("\x1f",
        SelectedAccount()?.Id.ToString("N") ?? string.Empty,
        ToBox.Text, CcBox.Text, BccBox.Text, SubjectBox.Text ?? string.Empty,
        BodyEditor.ChangeCount.ToString(CultureInfo.InvariantCulture),
        string.Join("|", _attachments.Select(a => a.LocalPath)));

    /// <summary>
    /// Saves the draft when something changed since the last save.
    /// </summary>
    /// <param name="leaving">True when the page is being left.</param>
    /// <returns>True when the current state is stored.</returns>
    private async Task<bool> SaveDraftAsync(bool leaving = false)
    {
        // Waits for any running save, discard or post-send delete, so every write sees the draft
        // id left by the previous one.
        await _saveGate.WaitAsync().ConfigureAwait(true);
        try
        {
            var snapshot = Snapshot();
            if (snapshot == _lastSavedSnapshot)
            {
                // An unchanged state counts as already stored and returns true without writing;
                // Send forces a write by clearing the snapshot first.
                return true;
            }
            var data = new DraftData
            {
                AccountId = SelectedAccount()?.Id ?? Guid.Empty,
                To = ToBox.Text,
                Cc = NullIfBlank(CcBox.Text),
                Bcc = NullIfBlank(BccBox.Text),
                Subject = SubjectBox.Text?.Trim() ?? string.Empty,
                BodyText = BodyEditor.PlainText,
                BodyHtml = BodyEditor.StoredHtml,
                ReplyToThreadId = _args.ReplyToThreadId,
                ForwardOfMessageId = _args.ForwardMessageId,
                ForwardThreadId = _args.ForwardThreadId,
                Attachments = AllAttachments(),
            };
            if (_draftId is { } existingId)
            {
                data.Id = existingId;
            }
            var saved = await _drafts.SaveAsync(data).ConfigureAwait(true);
            if (saved.DraftId is not { } id)
            {
                // Without an id the service stored nothing; its warning or server status is
                // logged, and the old snapshot stays so the next save retries.
                AppLog.Warning("E-Mail", "Entwurf nicht gespeichert: " + (saved.Warning ?? saved.Server.ToString()));
                return false;
            }
            _draftId = id;
            // The snapshot taken before the awaited write is the one recorded, so edits made
            // during the write still differ from it and are saved on the next tick.
            _lastSavedSnapshot = snapshot;
            DraftStatusText.Text = Strings.Format("Compose_DraftSaved", DateTime.Now.ToString("t"));
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", "Entwurfsspeichern: " + ex.Message);
            return false;
        }
        finally
        {
            _saveGate.Release();
        }
    }

    private async void Discard_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = Strings.Get("Compose_DiscardTitle"),
            Content = new TextBlock
            {
                Text = Strings.Get("Compose_DiscardBody"),
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = Strings.Get("Compose_DiscardConfirm"),
            CloseButtonText = Strings.Get("Compose_DiscardCancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        try
        {
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("E-Mail", "Verwerfen-Dialog konnte nicht angezeigt werden.", ex);
            return;
        }
        // _closed and the timer stop come before waiting on the gate; a save already running
        // finishes first, and the draft it may have created is then deleted.
        _closed = true;
        _autosave.Stop();
        await _saveGate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (_draftId is { } id)
            {
                await _drafts.DeleteAsync(id).ConfigureAwait(true);
                _draftId = null;
                // Only a real deletion asks the mailbox views to recount.
                InboxShellState.NotifyMailboxesChanged();
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("E-Mail", "Entwurf konnte nicht verworfen werden.", ex);
        }
        finally
        {
            _saveGate.Release();
        }
        // The editor's session files are removed even when deleting the draft failed.
        BodyEditor.DeleteSessionFiles();
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
        }
        else
        {
            Frame.Navigate(typeof(InboxPage));
        }
    }

    private async Task DeleteDraftAfterSendAsync()
    {
        // Takes the same gate as saving, so a save that is still running cannot recreate the draft
        // after it has been deleted.
        await _saveGate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (_draftId is { } id)
            {
                await _drafts.DeleteAsync(id).ConfigureAwait(true);
                _draftId = null;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", "Entwurf nach dem Senden nicht gelöscht: " + ex.Message);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    private async void QueueSpellCheck(string field, string text, int caret, string? blockId)
    {
        if (!_spellEnabled || _spell is null)
        {
            return;
        }
        // A shown suggestion for the same field and block that no longer fits the new text is
        // hidden before the next check starts.
        if (_correction is not null && _correction.Field == field && _correctionBlock == blockId && !_correction.IsStillApplicable(text))
        {
            HideCorrection();
        }
        SpellCheckOutcome outcome;
        try
        {
            // The coordinator decides from field, text and caret whether a suggestion, a failure
            // or no change comes back.
            outcome = await _spell.TextChangedAsync(field, text, caret).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StartupLog.Error("Groq-Korrektur", ex);
            return;
        }
        // The page may have been left during the await; the answer is then ignored.
        if (!_spellEnabled)
        {
            return;
        }
        switch (outcome.Status)
        {
            case SpellCheckStatus.Suggestion when
                field != SubjectField || outcome.Suggestion!.IsStillApplicable(SubjectBox.Text ?? string.Empty):
                CorrectionStatusText.Visibility = Visibility.Collapsed;
                _correctionBlock = blockId;
                ShowCorrection(outcome.Suggestion!);
                break;
            case SpellCheckStatus.Failed:
                AppLog.Warning("E-Mail", "KI-Korrektur nicht verfügbar: " + outcome.Error);
                // A diagnosis, not the raw request dump.
                CorrectionStatusText.Text = Strings.Format("Compose_CorrectionFailed", SpellErrorText.Friendly(outcome.Error));
                CorrectionStatusText.Visibility = Visibility.Visible;
                break;
            case SpellCheckStatus.NoChange:
                CorrectionStatusText.Visibility = Visibility.Collapsed;
                break;
        }
    }

    private void ShowCorrection(SpellSuggestion suggestion)
    {
        _correction = suggestion;
        CorrectionTitle.Text = Strings.Get("Compose_CorrectionTitle") + " · "
            + Strings.Get(suggestion.Field == SubjectField
                ? "Compose_CorrectionSubject" : "Compose_CorrectionBody");
        CorrectionDiffText.Inlines.Clear();
        foreach (var segment in suggestion.Diff)
        {
            // Line endings are normalised to \n so that a Windows or old Mac line break shows as a
            // single break.
            var run = new Microsoft.UI.Xaml.Documents.Run { Text = segment.Text.Replace("\r\n", "\n").Replace('\r', '\n') };
            // Removed text is struck through in the theme's coral brush, added text is semibold in
            // a fixed colour, and unchanged segments keep the default style.
            switch (segment.Kind)
            {
                case DiffKind.Removed:
                    run.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
                    run.Foreground = Application.Current.Resources["CoralBrush"] as Microsoft.UI.Xaml.Media.Brush;
                    break;
                case DiffKind.Added:
                    run.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
                    run.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                        Windows.UI.Color.FromArgb(255, 0x1E, 0x7B, 0x4A));
                    break;
            }
            CorrectionDiffText.Inlines.Add(run);
        }
        CorrectionBar.Visibility = Visibility.Visible;
    }

    private void HideCorrection()
    {
        _correction = null;
        CorrectionBar.Visibility = Visibility.Collapsed;
        CorrectionDiffText.Inlines.Clear();
    }

    private async void ApplyCorrection_Click(object sender, RoutedEventArgs e)
    {
        // Captured before HideCorrection, which clears both _correction and the bar.
        var shown = _correction;
        if (shown is null)
        {
            HideCorrection();
            return;
        }
        var block = _correctionBlock;
        HideCorrection();

        var applied = false;
        if (shown.Field == SubjectField)
        {
            // The suggestion is applied to the subject as it is now; the returned caret is clamped
            // to the new length before focus returns to the box.
            applied = shown.TryApply(SubjectBox.Text ?? string.Empty, out var corrected, out var corrCaret);
            if (applied)
            {
                SubjectBox.Text = corrected!;
                SubjectBox.SelectionStart = Math.Min(corrCaret, corrected!.Length);
                SubjectBox.Focus(FocusState.Programmatic);
            }
        }
        else
        {
            try
            {
                // The body is corrected through the editor, using the block id stored when the
                // suggestion was shown.
                applied = await BodyEditor.ApplyCorrectionAsync(shown, block).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLog.Warning("E-Mail", "Korrektur nicht übernommen: " + ex.Message);
            }
        }
        if (!applied)
        {
            // A suggestion that no longer matched, or whose application failed, is reported as
            // outdated instead of changing text.
            CorrectionStatusText.Text = Strings.Get("Compose_CorrectionOutdated");
            CorrectionStatusText.Visibility = Visibility.Visible;
        }
    }

    private void DismissCorrection_Click(object sender, RoutedEventArgs e) => HideCorrection();

    private void RefreshAttachmentLabel()
    {
        // Counts and sums only the listed attachments, for example "2 · " followed by the
        // formatted total size of both files.
        AttachmentListText.Text = _attachments.Count == 0
            ? Strings.Get("Compose_NoAttachments")
            : $"{_attachments.Count} · {MailAttachments.FormatSize(_attachments.Sum(a => a.Size))}";
        // The rows are rebuilt from scratch on every change, so the panel always mirrors the list.
        AttachmentPanel.Children.Clear();
        foreach (var attachment in _attachments)
        {
            AttachmentPanel.Children.Add(BuildAttachmentRow(attachment));
        }
    }

    private Grid BuildAttachmentRow(ComposeAttachment attachment)
    {
        // Three columns: a fixed icon, the name filling the space in between, and the remove
        // button on the right.
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new FontIcon
        {
            Glyph = "\uE723",
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Application.Current.Resources["NavyBrush"] as Microsoft.UI.Xaml.Media.Brush,
        });
        var name = new TextBlock
        {
            Text = attachment.FileName + " (" + MailAttachments.FormatSize(attachment.Size) + ")",
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Application.Current.Resources["NavyBrush"] as Microsoft.UI.Xaml.Media.Brush,
        };
        // The full path is shown as a tooltip.
        ToolTipService.SetToolTip(name, attachment.LocalPath);
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);
        var remove = new Button
        {
            Content = new FontIcon { Glyph = "\uE711", FontSize = 12 },
            Padding = new Thickness(6, 4, 6, 4),
            MinWidth = 0,
            MinHeight = 0,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            BorderThickness = new Thickness(0),
        };
        Loc.Apply(remove, "Compose_RemoveAttachment");
        // The handler captures this attachment object, so Remove takes out exactly this entry even
        // when two entries share a path; the label and rows are then rebuilt and autosave is
        // armed.
        remove.Click += (_, _) =>
        {
            _attachments.Remove(attachment);
            RefreshAttachmentLabel();
            MarkDirty();
        };
        Grid.SetColumn(remove, 2);
        grid.Children.Add(remove);
        return grid;
    }
}
