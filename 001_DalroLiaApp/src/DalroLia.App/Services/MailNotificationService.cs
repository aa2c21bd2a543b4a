/*
 * Shows Windows app notifications for new mail, Teams messages and WhatsApp messages, and turns
 * clicks on them back into events or launch targets. Register must succeed first, because every
 * Show method returns silently until it has. Each toast carries key/value arguments built from the
 * constants below. OnNotificationInvoked reads them for a click while the app runs, and
 * TakeLaunchTarget or TakeLaunchWhatsApp reads them when a toast started the app. Mail and Teams
 * batches pass the enabled setting and the optional gate, then show at most three single toasts
 * plus one summary, and failures are logged as warnings instead of thrown.
 */
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using DalroLia.Core.Teams;

namespace DalroLia.App.Services;

/// <summary>
/// Zeigt Windows-Benachrichtigungen für neue Mails an und behandelt Aktionen
/// darauf. Die Benachrichtigungen sind an maximal drei je Durchlauf begrenzt;
/// bei mehr neuen Mails erscheint eine Sammelmitteilung.
/// </summary>
public sealed class MailNotificationService
{
    /// <summary>
    /// These argument keys and action values are written into every toast and read back by Parse
    /// and OnNotificationInvoked, so a toast is only recognized on click if the reading side
    /// compares against the same value.
    /// </summary>
    private const string ArgAction = "action";
    private const string ActionOpenMail = "openMail";
    private const string ActionOpenTeams = "openTeams";
    private const string ArgChat = "chat";
    private const string ActionOpenWhatsApp = "openWhatsApp";
    private const string ArgAccount = "account";
    private const string ArgThread = "thread";

    /// <summary>
    /// The cap applies per call and separately to mail and Teams batches; anything beyond it is
    /// folded into one summary toast.
    /// </summary>
    private const int MaxSingleToasts = 3;

    private readonly SettingsService _settings;
    private readonly INotificationGate? _gate;
    /// <summary>
    /// This flag is set only after the platform registration succeeds, so a failed Register leaves
    /// every Show method as a no-op and lets a later call try again.
    /// </summary>
    private bool _registered;

    public MailNotificationService(SettingsService settings, INotificationGate? gate = null)
    {
        _settings = settings;
        _gate = gate;
    }

    /// <summary>Der Benutzer hat auf eine Mail-Benachrichtigung geklickt.</summary>
    public event EventHandler<MailNotificationTarget>? OpenRequested;

    /// <summary>Der Benutzer hat auf eine Teams-Nachricht geklickt.</summary>
    public event EventHandler<Guid>? OpenTeamsChatRequested;

    /// <summary>Der Benutzer hat auf eine WhatsApp-Nachricht geklickt.</summary>
    public event EventHandler? WhatsAppOpenRequested;

    public void Register()
    {
        if (_registered) return;
        try
        {
            var manager = AppNotificationManager.Default;
            // The click handler is attached before manager.Register(), because the Windows App SDK
            // expects the NotificationInvoked handler to exist before registration.
            manager.NotificationInvoked += OnNotificationInvoked;
            manager.Register();
            _registered = true;
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", $"Windows-Benachrichtigungen nicht verfügbar: {ex.Message}");
        }
    }

