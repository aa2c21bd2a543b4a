/*
 * Lets the user create or edit a mail account: they pick a provider, or the page detects one from
 * the address, then enter servers and credentials, and the connection is tested before anything is
 * stored. Navigating here with an account id switches to edit mode. Edit mode locks the provider
 * and fills the form from the stored account and credentials. Without an id, each change to the
 * address runs provider detection: known domains are matched at once, and other domains go to a
 * delayed domain probe. Sign-in, test and save share one busy flag and one cancellation source
 * through BeginOperation and EndOperation. After a successful save the page leaves a one-shot
 * notice in a static field, starts a background first sync for new accounts and returns to
 * settings if it is still displayed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using DalroLia.App.Navigation;
using DalroLia.App.Services;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;

namespace DalroLia.App.Views;

public sealed partial class AddAccountPage : Page
{
    /// <summary>
    /// Shown as the Client ID placeholder; when editing, a stored client id equal to it
    /// (case-insensitive, trimmed) is displayed as an empty box instead of as text.
    /// </summary>
    private const string MicrosoftDefaultClientId = "00000000-0000-0000-0000-000000000000";
    private const string MicrosoftDefaultTenant = "common";
    /// <summary>
    /// Debounce for the domain probe: each keystroke cancels the pending wait, so only text left
    /// unchanged for this long reaches the network probe.
    /// </summary>
    private static readonly TimeSpan DetectionDelay = TimeSpan.FromMilliseconds(600);
    /// <summary>
    /// Static so the notice outlives this page instance after navigation; read and cleared in one
    /// step by TakeSavedNotice.
    /// </summary>
    private static string? s_savedNotice;
    private readonly IEmailAccountService _accounts;
    private readonly IEmailInboxService _inbox;
    private readonly IEmailCredentialStore _credentials;
    private readonly IEmailConnectionTester _connectionTester;
    private readonly IEmailOAuthTokenProvider _oauthTokens;
    private readonly IMailDomainProbe _domainProbe;
    /// <summary>
    /// Non-null means edit mode: detection and server presets are skipped, manual combo changes do
    /// not pin, and the id goes to PreviewCredentialsAsync.
    /// </summary>
    private Guid? _editingAccountId;
    private bool _isShown;
    private bool _busy;
    /// <summary>
    /// Source for the current sign-in, test or save; cancelled by leaving the page or by the cancel
    /// button, disposed and cleared by EndOperation.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    /// <summary>
    /// Source for the pending debounced domain probe; replaced on every address change.
    /// </summary>
    private CancellationTokenSource? _detectCts;
    /// <summary>
    /// Set in edit mode; SelectedTag then follows this provider and ignores the combo.
    /// </summary>
    private AccountProvider? _lockedProvider;
    /// <summary>
    /// Set once the user picks a provider by hand, which stops further detection until the page is
    /// entered again in add mode.
    /// </summary>
    private bool _providerPinned;
    /// <summary>
    /// True only while detection itself changes the combo, so the SelectionChanged handler does not
    /// mistake it for a user choice.
    /// </summary>
    private bool _applyingDetection;
    /// <summary>
    /// Last port passed to SetSecurity; PortFor keeps it while the security choice still matches,
    /// so a non-standard port such as 1993 survives a save.
    /// </summary>
    private int _loadedImapPort;
    private int _loadedSmtpPort;

    public AddAccountPage()
    {
        // Services are resolved from the application container after InitializeComponent, which
        // creates the named controls used below.
        InitializeComponent();
        _accounts = App.Services.GetRequiredService<IEmailAccountService>();
        _inbox = App.Services.GetRequiredService<IEmailInboxService>();
        _credentials = App.Services.GetRequiredService<IEmailCredentialStore>();
        _connectionTester = App.Services.GetRequiredService<IEmailConnectionTester>();
        _oauthTokens = App.Services.GetRequiredService<IEmailOAuthTokenProvider>();
        _domainProbe = App.Services.GetRequiredService<IMailDomainProbe>();
        MicrosoftPasswordHint.Text = Strings.Get("Account_MicrosoftPasswordHint");
        GmailHintText.Text = Strings.Get("Account_GmailAppPasswordHint");
        GmailAppPasswordLink.Content = Strings.Get("Account_GmailAppPasswordLink");
        GmailAppPasswordLink.NavigateUri = new Uri("https://myaccount.google.com/apppasswords");
        ClientIdBox.PlaceholderText = MicrosoftDefaultClientId;
        TenantBox.PlaceholderText = MicrosoftDefaultTenant;
        ProviderCombo.SelectionChanged += ProviderCombo_SelectionChanged;
        // Host box changes re-evaluate the auth panels because an IMAP account with Microsoft
        // hosts switches to the OAuth sign-in.
        EmailBox.TextChanged += (_, _) => DetectProvider();
        ImapHostBox.TextChanged += (_, _) => ApplyAuthVisibility();
        SmtpHostBox.TextChanged += (_, _) => ApplyAuthVisibility();
        // Applies presets and panel visibility for the initially selected provider before the
        // first navigation.
        ApplyProviderSelection();
    }

    /// <summary>Einmaliger Hinweis, vorbefüllt nach dem Speichern.</summary>
    public static string? TakeSavedNotice() => Interlocked.Exchange(ref s_savedNotice, null);

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Clearing this flag makes later dialogs and delayed navigation from still-running tasks
        // do nothing.
        _isShown = false;
        _operationCts?.Cancel();
        _detectCts?.Cancel();
    }

    /// <summary>
    /// Must be async void as a navigation override, so every failure is caught here and shown in
    /// the status text instead of escaping.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _isShown = true;
        try
        {
            if (TryParseAccountId(e.Parameter, out var toEdit))
            {
                await LoadForEditAsync(toEdit).ConfigureAwait(true);
            }
            else
            {
                // Add mode resets the edit and pin state left by an earlier visit; the text boxes
                // themselves are not cleared here.
                _editingAccountId = null;
                _lockedProvider = null;
                _providerPinned = false;
                PageTitle.Text = "KONTO HINZUFÜGEN";
                SaveButton.Content = "Konto anlegen";
                ProviderCombo.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Konto laden: " + ex.Message;
        }
    }

    /// <summary>
    /// Accepts a Guid or a string in the 32-digit "N" form, which is what OfferEditExistingAsync
    /// passes, or any form Guid.TryParse understands.
    /// </summary>
    private static bool TryParseAccountId(object? parameter, out Guid accountId)
    {
        if (parameter is Guid guid)
        {
            accountId = guid;
            return true;
        }

        if (parameter is string text
            && (Guid.TryParseExact(text, "N", out accountId) || Guid.TryParse(text, out accountId)))
        {
            return true;
        }

        accountId = default;
        return false;
    }

    /// <summary>
    /// Only these three providers can be edited here; a missing account or any other provider is
    /// reported as not found and the form stays in add state.
    /// </summary>
    private async Task LoadForEditAsync(Guid accountId)
    {
        var account = await _accounts.GetAsync(accountId).ConfigureAwait(true);
        if (account is null || account.Provider is not (AccountProvider.Ms365
            or AccountProvider.Gmail or AccountProvider.Imap))
        {
            StatusText.Text = "Konto nicht gefunden.";
            return;
        }

        // Edit state is set before the boxes are filled, so the EmailBox change does not start
        // detection and SelectTag does not pin the provider or apply presets.
        _editingAccountId = accountId;
        _lockedProvider = account.Provider;
        PageTitle.Text = "KONTO BEARBEITEN";
        SaveButton.Content = "Änderungen speichern";
        ProviderCombo.IsEnabled = false;

        DisplayNameBox.Text = account.DisplayName;
        EmailBox.Text = account.AddressOrId;
        AutoBccBox.Text = account.AutoBcc ?? string.Empty;
        SelectTag(TagFor(account.Provider));
        ApplyProviderSelection();

        // The stored password is never put back into the box; only the placeholder shows that one
        // exists.
        var credentials = await _credentials.TryGetAsync(accountId).ConfigureAwait(true);
        if (credentials is not null)
        {
            ClientIdBox.Text = string.Equals(
                credentials.OAuthClientId?.Trim(), MicrosoftDefaultClientId,
                StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : credentials.OAuthClientId ?? string.Empty;
            TenantBox.Text = credentials.OAuthTenant ?? string.Empty;
            ImapHostBox.Text = credentials.ImapHost ?? string.Empty;
            SmtpHostBox.Text = credentials.SmtpHost ?? string.Empty;
            // A stored port of zero or less falls back to 993 for IMAP and 587 for SMTP before the
            // security box is chosen.
            SetSecurity(ImapSecurityBox, credentials.ImapPort > 0 ? credentials.ImapPort : 993, imap: true);
            SetSecurity(SmtpSecurityBox, credentials.SmtpPort > 0 ? credentials.SmtpPort : 587, imap: false);
            // The username box is left empty when it equals the address, so the draft sends a null
            // username for the common case.
            UsernameBox.Text = string.Equals(credentials.Username, account.AddressOrId,
                StringComparison.OrdinalIgnoreCase) ? string.Empty : credentials.Username ?? string.Empty;
            if (!string.IsNullOrEmpty(credentials.Password))
            {
                PasswordBox.PlaceholderText = "•••• gespeichert (neu eingeben zum Überschreiben)";
            }
        }

        // Runs after the hosts are filled, because IMAP with Microsoft hosts must show the OAuth
        // panel rather than the password field.
        ApplyAuthVisibility();
        if (credentials is not null && EmailAuthPolicy.IsBlockedMicrosoftPassword(credentials))
        {
            StatusText.Text = "Microsoft erlaubt keine Passwort-Anmeldung mehr — das Konto meldet sich jetzt über Microsoft an. „Bei Microsoft anmelden“ und speichern.";
        }
    }

    /// <summary>
    /// In edit mode the locked provider wins; otherwise the tag of the selected combo item, and
    /// "ms365" when nothing usable is selected.
    /// </summary>
    private string SelectedTag => _lockedProvider is { } locked
        ? TagFor(locked)
        : ((ProviderCombo.SelectedItem as ComboBoxItem)?.Tag as string) ?? "ms365";

    /// <summary>
    /// Every provider other than Ms365 and Gmail maps to the generic "imap" form.
    /// </summary>
    private static string TagFor(AccountProvider provider) => provider switch
    {
        AccountProvider.Ms365 => "ms365",
        AccountProvider.Gmail => "gmail",
        _ => "imap",
    };

    /// <summary>Microsoft-OAuth 2.0-Modus: Outlook.com/Hotmail/MS365 und Exchange-Online-Hosts.</summary>
    private bool IsMicrosoftSelection(string tag) => tag switch
    {
        "ms365" => true,
        "imap" => EmailAuthPolicy.IsMicrosoftAccount(AccountProvider.Imap, ImapHostBox?.Text, SmtpHostBox?.Text),
        _ => false,
    };

    /// <summary>
    /// Returns quietly while any of the panels is still null, so calls made before the controls
    /// exist do nothing.
    /// </summary>
    private void ApplyAuthVisibility()
    {
        if (MicrosoftOAuthPanel is null || MicrosoftAdvancedPanel is null || PasswordPanel is null
            || GmailHintPanel is null)
        {
            return;
        }

        var tag = SelectedTag;
        var microsoft = IsMicrosoftSelection(tag);
        MicrosoftOAuthPanel.Visibility = microsoft ? Visibility.Visible : Visibility.Collapsed;
        MicrosoftAdvancedPanel.Visibility = microsoft ? Visibility.Visible : Visibility.Collapsed;
        // Password entry appears only for Gmail and for IMAP without Microsoft hosts; IMAP with
        // Microsoft hosts shows the OAuth panels like "ms365".
        PasswordPanel.Visibility = !microsoft && tag is "gmail" or "imap" ? Visibility.Visible : Visibility.Collapsed;
        GmailHintPanel.Visibility = tag == "gmail" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Runs on every address change; skipped in edit mode or after a manual pick, and the previous
    /// probe is cancelled first so older results cannot arrive late.
    /// </summary>
    private void DetectProvider()
    {
        if (_editingAccountId is not null || _providerPinned || DetectionText is null)
        {
            return;
        }

        _detectCts?.Cancel();
        _detectCts = null;
        var address = EmailBox.Text;

        // A known domain is applied at once without any network probe or delay.
        var fromDomain = MailProviderDetection.FromKnownDomain(address);
        if (fromDomain != MailProviderKind.Unknown)
        {
            ApplyDetectedProvider(fromDomain);
            return;
        }

        // No parseable domain yet, such as text without an "@" part, hides the detection notice
        // and starts no probe.
        var domain = MailProviderDetection.Domain(address);
        if (domain is null)
        {
            DetectionText.Visibility = Visibility.Collapsed;
            return;
        }

        var cts = new CancellationTokenSource();
        _detectCts = cts;
        // Fire-and-forget; ProbeDomainAsync handles its own errors and cancellation.
        _ = ProbeDomainAsync(domain, cts.Token);
    }

    private async Task ProbeDomainAsync(string domain, CancellationToken cancel)
    {
        try
        {
            // The "detecting" notice only appears after the debounce, so quick typing shows
            // nothing; ConfigureAwait(true) keeps the code on the UI thread for control access.
            await Task.Delay(DetectionDelay, cancel).ConfigureAwait(true);
            DetectionText.Text = Strings.Get("Account_Detecting");
            DetectionText.Visibility = Visibility.Visible;
            var kind = await _domainProbe.ProbeAsync(domain, cancel).ConfigureAwait(true);
            // Rechecked after the probe because the user may have picked a provider or the page
            // may have switched to edit mode in the meantime.
            if (cancel.IsCancellationRequested || _providerPinned || _editingAccountId is not null)
            {
                return;
            }

            // A domain the probe cannot classify falls back to the generic IMAP form.
            ApplyDetectedProvider(kind == MailProviderKind.Unknown ? MailProviderKind.Imap : kind);
        }
        catch (OperationCanceledException)
        {
            // Tippen oder Formularwechsel bricht die Erkennung ab.
        }
        catch (Exception ex)
        {
            AppLog.Warning(AppLog.Sources.EmailAccount(EmailBox.Text),
                $"Anbieter-Erkennung für {domain}: {ex.Message}");
            DetectionText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The notice is always refreshed; the combo changes only when the tag differs, and the flag
    /// set around that change stops the handler from pinning the provider.
    /// </summary>
    private void ApplyDetectedProvider(MailProviderKind kind)
    {
        var (tag, noticeKey) = kind switch
        {
            MailProviderKind.Microsoft => ("ms365", "Account_DetectedMicrosoft"),
            MailProviderKind.Google => ("gmail", "Account_DetectedGmail"),
            _ => ("imap", "Account_DetectedGeneric"),
        };
        DetectionText.Text = Strings.Get(noticeKey);
        DetectionText.Visibility = Visibility.Visible;
        if (SelectedTag == tag)
        {
            return;
        }

        _applyingDetection = true;
        try
        {
            SelectTag(tag);
        }
        finally
        {
            _applyingDetection = false;
        }
    }

    /// <summary>
    /// Builds the credentials for an interactive Microsoft sign-in before anything is saved:
    /// username falls back to the address, empty hosts to the Microsoft preset, and empty client id
    /// or tenant stay null.
    /// </summary>
    private EmailAccountCredentials BuildOAuthProbeCredentials()
    {
        var address = EmailBox.Text?.Trim() ?? string.Empty;
        return new EmailAccountCredentials
        {
            Kind = EmailCredentialKind.OAuth,
            Username = string.IsNullOrWhiteSpace(UsernameBox.Text) ? address : UsernameBox.Text.Trim(),
            ImapHost = string.IsNullOrWhiteSpace(ImapHostBox.Text)
                ? MailServerPreset.Microsoft.ImapHost : ImapHostBox.Text.Trim(),
            SmtpHost = string.IsNullOrWhiteSpace(SmtpHostBox.Text)
                ? MailServerPreset.Microsoft.SmtpHost : SmtpHostBox.Text.Trim(),
            OAuthClientId = string.IsNullOrWhiteSpace(ClientIdBox.Text) ? null : ClientIdBox.Text.Trim(),
            OAuthTenant = string.IsNullOrWhiteSpace(TenantBox.Text) ? null : TenantBox.Text.Trim(),
        };
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var creds = BuildOAuthProbeCredentials();
        // An empty username is reported before the busy check, so the user sees why nothing
        // happened.
        if (string.IsNullOrWhiteSpace(creds.Username))
        {
            SignInStatusText.Text = Strings.Get("Account_EmailRequired");
            return;
        }

        if (_busy)
        {
            return;
        }

        // Cancellable, so the cancel button and progress ring appear while the browser sign-in
        // waits.
        var cancel = BeginOperation(cancellable: true);
        SignInStatusText.Text = Strings.Get("Account_SignInWaiting");
        try
        {
            var outcome = await InteractiveSignIn.RunAsync(creds.Username,
                ct => _oauthTokens.GetAccessTokenAsync(creds, interactive: true, ct), cancel).ConfigureAwait(true);
            SignInStatusText.Text = outcome.Message;
            // Success restores the normal button label; any failure or exception offers a retry
            // instead.
            SignInButton.Content = Strings.Get(outcome.Succeeded ? "Account_SignIn" : "Account_SignInRetry");
        }
        catch (Exception ex)
        {
            AppLog.Error(AppLog.Sources.EmailAccount(creds.Username), "Microsoft-Anmeldung", ex);
            SignInStatusText.Text = ex.Message;
            SignInButton.Content = Strings.Get("Account_SignInRetry");
        }
        finally
        {
            EndOperation();
        }
    }

    /// <summary>
    /// Cancels whichever operation is in flight, since save and test with OAuth use the same
    /// source.
    /// </summary>
    private void CancelSignIn_Click(object sender, RoutedEventArgs e) => _operationCts?.Cancel();

    /// <summary>
    /// Turns validation exceptions from BuildDraft into status text; null tells the caller to stop.
    /// </summary>
    private EmailAccountDraft? TryBuildDraft()
    {
        try
        {
            return BuildDraft(SelectedTag);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Fehler: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// The previous source is disposed before it is replaced; the returned token is what the
    /// callers' catch filters test to recognise user cancellation.
    /// </summary>
    private CancellationToken BeginOperation(bool cancellable)
    {
        _operationCts?.Dispose();
        _operationCts = new CancellationTokenSource();
        SetBusy(true);
        if (cancellable)
        {
            CancelSignInButton.Visibility = Visibility.Visible;
            SignInProgress.Visibility = Visibility.Visible;
            SignInProgress.IsActive = true;
        }
        return _operationCts.Token;
    }

    /// <summary>
    /// The cancel button and progress ring are hidden unconditionally, even after a non-cancellable
    /// operation.
    /// </summary>
    private void EndOperation()
    {
        CancelSignInButton.Visibility = Visibility.Collapsed;
        SignInProgress.IsActive = false;
        SignInProgress.Visibility = Visibility.Collapsed;
        _operationCts?.Dispose();
        _operationCts = null;
        SetBusy(false);
    }

    /// <summary>
    /// Matches the item Tag case-insensitively; an unknown tag leaves the selection unchanged.
    /// Setting SelectedIndex raises SelectionChanged, which applies the provider.
    /// </summary>
    private void SelectTag(string tag)
    {
        for (var i = 0; i < ProviderCombo.Items.Count; i++)
        {
            if (ProviderCombo.Items[i] is ComboBoxItem item
                && string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                ProviderCombo.SelectedIndex = i;
                break;
            }
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Without back history the page falls back to the settings page.
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
        }
        else
        {
            AppNavigation.GoToSettings();
        }
    }

    private void ProviderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Manuelle Wahl hat Vorrang vor der automatischen Erkennung. Die ComboBox feuert auch
        // beim Vorbefüllen des Formulars — nur echte Benutzerwahlen überstimmen den Nachschlag.
        if (!_applyingDetection && _editingAccountId is null)
        {
            // Pinning also cancels a pending probe, so its result cannot override the user's
            // choice.
            _providerPinned = true;
            _detectCts?.Cancel();
            DetectionText.Visibility = Visibility.Collapsed;
        }

        // Runs for detected and manual changes alike, so presets and panels always follow the
        // current tag.
        ApplyProviderSelection();
    }

    private void ApplyProviderSelection()
    {
        if (AdvancedExpander is null || ProviderHelpText is null || ImapHostBox is null || SmtpHostBox is null)
        {
            return;
        }

        var tag = SelectedTag;
        ProviderHelpText.Text = tag switch
        {
            "ms365" => "Microsoft-Konten (Outlook.com, Hotmail, Live, MSN, Microsoft 365 / Exchange Online) melden sich immer über Microsoft an: Anzeigename und E-Mail-Adresse eintragen, dann „Bei Microsoft anmelden“. Server, Client-ID und Tenant sind vorbelegt und lassen sich unter „Erweitert“ ändern.",
            "gmail" => "Gmail über IMAP/SMTP mit App-Passwort: in den Google-Kontoeinstellungen ein App-Passwort erstellen (Bestätigung in zwei Schritten muss aktiv sein) und unten eintragen. Server sind vorbelegt („Erweitert“).",
            "imap" => "Host/Port (IMAP 993 SSL, SMTP 587 STARTTLS), Benutzername und Passwort bzw. App-Passwort. Zugangsdaten liegen im DPAPI-Vault, nicht in SQLite-Klartext.",
            _ => string.Empty,
        };

        // The expander stays visible for every provider but opens only for generic IMAP, where the
        // servers must be typed in.
        var generic = tag == "imap";
        AdvancedExpander.Visibility = Visibility.Visible;
        AdvancedExpander.Header = Strings.Get(generic ? "Account_ServerSettings" : "Account_Advanced");
        AdvancedExpander.IsExpanded = generic;

        // Presets apply only when adding, so editing never overwrites stored hosts and ports.
        if (_editingAccountId is null)
        {
            ApplyServerPreset(tag);
        }

        ApplyAuthVisibility();
    }

    /// <summary>
    /// Microsoft and Gmail overwrite hosts and ports with their presets. For IMAP the hosts are
    /// cleared only when one still holds a preset host, so servers typed in by the user survive a
    /// switch. For example, Gmail to IMAP empties both hosts and resets 993/587.
    /// </summary>
    private void ApplyServerPreset(string tag)
    {
        var preset = tag switch
        {
            "ms365" => MailServerPreset.Microsoft,
            "gmail" => MailServerPreset.Gmail,
            _ => null,
        };

        if (preset is not null)
        {
            ImapHostBox.Text = preset.ImapHost;
            SetSecurity(ImapSecurityBox, preset.ImapPort, imap: true);
            SmtpHostBox.Text = preset.SmtpHost;
            SetSecurity(SmtpSecurityBox, preset.SmtpPort, imap: false);
            return;
        }

        // IMAP: Server einer früheren Provider-Auswahl nicht stehen lassen.
        if (IsPresetHost(ImapHostBox.Text) || IsPresetHost(SmtpHostBox.Text))
        {
            ImapHostBox.Text = string.Empty;
            SmtpHostBox.Text = string.Empty;
            SetSecurity(ImapSecurityBox, 993, imap: true);
            SetSecurity(SmtpSecurityBox, 587, imap: false);
        }
    }

    private void SetSecurity(ComboBox box, int port, bool imap)
    {
        if (imap)
        {
            _loadedImapPort = port;
        }
        else
        {
            _loadedSmtpPort = port;
        }

        // IMAP counts every port except 143 as implicit TLS; SMTP counts only 465. For example,
        // SMTP 587 selects index 1 (STARTTLS) and IMAP 993 selects index 0.
        var implicitTls = imap ? port != 143 : port == 465;
        box.SelectedIndex = implicitTls ? 0 : 1;
    }

    /// <summary>
    /// Keeps the loaded port while its TLS mode matches the box, otherwise uses the standard port.
    /// For example, loaded SMTP 2525 with STARTTLS kept gives 2525; switched to SSL it gives 465; a
    /// loaded 0 gives 587 or 465.
    /// </summary>
    private static int PortFor(ComboBox box, bool imap, int loadedPort)
    {
        var implicitTls = (box.SelectedItem as ComboBoxItem)?.Tag is not "starttls";
        var loadedImplicitTls = imap ? loadedPort != 143 : loadedPort == 465;
        if (loadedPort > 0 && loadedImplicitTls == implicitTls)
        {
            return loadedPort;
        }
        return imap ? (implicitTls ? 993 : 143) : (implicitTls ? 465 : 587);
    }

    /// <summary>
    /// Compares the trimmed host case-insensitively with the IMAP and SMTP hosts of both presets;
    /// blank text is never a preset.
    /// </summary>
    private static bool IsPresetHost(string host) =>
        !string.IsNullOrWhiteSpace(host) && new[]
        {
            MailServerPreset.Microsoft, MailServerPreset.Gmail,
        }.Any(p => string.Equals(host.Trim(), p.ImapHost, StringComparison.OrdinalIgnoreCase)
                || string.Equals(host.Trim(), p.SmtpHost, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Order matters: duplicate check, then connection test (which may open the Microsoft sign-in),
    /// then update or add; a failed test stores nothing.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var draft = TryBuildDraft();
        if (draft is null)
        {
            return;
        }

        var oauth = draft.CredentialKind == EmailCredentialKind.OAuth;
        var cancel = BeginOperation(cancellable: oauth);
        try
        {
            // Vor dem Microsoft-Fenster prüfen — niemanden auf dem Gerät anmelden, um dann
            // „Adresse bereits eingerichtet“ zu melden.
            var existing = await _accounts.FindByAddressAsync(draft.EmailAddress, cancel).ConfigureAwait(true);
            // Finding the same account is fine when editing; any other account with this address
            // blocks the save.
            if (existing is not null && existing.Id != _editingAccountId)
            {
                StatusText.Text = new DuplicateEmailAccountException(existing).Message;
                await OfferEditExistingAsync(existing.Id, existing.AddressOrId).ConfigureAwait(true);
                return;
            }

            StatusText.Text = oauth
                ? "Microsoft-Anmeldung im Browser, dann Verbindungstest…"
                : "Prüfe IMAP- und SMTP-Verbindung…";
            var test = await TestDraftAsync(draft, cancel).ConfigureAwait(true);
            // The cancel button is hidden once the test is done, because the update and add calls
            // get no token.
            CancelSignInButton.Visibility = Visibility.Collapsed;
            if (!test.Ok)
            {
                await ShowTestDialogAsync(test).ConfigureAwait(true);
                StatusText.Text = "Nicht gespeichert — Verbindung fehlgeschlagen: "
                    + (string.IsNullOrWhiteSpace(test.Summary) ? "Angaben prüfen." : test.Summary)
                    + (string.IsNullOrWhiteSpace(test.Detail) ? string.Empty : Environment.NewLine + test.Detail);
                return;
            }

            // Only new accounts get an initial sync; both paths refresh the mailbox list and leave
            // the page.
            if (_editingAccountId is Guid accountId)
            {
                var updated = await _accounts.UpdateAsync(accountId, draft).ConfigureAwait(true);
                InboxShellState.NotifyMailboxesChanged();
                ReturnToAccountList(Strings.Format("Account_Saved", updated.AddressOrId));
            }
            else
            {
                var account = await _accounts.AddAsync(draft).ConfigureAwait(true);
                InboxShellState.NotifyMailboxesChanged();
                StartInitialSync(account);
                ReturnToAccountList(Strings.Format("Account_CreatedSyncing", account.AddressOrId));
            }
        }
        catch (DuplicateEmailAccountException dup)
        {
            StatusText.Text = dup.Message;
            await OfferEditExistingAsync(dup.ExistingAccountId, dup.ExistingAddress).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            StatusText.Text = Strings.Get("Account_OperationCanceled");
            SignInButton.Content = Strings.Get("Account_SignInRetry");
        }
        catch (Exception ex)
        {
            StatusText.Text = "Fehler: " + ex.Message;
        }
        finally
        {
            EndOperation();
        }
    }

    /// <summary>
    /// The notice goes to the status text and to the static field for TakeSavedNotice; the page
    /// goes back only when the previous page is SettingsPage, otherwise it navigates to settings.
    /// </summary>
    private void ReturnToAccountList(string notice)
    {
        StatusText.Text = notice;
        s_savedNotice = notice;
        LeaveIfStillShown(() =>
        {
            if (Frame.CanGoBack
                && Frame.BackStack[^1].SourcePageType == typeof(SettingsPage))
            {
                Frame.GoBack();
            }
            else
            {
                AppNavigation.GoToSettings();
            }
        });
    }

    /// <summary>
    /// Runs on the thread pool so leaving the page does not wait for the sync; dispatcher, log
    /// source and service are copied to locals first so the task never reads page members.
    /// </summary>
    private void StartInitialSync(Account account)
    {
        var dispatcher = DispatcherQueue;
        var source = AppLog.Sources.EmailAccount(account.AddressOrId);
        var inbox = _inbox;
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await inbox.SyncAccountAsync(account.Id).ConfigureAwait(false);
                if (result.Failed)
                {
                    AppLog.Warning(source, "Erste Synchronisierung fehlgeschlagen: " + result.Error);
                }
                else
                {
                    AppLog.Success(source, $"Erste Synchronisierung: {result.MessagesAdded} Nachrichten.");
                }
            }
            catch (Exception ex)
            {
                AppLog.Error(source, "Erste Synchronisierung", ex);
            }

            // The mailbox list is refreshed on the UI thread whether the sync worked or not; with
            // no dispatcher the refresh is skipped.
            dispatcher?.TryEnqueue(InboxShellState.NotifyMailboxesChanged);
        });
    }

    /// <summary>
    /// Skipped when the page has no XamlRoot or has been left. If the dialog itself throws, the
    /// error is logged and the status text already explains the duplicate.
    /// </summary>
    private async Task OfferEditExistingAsync(Guid existingId, string address)
    {
        if (XamlRoot is null || !_isShown)
        {
            return;
        }

        var dialog = new ContentDialog
        {
            Title = Strings.Get("Account_DuplicateTitle"),
            Content = new TextBlock
            {
                Text = Strings.Format("Account_DuplicateText", address),
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = Strings.Get("Account_EditExisting"),
            CloseButtonText = Strings.Get("Account_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        ContentDialogResult result;
        try
        {
            result = await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            StartupLog.Error("Duplicate account dialog", ex);
            return; // StatusText.Text bleibt die zuverlässige Meldung
        }

        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        LeaveIfStillShown(() =>
        {
            // Den halbfertigen „Hinzufügen“-Schritt nicht im Rückwärts-Stack stehen lassen.
            if (Frame.Navigate(typeof(AddAccountPage), existingId.ToString("N"))
                && Frame.BackStack.Count > 0
                && Frame.BackStack[^1].SourcePageType == typeof(AddAccountPage))
            {
                Frame.BackStack.RemoveAt(Frame.BackStack.Count - 1);
            }
        });
    }

    private async void TestConnection_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var draft = TryBuildDraft();
        if (draft is null)
        {
            return;
        }

        // Only OAuth drafts show the cancel button, since the browser sign-in is the step a user
        // may need to abort.
        var cancel = BeginOperation(
            cancellable: draft.CredentialKind == EmailCredentialKind.OAuth);
        try
        {
            StatusText.Text = "Prüfe IMAP- und SMTP-Verbindung…";
            var test = await TestDraftAsync(draft, cancel).ConfigureAwait(true);
            // The short result goes to the status text as well as the dialog, so it stays after
            // the dialog closes.
            StatusText.Text = test.Ok ? "Verbindung OK." : "Verbindung fehlgeschlagen.";
            await ShowTestDialogAsync(test).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            StatusText.Text = Strings.Get("Account_OperationCanceled");
            SignInButton.Content = Strings.Get("Account_SignInRetry");
        }
        catch (Exception ex)
        {
            StatusText.Text = "Fehler: " + ex.Message;
        }
        finally
        {
            EndOperation();
        }
    }

    private async Task<EmailConnectionTestResult> TestDraftAsync(EmailAccountDraft draft,
        CancellationToken cancel)
    {
        // Asks the account service for the credentials this draft would produce, passing the
        // edited id or null when adding.
        var creds = await _accounts.PreviewCredentialsAsync(_editingAccountId, draft).ConfigureAwait(true);
        // Budget is the sign-in timeout plus its grace plus one minute; exceeding it makes
        // WaitAsync throw TimeoutException, which becomes a failed result with mode "timeout".
        var budget = InteractiveSignIn.Timeout + InteractiveSignIn.Grace + TimeSpan.FromMinutes(1);
        try
        {
            return await _connectionTester.TestAsync(creds, cancel)
                .WaitAsync(budget, cancel).ConfigureAwait(true);
        }
        catch (TimeoutException)
        {
            AppLog.Warning(AppLog.Sources.EmailAccount(creds.Username), "Verbindungstest: Zeitüberschreitung.");
            return new EmailConnectionTestResult
            {
                Ok = false, Mode = "timeout",
                Summary = "Verbindungstest fehlgeschlagen.",
                Detail = "Zeitüberschreitung — Microsoft-Anmeldung nicht abgeschlossen (Browser geschlossen?). Erneut anmelden.",
            };
        }
    }

    private async Task ShowTestDialogAsync(EmailConnectionTestResult test)
    {
        // Wie der Duplikat-Dialog: ein lautloser Absturz hier lässt die Schaltfläche stumm —
        // wenigstens den Status auf der Seite setzen.
        if (XamlRoot is null || !_isShown)
        {
            return;
        }

        // Detail is appended after a blank line only when present.
        var text = string.IsNullOrWhiteSpace(test.Detail) ? test.Summary : test.Summary + "\n\n" + test.Detail;
        var dialog = new ContentDialog
        {
            Title = test.Ok ? "Verbindung OK" : "Verbindung fehlgeschlagen",
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        try
        {
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            StartupLog.Error("Connection test dialog", ex);
            // The dialog text is copied to the status line so the result still reaches the user.
            StatusText.Text = text;
        }
    }

    /// <summary>
    /// The flag guards the sign-in, save and test handlers against re-entry; disabling the buttons
    /// makes that visible.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        SaveButton.IsEnabled = !busy;
        TestButton.IsEnabled = !busy;
        SignInButton.IsEnabled = !busy;
    }

    /// <summary>
    /// Navigates only while this page is still shown and still the frame content, so work finishing
    /// after the user moved on does not pull them back.
    /// </summary>
    private void LeaveIfStillShown(Action navigate)
    {
        if (_isShown && Frame?.Content == this)
        {
            navigate();
        }
    }

    /// <summary>Baut den Entwurf; wirft mit lokalisierter Meldung bei fehlenden Pflichtfeldern.</summary>
    private EmailAccountDraft BuildDraft(string tag)
    {
        // Trimmed address; blank input throws with the localized message, which TryBuildDraft
        // shows.
        var address = EmailBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(address))
        {
            throw new InvalidOperationException(Strings.Get("Account_EmailRequired"));
        }

        // A Microsoft selection never sends a password, and client id and tenant are kept only for
        // it; display name defaults to the address.
        var microsoft = IsMicrosoftSelection(tag);
        var draft = new EmailAccountDraft
        {
            DisplayName = string.IsNullOrWhiteSpace(DisplayNameBox.Text) ? address : DisplayNameBox.Text.Trim(),
            EmailAddress = address,
            AutoBcc = string.IsNullOrWhiteSpace(AutoBccBox.Text) ? null : AutoBccBox.Text.Trim(),
            Username = string.IsNullOrWhiteSpace(UsernameBox.Text) ? null : UsernameBox.Text.Trim(),
            Password = microsoft || string.IsNullOrEmpty(PasswordBox.Password) ? null : PasswordBox.Password,
            OAuthClientId = microsoft && !string.IsNullOrWhiteSpace(ClientIdBox.Text)
                ? ClientIdBox.Text.Trim() : null,
            OAuthTenant = microsoft && !string.IsNullOrWhiteSpace(TenantBox.Text)
                ? TenantBox.Text.Trim() : null,
            ImapHost = string.IsNullOrWhiteSpace(ImapHostBox.Text) ? null : ImapHostBox.Text.Trim(),
            SmtpHost = string.IsNullOrWhiteSpace(SmtpHostBox.Text) ? null : SmtpHostBox.Text.Trim(),
            ImapPort = PortFor(ImapSecurityBox, imap: true, _loadedImapPort),
            SmtpPort = PortFor(SmtpSecurityBox, imap: false, _loadedSmtpPort),
        };

        // IMAP with Microsoft hosts keeps provider Imap but switches to OAuth credentials.
        if (microsoft)
        {
            draft.Provider = tag == "ms365" ? AccountProvider.Ms365 : AccountProvider.Imap;
            draft.CredentialKind = EmailCredentialKind.OAuth;
        }
        else
        {
            switch (tag)
            {
                case "gmail":
                    draft.Provider = AccountProvider.Gmail;
                    draft.CredentialKind = PasswordKind(draft);
                    break;
                case "imap":
                    draft.Provider = AccountProvider.Imap;
                    draft.CredentialKind = PasswordKind(draft);
                    break;
                default:
                    throw new InvalidOperationException(Strings.Get("Account_EmailRequired"));
            }
        }

        return draft;
    }

    /// <summary>
    /// A new account needs a password. When editing, an empty one is accepted, matching the
    /// placeholder that says the stored password stays unless retyped; both cases give
    /// ImapPassword.
    /// </summary>
    private EmailCredentialKind PasswordKind(EmailAccountDraft draft)
    {
        if (!string.IsNullOrWhiteSpace(draft.Password))
        {
            return EmailCredentialKind.ImapPassword;
        }

        return _editingAccountId is null
            ? throw new InvalidOperationException(Strings.Get("Account_PasswordRequired"))
            : EmailCredentialKind.ImapPassword;
    }
}