    /// <summary>
    /// Wird die App über eine Benachrichtigung gestartet, die geschlossen war,
    /// führt der Klick nicht durch <c>NotificationInvoked</c> – das Ziel liegt
    /// in den Startargumenten.
    /// </summary>
    public MailNotificationTarget? TakeLaunchTarget()
    {
        try
        {
            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            if (activation.Kind != ExtendedActivationKind.AppNotification)
                return null;
            if (activation.Data is not AppNotificationActivatedEventArgs args)
                return null;

            return Parse(args.Arguments);
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", $"Start über Benachrichtigung nicht auswertbar: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Wird die App über eine WhatsApp-Benachrichtigung gestartet, die geschlossen
    /// war, liegt der Aktions-Code in den Startargumenten, weil kein CLR-Ereignis
    /// stattgefunden hat.
    /// </summary>
    public bool TakeLaunchWhatsApp()
    {
        try
        {
            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            if (activation.Kind != ExtendedActivationKind.AppNotification)
                return false;
            // This is true only when the launch toast's action argument equals the WhatsApp
            // action, so a mail or Teams launch returns false here.
            return activation.Data is AppNotificationActivatedEventArgs args
                && args.Arguments.TryGetValue(ArgAction, out var action)
                && action == ActionOpenWhatsApp;
        }
        catch (Exception ex)
        {
            AppLog.Warning("WhatsApp", $"Start über Benachrichtigung nicht auswertbar: {ex.Message}");
            return false;
        }
    }

    /// <summary>Zeigt eine einzelne WhatsApp-Nachricht an.</summary>
    public void ShowWhatsAppMessage(string title, string body)
    {
        if (!_registered) return;
        // The call is fire-and-forget: the caller returns at once, and the gate check and display
        // run asynchronously, with errors caught and logged inside ShowWhatsAppCoreAsync.
        _ = ShowWhatsAppCoreAsync(title, body);
    }

    private async Task ShowWhatsAppCoreAsync(string title, string body)
    {
        try
        {
            // A gate that answers false suppresses the toast entirely, and an empty or whitespace
            // title falls back to the localized default title.
            if (_gate != null && !await _gate.AllowWhatsAppAsync(title, body).ConfigureAwait(false)) return;
            var toast = new AppNotificationBuilder()
                .AddArgument(ArgAction, ActionOpenWhatsApp)
                .AddText(string.IsNullOrWhiteSpace(title) ? Strings.Get("WhatsApp_Title") : title)
                .AddText(body)
                .BuildNotification();
            AppNotificationManager.Default.Show(toast);
        }
        catch (Exception ex)
        {
            AppLog.Warning("WhatsApp", $"Benachrichtigung konnte nicht angezeigt werden: {ex.Message}");
        }
    }

    public async Task<bool> IsEnabledAsync()
    {
        try
        {
            var value = await _settings.GetPlainAsync("email.notifications.enabled").ConfigureAwait(false);
            // A missing value counts as enabled because only the exact string "0" switches
            // notifications off, and a failed read below also counts as enabled.
            return value != "0";
        }
        catch
        {
            return true;
        }
    }

    public Task SetEnabledAsync(bool enabled) =>
        _settings.SavePlainAsync("email.notifications.enabled", enabled ? "1" : "0");

    /// <summary>Zeigt eine Benachrichtigung für die übergebenen neuen Mails an.</summary>
    public async Task ShowNewMailAsync(IReadOnlyList<NewMailInfo> mails)
    {
        if (!_registered || mails.Count == 0) return;
        if (!await IsEnabledAsync().ConfigureAwait(false)) return;

        // Thread-Sperre wirkt auch im Hintergrund: gesperrte Mails dürfen den
        // Windows-Toast, der Sender und Betreff enthält, nicht auslösen.
        if (_gate != null)
            mails = await _gate.FilterMailAsync(mails).ConfigureAwait(false);
        // This is checked again after filtering, because the gate may have removed every mail.
        if (mails.Count == 0) return;

        try
        {
            foreach (var mail in mails.Take(MaxSingleToasts))
            {
                // The sender line prefers the display name and falls back to the address when the
                // name is empty or whitespace.
                var sender = string.IsNullOrWhiteSpace(mail.FromDisplay) ? mail.FromAddress : mail.FromDisplay;
                var text = string.IsNullOrWhiteSpace(mail.Subject)
                    ? Strings.Get("Inbox_NotificationNoSubject")
                    : mail.Subject;

                // Account and thread ids are written in the "N" format (32 hex digits, no dashes),
                // which Parse reads back with Guid.TryParse.
                var toast = new AppNotificationBuilder()
                    .AddArgument(ArgAction, ActionOpenMail)
                    .AddArgument(ArgAccount, mail.AccountId.ToString("N"))
                    .AddArgument(ArgThread, mail.ThreadId.ToString("N"))
                    .AddText(sender)
                    .AddText(text)
                    .BuildNotification();
                AppNotificationManager.Default.Show(toast);
            }

            // For example, 5 mails left after filtering give three single toasts and one summary
            // reporting 2 more, while exactly 3 mails give no summary.
            if (mails.Count > MaxSingleToasts)
            {
                // The summary carries only the first mail's account and no thread, so clicking it
                // produces a target whose thread id is null, even if the remaining mails belong to
                // other accounts.
                var rest = new AppNotificationBuilder()
                    .AddArgument(ArgAction, ActionOpenMail)
                    .AddArgument(ArgAccount, mails[0].AccountId.ToString("N"))
                    .AddText(Strings.Format("Inbox_NotificationMore", mails.Count - MaxSingleToasts))
                    .BuildNotification();
                AppNotificationManager.Default.Show(rest);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", $"Benachrichtigung konnte nicht angezeigt werden: {ex.Message}");
        }
    }

    public async Task ShowTeamsMessagesAsync(IReadOnlyList<TeamsNewMessage> messages)
    {
        if (!_registered || messages.Count == 0) return;
        // Teams toasts are switched by the same email.notifications.enabled setting as mail
        // toasts.
        if (!await IsEnabledAsync().ConfigureAwait(false)) return;

        if (_gate != null)
            messages = await _gate.FilterTeamsAsync(messages).ConfigureAwait(false);
        if (messages.Count == 0) return;

        try
        {
            foreach (var message in messages.Take(MaxSingleToasts))
            {
                var toast = new AppNotificationBuilder()
                    .AddArgument(ArgAction, ActionOpenTeams)
                    .AddArgument(ArgChat, message.ChatId.ToString("N"))
                    .AddText($"{message.From} · {message.ChatTitle}")
                    .AddText(message.Snippet)
                    .BuildNotification();
                AppNotificationManager.Default.Show(toast);
            }

            if (messages.Count > MaxSingleToasts)
            {
                // The Teams summary has no chat argument, so a click on it raises
                // OpenTeamsChatRequested with Guid.Empty.
                var rest = new AppNotificationBuilder()
                    .AddArgument(ArgAction, ActionOpenTeams)
                    .AddText(Strings.Format("Teams_NotificationMore", messages.Count - MaxSingleToasts))
                    .BuildNotification();
                AppNotificationManager.Default.Show(rest);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("Teams", $"Benachrichtigung konnte nicht angezeigt werden: {ex.Message}");
        }
    }

    private void OnNotificationInvoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args)
    {
        // Actions are checked in the order Teams, WhatsApp, then mail, and a toast with a missing
        // or unknown action falls through to Parse, which returns null and raises nothing.
        if (args.Arguments.TryGetValue(ArgAction, out var action)
            && action == ActionOpenTeams)
        {
            // A missing or unparsable chat id is passed on as Guid.Empty instead of dropping the
            // click.
            OpenTeamsChatRequested?.Invoke(this, args.Arguments.TryGetValue(ArgChat, out var chat)
                && Guid.TryParse(chat, out var id) ? id : Guid.Empty);
            return;
        }

        if (args.Arguments.TryGetValue(ArgAction, out var whatsAppAction)
            && whatsAppAction == ActionOpenWhatsApp)
        {
            WhatsAppOpenRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        var target = Parse(args.Arguments);
        if (target != null)
            OpenRequested?.Invoke(this, target);
    }

    private static MailNotificationTarget? Parse(IDictionary<string, string> arguments)
    {
        // A mail target requires the mail action and a parsable account id, while the thread id is
        // optional.
        if (!arguments.TryGetValue(ArgAction, out var action) || action != ActionOpenMail)
            return null;
        if (!arguments.TryGetValue(ArgAccount, out var accountRaw) || !Guid.TryParse(accountRaw, out var accountId))
            return null;

        // For example, a single-mail toast with account and thread arguments gives a target with
        // both ids, while the summary toast has no thread argument and gives (accountId, null).
        Guid? threadId = arguments.TryGetValue(ArgThread, out var threadRaw)
                         && Guid.TryParse(threadRaw, out var thread)
            ? thread
            : null;

        return new MailNotificationTarget(accountId, threadId);
    }
}
