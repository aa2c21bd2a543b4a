/*
 * Runs the mail automation: user-defined rules are checked against freshly polled incoming mail,
 * and scheduled messages are sent once they are due. Every database access opens its own
 * short-lived context from the factory, so nothing is tracked between calls. ProcessNewMailAsync
 * optionally loads body and attachment data, tests each enabled rule in sort order, and sends each
 * match through RunRuleAsync to one action method. RunDueScheduledAsync picks due messages and
 * sends each through SendScheduledAsync. Both entry points hold the same one-slot semaphore, so
 * they never overlap in one instance. The automation log is the shared record of what ran: it
 * drives the duplicate check, the per-sender reply cooldown and the hourly reply cap, and it is
 * trimmed to a fixed size.
 */
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Automation;

/// <summary>
/// Regeln und geplante Nachrichten. Die Regeln werden bei jeder neuen Nachricht
/// ausgewertet (Polling-Ende); geplante Nachrichten werden bei jedem Poll-Lauf
/// gesendet, sobald sie fällig sind.
/// </summary>
public sealed class AutomationService : IAutomationService
{
    /// <summary>Nachrichten, die älter sind als das, lösen keine Regel aus.</summary>
    public static readonly TimeSpan MaxMailAge = TimeSpan.FromDays(3);

    /// <summary>Spam-Bremse: höchstens so viele automatische Antworten je Stunde (alle Regeln zusammen).</summary>
    public const int MaxAutoRepliesPerHour = 20;

    /// <summary>Nach so vielen Fehlschlägen in Folge wird eine geplante Nachricht deaktiviert.</summary>
    public const int MaxFailuresBeforeDisable = 3;

    /// <summary>Nachrichtentext, der für Textbedingungen geprüft wird, höchstens so viele Zeichen.</summary>
    public const int RuleBodyCharCap = 32_000;

    /// <summary>
    /// Upper bound on rows kept in the automation log; LogAsync deletes the oldest rows beyond it
    /// after every insert.
    /// </summary>
    private const int MaxLogEntries = 1000;
    /// <summary>
    /// The auto-reply summaries contain this word, and AutoReplyAsync counts only log summaries
    /// that contain it for its cooldown and hourly cap, so changing the text changes which entries
    /// count.
    /// </summary>
    private const string RepliedMarker = "beantwortet";

    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly IEmailSendService _send;
    private readonly IEmailMailActionService _actions;
    /// <summary>
    /// Inbox, draft and AI-draft services are optional; the code paths that need them skip their
    /// work or return a "skipped" result when they are null.
    /// </summary>
    private readonly IEmailInboxService? _inbox;
    private readonly IEmailDraftService? _drafts;
    private readonly IAutomationAiDrafts? _aiDrafts;
    private readonly string _invoiceRoot;
    /// <summary>
    /// Injectable time source; every "now" in rule matching, cooldowns, scheduling and log
    /// timestamps comes from here, so a fake clock fully controls timing.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Root under which ScheduleComposedAsync creates one folder per scheduled message, named by
    /// its Id in "N" format, holding private attachment copies.
    /// </summary>
    private readonly string _scheduledRoot;
    /// <summary>
    /// One-slot gate shared by ProcessNewMailAsync and RunDueScheduledAsync; rule processing and
    /// scheduled sending therefore run one at a time, which keeps the hourly reply count
    /// consistent.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AutomationService(
        Func<VelrorixDbContext> dbFactory,
        IEmailSendService send,
        IEmailMailActionService actions,
        IEmailInboxService? inbox = null,
        IEmailDraftService? drafts = null,
        Func<DateTimeOffset>? clock = null,
        string? scheduledRoot = null,
        IAutomationAiDrafts? aiDrafts = null,
        string? invoiceRoot = null)
    {
        // Paths and clock fall back to app defaults; the clock defaults to UTC, so stored times
        // and comparisons are all in UTC unless a custom clock is supplied.
        _scheduledRoot = scheduledRoot
                         ?? Path.Combine(AppDataPaths.GetRoot(), "scheduled");
        _invoiceRoot = invoiceRoot ?? InvoiceFiling.DefaultRoot();
        _dbFactory = dbFactory;
        _send = send;
        _actions = actions;
        _inbox = inbox;
        _drafts = drafts;
        _aiDrafts = aiDrafts;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    // ---------------------------------------------------------------- Regeln

    public async Task<IReadOnlyList<AutomationRule>> ListRulesAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var rows = await db.AutomationRules.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        // Sorting happens in memory after loading all rows; this SortOrder-then-CreatedAt order is
        // also the order in which ProcessNewMailAsync evaluates rules, which matters for
        // StopProcessing.
        return rows.OrderBy(r => r.SortOrder).ThenBy(r => r.CreatedAt).ToList();
    }

    public async Task<AutomationRule> SaveRuleAsync(AutomationRule rule, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rule);
        if (string.IsNullOrWhiteSpace(rule.Name))
        {
            throw new ArgumentException("Name ist erforderlich.", nameof(rule));
        }

        // Lieber beim Speichern scheitern als zufällig zur Laufzeit: eine Aktion
        // ohne Ziel-Adresse bleibt hängen und spammt das Protokoll.
        if (rule.Action == AutomationAction.Forward
            && !MailAddresses.IsValidAddress(rule.ActionArg?.Trim()))
        {
            throw new ArgumentException(
                "Für das Weiterleiten wird eine gültige E-Mail-Adresse benötigt.", nameof(rule));
        }

        if (rule.Action == AutomationAction.AutoReply
            && string.IsNullOrWhiteSpace(rule.ActionArg))
        {
            throw new ArgumentException("Der Antworttext darf nicht leer sein.", nameof(rule));
        }

        if (rule.Action == AutomationAction.AiDraft
            && string.IsNullOrWhiteSpace(rule.ActionArg))
        {
            throw new ArgumentException("Die Anweisung für den KI-Entwurf darf nicht leer sein.", nameof(rule));
        }

        // For invoice filing the bookkeeping address is optional: only a non-blank value must be
        // valid, a blank one just means no forward.
        if (rule.Action == AutomationAction.FileInvoice
            && !string.IsNullOrWhiteSpace(rule.ActionArg)
            && !MailAddresses.IsValidAddress(rule.ActionArg.Trim()))
        {
            throw new ArgumentException("Die Buchhaltungs-Adresse ist ungültig.", nameof(rule));
        }

        // The passed instance itself is normalized and returned, so the caller sees the trimmed
        // name and clamped cooldown, e.g. a cooldown of 0 becomes 1 hour and 1000 becomes 720 (30
        // days).
        rule.Name = rule.Name.Trim();
        rule.CooldownHours = Math.Clamp(rule.CooldownHours, 1, 24 * 30);

        await using var db = _dbFactory();
        // Insert or update is decided by whether a row with this Id already exists, so the caller
        // must keep the Id when editing an existing rule.
        var exists = await db.AutomationRules.AnyAsync(r => r.Id == rule.Id, cancellationToken).ConfigureAwait(false);
        if (exists)
        {
            db.AutomationRules.Update(rule);
        }
        else
        {
            db.AutomationRules.Add(rule);
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return rule;
    }

    public async Task DeleteRuleAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // Deletes straight in the database without loading the row; an unknown id simply deletes
        // nothing.
        await db.AutomationRules.Where(r => r.Id == id).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    // ------------------------------------------------------- Geplante Nachrichten

    public async Task<IReadOnlyList<ScheduledMessage>> ListScheduledAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var rows = await db.ScheduledMessages.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        // Earliest next run first, sorted in memory.
        return rows.OrderBy(m => m.NextRunAt).ToList();
    }

    public async Task<ScheduledMessage> SaveScheduledAsync(ScheduledMessage message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        // At least one address must survive splitting the To field; Cc and Bcc are not required.
        if (MailAddresses.Split(message.ToAddresses).Count == 0)
        {
            throw new ArgumentException("Empfänger (An) ist erforderlich.", nameof(message));
        }

        // A blank display name falls back to the subject, which may itself be empty.
        if (string.IsNullOrWhiteSpace(message.Name))
        {
            message.Name = message.Subject;
        }

        // Eine neu/erneut geplante Nachricht beginnt ohne Fehlschläge und ohne Fehler.
        message.FailCount = 0;
        // Saving always clears the failure state, so re-saving a message that was disabled after
        // repeated failures starts its failure count from zero again.
        message.LastError = null;

        await using var db = _dbFactory();
        // Same insert-or-update by Id as for rules.
        var exists = await db.ScheduledMessages.AnyAsync(m => m.Id == message.Id, cancellationToken).ConfigureAwait(false);
        if (exists)
        {
            db.ScheduledMessages.Update(message);
        }
        else
        {
            db.ScheduledMessages.Add(message);
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return message;
    }

    public async Task DeleteScheduledAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        await db.ScheduledMessages.Where(m => m.Id == id).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        // The attachment folder is removed after the row; a failed folder delete is only logged by
        // DeleteFolder, so the row stays deleted.
        DeleteFolder(id);
    }

    public async Task<ScheduledMessage> ScheduleComposedAsync(
        ComposeMessageRequest request,
        DateTimeOffset sendAt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A composed message becomes a one-time schedule; a missing HTML body is stored as an
        // empty string, not null.
        var message = new ScheduledMessage
        {
            AccountId = request.AccountId,
            ToAddresses = request.To,
            CcAddresses = request.Cc,
            BccAddresses = request.Bcc,
            Subject = request.Subject,
            BodyText = request.BodyText,
            BodyHtml = request.BodyHtml ?? string.Empty,
            ReplyToThreadId = request.ReplyToThreadId,
            ForwardOfMessageId = request.ForwardOfMessageId,
            Recurrence = ScheduleRecurrence.Once,
            NextRunAt = sendAt,
            Name = string.IsNullOrWhiteSpace(request.Subject) ? "(ohne Betreff)" : request.Subject
        };

        // Attachments whose local file no longer exists are dropped silently before copying.
        var copies = new List<ComposeAttachment>();
        try
        {
            // Eigene Kopien: die Datei im Entwurfs-/Temp-Ordner kann verschwinden.
            foreach (var attachment in request.Attachments.Where(a => File.Exists(a.LocalPath)))
            {
                // The folder is created only when there is at least one file to copy, so messages
                // without attachments leave no folder.
                var folder = Path.Combine(_scheduledRoot, message.Id.ToString("N"));
                Directory.CreateDirectory(folder);
                // A fresh GUID prefix keeps two attachments with the same name apart, and
                // Path.GetFileName drops any directory part of the given file name.
                var target = Path.Combine(folder, $"{Guid.NewGuid():N}-{Path.GetFileName(attachment.FileName)}");
                // The copy's path replaces the original path in the stored list, so sending later
                // reads only from the per-message folder.
                SharedFile.Copy(attachment.LocalPath, target, overwrite: true);
                copies.Add(new ComposeAttachment
                {
                    FileName = attachment.FileName,
                    Mime = attachment.Mime,
                    LocalPath = target,
                    Size = attachment.Size,
                    ContentId = attachment.ContentId
                });
            }

            // The attachment list is stored as JSON on the row and read back by ReadAttachments
            // when the message is sent.
            message.AttachmentsJson = System.Text.Json.JsonSerializer.Serialize(copies);
            // SaveScheduledAsync also checks recipients here, so a missing To address throws after
            // the copies were made and lands in the catch below.
            return await SaveScheduledAsync(message, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Any failure, including validation, removes the copied files before the exception is
            // passed on, so no orphaned folder remains for a message that was never saved.
            DeleteFolder(message.Id);
            throw;
        }
    }

    /// <summary>
    /// Deleting attachment copies is best effort: errors become a warning and never reach the
    /// caller.
    /// </summary>
    private void DeleteFolder(Guid id)
    {
        try
        {
            var folder = Path.Combine(_scheduledRoot, id.ToString("N"));
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", "Anhänge der geplanten Nachricht nicht gelöscht: " + ex.Message);
        }
    }

    /// <summary>
    /// Null JSON content and malformed JSON both yield an empty list, so a damaged column means "no
    /// attachments" instead of a failed send.
    /// </summary>
    private static List<ComposeAttachment> ReadAttachments(string json)
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<ComposeAttachment>>(json) ?? new();
        }
        catch (System.Text.Json.JsonException)
        {
            return new List<ComposeAttachment>();
        }
    }

    // --------------------------------------------------------------- Protokoll

    public async Task<IReadOnlyList<AutomationLogEntry>> GetLogAsync(int take = 100, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var rows = await db.AutomationLog.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        // Loads the whole log and sorts newest first in memory; a take of zero or less yields an
        // empty list.
        return rows.OrderByDescending(e => e.At).Take(take).ToList();
    }

    public async Task ClearLogAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // Removes every log entry; this also clears the history used for duplicate checks,
        // cooldowns and the hourly cap.
        await db.AutomationLog.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    // --------------------------------------------------- Regeln auf neue Mail

    public async Task<int> ProcessNewMailAsync(IReadOnlyList<NewMailInfo> mails, CancellationToken cancellationToken = default)
    {
        // Mails older than MaxMailAge are dropped before waiting on the gate; e.g. with the clock
        // at day 10 noon, a mail sent at day 7 11:59 is ignored, one sent at day 7 noon is kept.
        var fresh = mails.Where(m => m.SentAt >= _clock() - MaxMailAge).ToList();
        if (fresh.Count == 0)
        {
            return 0;
        }

        // Mehrere Konten können parallel pollen — die Zählung der Antworten je Stunde
        // muss dafür über Kontogrenzen hinweg serialisiert sein.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Rules are loaded inside the gate, so edits saved during an earlier run are seen by
            // the next one.
            var rules = (await ListRulesAsync(cancellationToken).ConfigureAwait(false))
                .Where(r => r.IsEnabled)
                .ToList();
            if (rules.Count == 0)
            {
                return 0;
            }

            // Nachrichtentext und Anhänge nur dann laden, wenn eine Regel sie
            // tatsächlich braucht — sonst Lesezugriff je Nachricht je Regel.
            var needBody = rules.Any(r => AutomationRules.HasBodyCondition(r)
                                          || r.Action is AutomationAction.AiDraft
                                          or AutomationAction.FileInvoice
                                          or AutomationAction.ContactForm);
            // Attachment names from the database are needed only for attachment conditions and
            // invoice filing.
            var needFiles = rules.Any(r => AutomationRules.HasAttachmentCondition(r)
                                           || r.Action is AutomationAction.FileInvoice);
            // Enrichment runs one mail at a time, each in its own context, and replaces the list
            // so all later matching sees the enriched copies.
            if (needBody || needFiles)
            {
                var enriched = new List<NewMailInfo>(fresh.Count);
                // The enriched list keeps the order of the fresh mails.
                foreach (var mail in fresh)
                {
                    enriched.Add(await EnrichForRulesAsync(mail, needBody, needFiles, cancellationToken)
                        .ConfigureAwait(false));
                }
                fresh = enriched;
            }

            // Counts rule runs that produced a result, not mails; one mail matched by three rules
            // adds three.
            var executed = 0;
            foreach (var mail in fresh)
            {
                foreach (var rule in rules)
                {
                    // The clock is read per check, so time-dependent conditions use the current
                    // moment, not the start of the run.
                    if (!AutomationRules.Matches(rule, mail, _clock()))
                    {
                        continue;
                    }

                    // Pro Regel und Nachricht höchstens einmal — sonst könnte die
                    // eigene Antwort (Antworten auf sich selbst ist ausgeschlossen,
                    // trotzdem) eine Schleife anstoßen.
                    if (await AlreadyHandledAsync(rule.Id, mail.MessageId, cancellationToken).ConfigureAwait(false))
                    {
                        continue;
                    }

                    // RunRuleAsync never throws except on cancellation, so one failing rule does
                    // not stop the other rules or mails.
                    if (await RunRuleAsync(rule, mail, cancellationToken).ConfigureAwait(false))
                    {
                        executed++;
                        // StopProcessing only takes effect when the rule actually ran; a skipped
                        // or failed rule lets later rules still be tried on the same mail.
                        if (rule.StopProcessing)
                        {
                            break;
                        }
                    }
                }
            }

            // On cancellation the exception leaves the loop and the finally block still releases
            // the gate.
            return executed;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Fehlende Felder der Nachricht nachladen — Text und vollständige Anhangsnamen.</summary>
    private async Task<NewMailInfo> EnrichForRulesAsync(NewMailInfo mail, bool needBody, bool needFiles, CancellationToken cancellationToken)
    {
        // Uses the database row of the message; NewMailInfo only carries what polling collected.
        await using var db = _dbFactory();
        var message = await db.Messages.AsNoTracking().Include(m => m.Attachments)
            .FirstOrDefaultAsync(m => m.Id == mail.MessageId, cancellationToken).ConfigureAwait(false);
        // If the message is no longer stored, the polled data is used as is, without body or
        // database attachments.
        if (message is null)
        {
            return mail;
        }

        // Nachrichtentext ist nach dem Polling eventuell noch nicht geladen — bei Bedarf nachladen.
        if (needBody && !message.BodyLoaded && _inbox is not null)
        {
            AppLog.Info("E-Mail", "Regel mit Textbedingung: Nachrichtentext wird nachgeladen.");
            try
            {
                await _inbox.EnsureBodiesAsync(mail.ThreadId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppLog.Warning("E-Mail", "Nachrichtentext für die Regel nicht geladen: " + ex.Message);
            }

            // Reload after fetching bodies; if the reload finds nothing, the earlier row is kept,
            // and a failed fetch just leaves the body as stored.
            message = await db.Messages.AsNoTracking().Include(m => m.Attachments)
                .FirstOrDefaultAsync(m => m.Id == mail.MessageId, cancellationToken).ConfigureAwait(false) ?? message;
        }

        // Plain text is preferred; HTML is turned into text only when the plain body is blank.
        var body = message.BodyText ?? string.Empty;
        if (string.IsNullOrWhiteSpace(body) && !string.IsNullOrWhiteSpace(message.BodyHtml))
        {
            body = EmailHtml.ToPlainText(message.BodyHtml);
        }

        // Cuts to the cap, e.g. a 50,000-character body keeps its first 32,000 characters for
        // matching and AI input.
        if (body.Length > RuleBodyCharCap)
        {
            body = body[..RuleBodyCharCap];
        }

        // Anhänge: ohne Dateibedingung reichen die Namen aus dem Polling,
        // sonst die vollständige Liste aus der Datenbank.
        var attachmentNames = needFiles
            ? message.Attachments.Select(a => a.FileName).Where(n => !string.IsNullOrWhiteSpace(n)).ToList()
            : (IReadOnlyList<string>)mail.AttachmentNames;

        // A new object is returned instead of changing the polled one; fields not requested keep
        // their polled values.
        return new NewMailInfo
        {
            AccountId = mail.AccountId,
            ThreadId = mail.ThreadId,
            MessageId = mail.MessageId,
            FromDisplay = mail.FromDisplay,
            FromAddress = mail.FromAddress,
            Subject = mail.Subject,
            SentAt = mail.SentAt,
            BodyText = needBody ? body : mail.BodyText,
            HasAttachments = message.HasAttachments || message.Attachments.Count > 0 || mail.HasAttachments,
            AttachmentNames = attachmentNames
        };
    }

    /// <returns>true, wenn die Regel tatsächlich durchlief (kann überspringen, z. B. Betreff fehlt).</returns>
    private async Task<bool> RunRuleAsync(AutomationRule rule, NewMailInfo mail, CancellationToken cancellationToken)
    {
        // One timestamp per run is used for the action, the rule's LastRunAt and template values.
        var now = _clock();
        try
        {
            // Each action method returns a summary text on success or null when it chose not to
            // act; mail actions such as read, flag, archive and trash fall to the default branch.
            var result = rule.Action switch
            {
                AutomationAction.AutoReply => await AutoReplyAsync(rule, mail, now, cancellationToken).ConfigureAwait(false),
                AutomationAction.Forward => await ForwardAsync(rule, mail, cancellationToken).ConfigureAwait(false),
                AutomationAction.AiDraft => await AiDraftAsync(rule, mail, now, cancellationToken).ConfigureAwait(false),
                AutomationAction.FileInvoice => await FileInvoiceAsync(rule, mail, cancellationToken).ConfigureAwait(false),
                AutomationAction.ContactForm => await ContactFormAsync(rule, mail, now, cancellationToken).ConfigureAwait(false),
                _ => await ApplyMailActionAsync(rule, mail, cancellationToken).ConfigureAwait(false)
            };

            // A skip is logged as success; because AlreadyHandledAsync checks for any log entry,
            // the rule will not be tried again on this message.
            if (result is null)
            {
                await LogAsync(rule.Id, null, mail.MessageId, mail.FromAddress,
                    rule.Name + ": übersprungen", success: true, cancellationToken).ConfigureAwait(false);
                return false;
            }

            // RunCount and LastRunAt change only for real runs, not for skips or failures.
            await MarkRuleRunAsync(rule.Id, now, cancellationToken).ConfigureAwait(false);
            await LogAsync(rule.Id, null, mail.MessageId, mail.FromAddress,
                rule.Name + ": " + result, success: true, cancellationToken).ConfigureAwait(false);
            AppLog.Info("E-Mail", $"Automatisierung „{rule.Name}“: {result} ({mail.FromAddress})");
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on and not logged, so a cancelled run leaves no log entry and
            // the rule can run again on the message later.
            throw;
        }
        catch (Exception ex)
        {
            // Failures are logged with success false; this entry too marks the message as handled
            // for this rule.
            AppLog.Error("E-Mail", "Automatisierung „" + rule.Name + "“ fehlgeschlagen.", ex);
            await LogAsync(rule.Id, null, mail.MessageId, mail.FromAddress,
                rule.Name + ": Fehler — " + ex.Message, success: false, cancellationToken).ConfigureAwait(false);
            return false;
        }
    }

    private async Task<string?> AutoReplyAsync(AutomationRule rule, NewMailInfo mail, DateTimeOffset now, CancellationToken ct)
    {
        // Returns null, i.e. skip, unless the message is stored, incoming and its account still
        // exists.
        await using var db = _dbFactory();
        var message = await db.Messages.AsNoTracking().FirstOrDefaultAsync(m => m.Id == mail.MessageId, ct).ConfigureAwait(false);
        var account = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == mail.AccountId, ct).ConfigureAwait(false);
        // Outgoing mail is never answered, which keeps the service from answering its own sends.
        if (message is null || account is null || message.Direction != MessageDirection.In)
        {
            return null;
        }

        // Addresses of all configured accounts are passed in so CanAutoReplyTo can refuse replies
        // to the service's own addresses; newsletters are also passed for that check.
        var ownAddresses = await db.Accounts.AsNoTracking().Select(a => a.AddressOrId).ToListAsync(ct).ConfigureAwait(false);
        if (!AutomationRules.CanAutoReplyTo(mail.FromAddress, message.IsNewsletter, ownAddresses))
        {
            return null;
        }

        // The normalized sender is both the reply target and the key for the cooldown, matching
        // the normalized Target written by LogAsync.
        var sender = MailAddresses.Normalize(mail.FromAddress);
        // Only successful entries tied to a message are loaded; scheduled-message entries have no
        // MessageId and never count.
        var log = await db.AutomationLog.AsNoTracking()
            .Where(e => e.Success && e.MessageId != null)
            .ToListAsync(ct).ConfigureAwait(false);
        // Antwortgrenze: nur Einträge mit dem Antwort-Marker zählen.
        log = [.. log.Where(e => e.Summary.Contains(RepliedMarker, StringComparison.Ordinal))];

        // Kooldown je Absender.
        var cooldownStart = now.AddHours(-rule.CooldownHours);
        // Cooldown is per rule and sender: with 24 hours and now at 08:00, a reply from this rule
        // to the same sender after 08:00 the previous day blocks a new one.
        if (log.Any(e => e.RuleId == rule.Id && e.At > cooldownStart
                         && string.Equals(e.Target, sender, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        // Globale Stundengrenze.
        var lastHour = log.Count(e => e.At > now.AddHours(-1));
        // The hourly cap counts marked entries of all rules together; with 20 marked entries in
        // the last hour the 21st reply is skipped and a warning is written.
        if (lastHour >= MaxAutoRepliesPerHour)
        {
            AppLog.Warning("E-Mail", "Automatisierung: Limit für automatische Antworten pro Stunde erreicht.");
            return null;
        }

        // Template values come from the incoming mail and the account's display name; the rule
        // argument is the reply body template.
        var values = AutomationTemplate.ForIncoming(mail.FromDisplay, sender, mail.Subject, account.DisplayName, now);
        var body = AutomationTemplate.Render(rule.ActionArg, values);
        var subject = AutomationRules.ReplySubject(rule.ReplySubject, mail.Subject, values);

        // The draft path is used only when drafts are requested and a draft service exists;
        // without the service the reply is sent even if AsDraft is set.
        if (rule.AsDraft && _drafts is not null)
        {
            await _drafts.SaveAsync(new DraftData
            {
                AccountId = mail.AccountId,
                To = sender,
                Subject = subject,
                BodyText = body,
                ReplyToThreadId = mail.ThreadId
            }, ct).ConfigureAwait(false);
            return $"Entwurf für {sender} angelegt ({RepliedMarker})";
        }

        // AutoSubmitted flags the reply as automatic and it is threaded to the incoming message.
        await _send.SendAsync(new ComposeMessageRequest
        {
            AccountId = mail.AccountId,
            To = sender,
            Subject = subject,
            BodyText = body,
            ReplyToThreadId = mail.ThreadId,
            AutoSubmitted = true
        }, ct).ConfigureAwait(false);

        // Both the draft and the send summary contain the marker, so drafts also count toward the
        // cooldown and the hourly cap.
        return $"{sender} beantwortet";
    }

    private async Task<string?> ForwardAsync(AutomationRule rule, NewMailInfo mail, CancellationToken ct)
    {
        // The address is checked again at run time; an invalid one throws and is logged by
        // RunRuleAsync as a failed run.
        var target = rule.ActionArg?.Trim();
        if (!MailAddresses.IsValidAddress(target))
        {
            throw new InvalidOperationException("Ungültige Weiterleitungs-Adresse.");
        }

        // Nachrichtentext und Anhänge laden, damit die Weiterleitung sie enthält.
        if (_inbox is not null)
        {
            // Fetching bodies is not wrapped here, so a fetch error fails the whole rule run.
            await _inbox.EnsureBodiesAsync(mail.ThreadId, ct).ConfigureAwait(false);
        }

        // The body is left empty; the forwarded content is referenced through ForwardOfMessageId.
        await _send.SendAsync(new ComposeMessageRequest
        {
            AccountId = mail.AccountId,
            To = target!,
            Subject = ForwardSubject(mail.Subject),
            BodyText = string.Empty,
            ForwardOfMessageId = mail.MessageId,
            AutoSubmitted = true
        }, ct).ConfigureAwait(false);

        // No reply marker here, so forwards do not count toward reply limits.
        return "an " + target + " weitergeleitet";
    }

    private static string ForwardSubject(string subject)
    {
        // Null becomes empty before trimming.
        var trimmed = (subject ?? string.Empty).Trim();
        // A subject already starting with "Fwd:" or "WG:" in any case is kept; otherwise the
        // prefix is added, e.g. "Re: Hallo" becomes "Fwd: Re: Hallo" and an empty subject becomes
        // just "Fwd:".
        return trimmed.StartsWith("Fwd:", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("WG:", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : ("Fwd: " + trimmed).TrimEnd();
    }

    private async Task<string?> AiDraftAsync(AutomationRule rule, NewMailInfo mail, DateTimeOffset now, CancellationToken ct)
    {
        // Without both the AI writer and the draft store the rule is skipped.
        if (_aiDrafts is null || _drafts is null)
        {
            return null;
        }

        await using var db = _dbFactory();
        var message = await db.Messages.AsNoTracking().FirstOrDefaultAsync(m => m.Id == mail.MessageId, ct).ConfigureAwait(false);
        if (message is null || message.Direction != MessageDirection.In)
        {
            return null;
        }

        var ownAddresses = await db.Accounts.AsNoTracking().Select(a => a.AddressOrId).ToListAsync(ct).ConfigureAwait(false);
        if (!AutomationRules.CanAutoReplyTo(mail.FromAddress, message.IsNewsletter, ownAddresses))
        {
            return null;
        }

        var sender = MailAddresses.Normalize(mail.FromAddress);
        // The rule argument is the instruction given to the AI writer along with the mail,
        // including the enriched body.
        var body = await _aiDrafts.WriteAsync(mail, rule.ActionArg ?? string.Empty, ct).ConfigureAwait(false);
        // Unlike auto-replies, no cooldown or hourly cap applies to AI drafts.
        if (string.IsNullOrWhiteSpace(body))
        {
            // Ohne erzeugten Text bleibt die Nachricht bewusst liegen.
            return null;
        }

        // A missing account only empties the display name in the template values; it does not skip
        // the draft.
        var account = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == mail.AccountId, ct).ConfigureAwait(false);
        var values = AutomationTemplate.ForIncoming(mail.FromDisplay, sender, mail.Subject, account?.DisplayName ?? string.Empty, now);
        await _drafts.SaveAsync(new DraftData
        {
            AccountId = mail.AccountId,
            To = sender,
            Subject = AutomationRules.ReplySubject(rule.ReplySubject, mail.Subject, values),
            BodyText = body,
            ReplyToThreadId = mail.ThreadId
        }, ct).ConfigureAwait(false);

        // Bewusst kein „beantwortet"-Marker: Geprüft und als Entwurf abgelegt, gesendet wird hier nichts.
        return "Entwurf für " + sender + " angelegt (nicht gesendet)";
    }

    private async Task<string?> FileInvoiceAsync(AutomationRule rule, NewMailInfo mail, CancellationToken ct)
    {
        // ShouldFile decides from the rule and the enriched mail whether this message qualifies;
        // otherwise the run is a skip.
        if (!InvoiceFiling.ShouldFile(rule, mail))
        {
            return null;
        }

        await using var db = _dbFactory();
        var message = await db.Messages.AsNoTracking().Include(m => m.Attachments)
            .FirstOrDefaultAsync(m => m.Id == mail.MessageId, ct).ConfigureAwait(false);
        if (message is null)
        {
            return null;
        }

        // Files go into a folder derived from the invoice root and the mail's send date.
        var folder = InvoiceFiling.MonthFolder(_invoiceRoot, mail.SentAt);
        // Attachments are passed as name and stored path or blob reference; the returned list
        // gives the files actually saved.
        var saved = InvoiceFiling.CopyAttachments(folder, message.Attachments
            .Select(a => (a.FileName, a.LocalPathOrBlobRef)));

        // Optional: dieselbe Nachricht als Weiterleitung an die Buchhaltung senden.
        // Die Original-Mail bleibt unverändert.
        var bookkeeping = rule.ActionArg?.Trim();
        // The address was already checked when the rule was saved, but is checked again here; if
        // it fails now the files are already copied and the run is still logged as a failure.
        if (!string.IsNullOrWhiteSpace(bookkeeping))
        {
            if (!MailAddresses.IsValidAddress(bookkeeping))
            {
                throw new InvalidOperationException("Ungültige Buchhaltungs-Adresse.");
            }
            await _send.SendAsync(new ComposeMessageRequest
            {
                AccountId = mail.AccountId,
                To = bookkeeping,
                Subject = ForwardSubject(mail.Subject),
                BodyText = string.Empty,
                ForwardOfMessageId = mail.MessageId,
                AutoSubmitted = true
            }, ct).ConfigureAwait(false);
        }

        // Example summary: two saved files and no address give "Rechnung abgelegt (2 Datei(en) in
        // <folder>, nicht weitergeleitet), Original bleibt".
        var counted = saved.Count == 0 ? "keine lokale Anhangsdatei" : $"{saved.Count} Datei(en) in {folder}";
        var forwarded = string.IsNullOrWhiteSpace(bookkeeping) ? "nicht weitergeleitet" : $"weitergeleitet an {bookkeeping}";
        return $"Rechnung abgelegt ({counted}, {forwarded}), Original bleibt";
    }

    private async Task<string?> ContactFormAsync(AutomationRule rule, NewMailInfo mail, DateTimeOffset now, CancellationToken ct)
    {
        // Prüfung, ob die Nachricht ein Kontaktformular ist.
        if (!ContactFormMail.ShouldHandle(rule, mail))
        {
            return null;
        }

        await using var db = _dbFactory();
        // The thread is loaded with tracking because its labels are changed and saved below.
        var thread = await db.Threads.FirstOrDefaultAsync(t => t.Id == mail.ThreadId, ct).ConfigureAwait(false);
        if (thread is null)
        {
            return null;
        }

        // MergeLabel combines the existing labels with the rule's label.
        thread.Labels = ContactFormMail.MergeLabel(thread.Labels, rule.LabelName);
        // A team task is created only when the thread has no team state yet, so repeated matches
        // never create a second one.
        if (rule.CreateTeamTask
            && !await db.ThreadTeamStates.AnyAsync(s => s.ThreadId == mail.ThreadId, ct).ConfigureAwait(false))
        {
            db.ThreadTeamStates.Add(new ThreadTeamState
            {
                ThreadId = mail.ThreadId,
                Status = TeamStatus.Open,
                UpdatedAt = now
            });
        }
        // The label and team task are saved before any draft is written, so a failing draft
        // afterwards leaves them in place while the run is logged as a failure.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        var drafted = false;
        // A draft is written only when the rule has a reply template and a draft service exists.
        if (!string.IsNullOrWhiteSpace(rule.ActionArg) && _drafts is not null)
        {
            var message = await db.Messages.AsNoTracking().FirstOrDefaultAsync(m => m.Id == mail.MessageId, ct).ConfigureAwait(false);
            var ownAddresses = await db.Accounts.AsNoTracking().Select(a => a.AddressOrId).ToListAsync(ct).ConfigureAwait(false);
            var sender = MailAddresses.Normalize(mail.FromAddress);
            // The draft uses the same reply checks as auto-replies; if they fail, the label still
            // counts as the result.
            if (message is not null && AutomationRules.CanAutoReplyTo(mail.FromAddress, message.IsNewsletter, ownAddresses))
            {
                var account = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == mail.AccountId, ct).ConfigureAwait(false);
                var values = AutomationTemplate.ForIncoming(mail.FromDisplay, sender, mail.Subject, account?.DisplayName ?? string.Empty, now);
                await _drafts.SaveAsync(new DraftData
                {
                    AccountId = mail.AccountId,
                    To = sender,
                    Subject = AutomationRules.ReplySubject(rule.ReplySubject, mail.Subject, values),
                    BodyText = AutomationTemplate.Render(rule.ActionArg, values),
                    ReplyToThreadId = mail.ThreadId
                }, ct).ConfigureAwait(false);
                drafted = true;
            }
        }

        // The summary shows the merged label list; nothing is ever sent by this action.
        return drafted
            ? $"Label „{thread.Labels}“, Entwurf angelegt (nicht gesendet)"
            : $"Label „{thread.Labels}“ (nicht gesendet)";
    }

    private async Task<string?> ApplyMailActionAsync(AutomationRule rule, NewMailInfo mail, CancellationToken ct)
    {
        // Mail actions work on the whole thread containing the message, not just the single
        // message.
        var ids = new[] { mail.ThreadId };
        // Any action not listed here reaches this method only through the default branch of
        // RunRuleAsync and throws, which is logged as a failed run.
        var (result, verb) = rule.Action switch
        {
            AutomationAction.MarkRead => (await _actions.SetSeenAsync(ids, true, ct).ConfigureAwait(false), "als gelesen markiert"),
            AutomationAction.Flag => (await _actions.SetFlaggedAsync(ids, true, ct).ConfigureAwait(false), "markiert"),
            AutomationAction.Archive => (await _actions.ArchiveAsync(ids, ct).ConfigureAwait(false), "archiviert"),
            AutomationAction.Trash => (await _actions.MoveToTrashAsync(ids, ct).ConfigureAwait(false), "in den Papierkorb verschoben"),
            _ => throw new InvalidOperationException($"Unbekannte Aktion {rule.Action}.")
        };

        // A failed service result is turned into an exception so RunRuleAsync logs it as an error.
        if (!result.Ok)
        {
            // Service errors are joined with "; "; with no error text a generic message is used.
            throw new InvalidOperationException(string.Join("; ", result.Errors.DefaultIfEmpty("Aktion fehlgeschlagen.")));
        }

        return verb;
    }

    // --------------------------------------------- Geplante Nachrichten senden

    public async Task<int> RunDueScheduledAsync(DateTimeOffset? now = null, CancellationToken cancellationToken = default)
    {
        // An explicit time overrides the clock, which lets a caller run the due check for a given
        // moment.
        var at = now ?? _clock();
        // Shares the gate with rule processing, so sending waits while rules run and the other way
        // round.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            List<Guid> due;
            // Only the Ids are collected here and the context is closed; each send reloads its row
            // in its own context.
            await using (var db = _dbFactory())
            {
                var all = await db.ScheduledMessages.AsNoTracking().Where(m => m.IsEnabled).ToListAsync(cancellationToken).ConfigureAwait(false);
                // Due means enabled and NextRunAt not after the run time; the earliest due message
                // is sent first.
                due = all.Where(m => m.NextRunAt <= at).OrderBy(m => m.NextRunAt).Select(m => m.Id).ToList();
            }

            var sent = 0;
            foreach (var id in due)
            {
                // SendScheduledAsync catches send errors itself, so one failing message does not
                // stop the rest.
                if (await SendScheduledAsync(id, at, cancellationToken).ConfigureAwait(false))
                {
                    sent++;
                }
            }

            return sent;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns true only when the message was sent; disabled, missing or expired messages return
    /// false without a log entry.
    /// </summary>
    private async Task<bool> SendScheduledAsync(Guid id, DateTimeOffset now, CancellationToken ct)
    {
        await using var db = _dbFactory();
        // Loaded with tracking because counters, dates and the enabled flag are written back.
        var message = await db.ScheduledMessages.FirstOrDefaultAsync(m => m.Id == id, ct).ConfigureAwait(false);
        if (message is null || !message.IsEnabled)
        {
            return false;
        }

        // Abgelaufene Wiederholung: stillschweigend beenden.
        if (message.Recurrence != ScheduleRecurrence.Once && message.EndAt is { } end && now > end)
        {
            // An expired recurrence is switched off without sending and without a log entry; its
            // attachment folder is left in place.
            message.IsEnabled = false;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return false;
        }

        // Everything from reading attachments to sending counts as one attempt; any error goes to
        // the failure branch.
        try
        {
            var values = AutomationTemplate.ForDate(now);
            // Attachments are the stored copies; a missing copy fails the attempt instead of
            // sending without it.
            var attachments = ReadAttachments(message.AttachmentsJson);
            // One missing file is enough to fail the attempt.
            if (attachments.Any(a => !File.Exists(a.LocalPath)))
            {
                throw new FileNotFoundException("Ein Anhang der geplanten Nachricht fehlt.");
            }

            // Template values are rendered into subject and text only when BodyHtml is null; with
            // any non-null HTML value, even an empty one, subject and text are sent as stored.
            var isHtml = message.BodyHtml is not null;
            await _send.SendAsync(new ComposeMessageRequest
            {
                AccountId = message.AccountId,
                To = message.ToAddresses,
                Cc = message.CcAddresses,
                Bcc = message.BccAddresses,
                Subject = isHtml ? message.Subject : AutomationTemplate.Render(message.Subject, values),
                BodyText = isHtml ? message.BodyText : AutomationTemplate.Render(message.BodyText, values),
                BodyHtml = string.IsNullOrWhiteSpace(message.BodyHtml) ? null : message.BodyHtml,
                ReplyToThreadId = message.ReplyToThreadId,
                ForwardOfMessageId = message.ForwardOfMessageId,
                Attachments = attachments
            }, ct).ConfigureAwait(false);

            // A success resets the failure count and error, so MaxFailuresBeforeDisable counts
            // failures in a row.
            message.SentCount++;
            message.FailCount = 0;
            message.LastError = null;
            message.LastSentAt = now;
            // NextRun decides the following run from the message and the send time; when it gives
            // none, the message is switched off.
            if (AutomationRules.NextRun(message, now) is { } next)
            {
                message.NextRunAt = next;
            }
            else
            {
                // Attachment copies are removed only when no further run will need them.
                message.IsEnabled = false;
                // Messages without attachments normally have no folder, so the delete is skipped.
                if (attachments.Count > 0)
                {
                    DeleteFolder(message.Id);
                }
            }

            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await LogAsync(null, message.Id, null, message.ToAddresses,
                message.Name + ": gesendet", success: true, ct).ConfigureAwait(false);
            AppLog.Info("E-Mail", $"Geplante Nachricht „{message.Name}“ gesendet an {message.ToAddresses}.");
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Failure raises the count and stores the error text for display.
            message.FailCount++;
            message.LastError = ex.Message;
            // Fehlschlag: nicht sofort erneut versuchen — das wäre eine Schleife.
            message.NextRunAt = now.AddMinutes(15);
            // Retries come every 15 minutes: three failures in a row, e.g. at 10:00, 10:15 and
            // 10:30, disable the message.
            if (message.FailCount >= MaxFailuresBeforeDisable)
            {
                message.IsEnabled = false;
            }

            // The failure state is saved before logging, so a logging error still leaves the retry
            // time and count stored.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            AppLog.Error("E-Mail", "Geplante Nachricht „" + message.Name + "“ fehlgeschlagen.", ex);
            await LogAsync(null, message.Id, null, message.ToAddresses,
                message.Name + ": Fehler — " + ex.Message + (message.IsEnabled ? string.Empty : " (deaktiviert)"),
                success: false, ct).ConfigureAwait(false);
            return false;
        }
    }

    // ------------------------------------------------------------ Intern

    private async Task<bool> AlreadyHandledAsync(Guid ruleId, Guid messageId, CancellationToken ct)
    {
        // Any log entry for this rule and message counts, whatever its outcome, so each rule
        // handles a message at most once while that entry exists.
        await using var db = _dbFactory();
        return await db.AutomationLog.AsNoTracking()
            .AnyAsync(e => e.RuleId == ruleId && e.MessageId == messageId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Rules are read without tracking, so the counters are updated on a freshly loaded row; a rule
    /// deleted meanwhile is ignored.
    /// </summary>
    private async Task MarkRuleRunAsync(Guid ruleId, DateTimeOffset now, CancellationToken ct)
    {
        await using var db = _dbFactory();
        // Loaded with tracking so RunCount and LastRunAt are saved by SaveChangesAsync.
        var row = await db.AutomationRules.FirstOrDefaultAsync(r => r.Id == ruleId, ct).ConfigureAwait(false);
        if (row is not null)
        {
            row.RunCount++;
            row.LastRunAt = now;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Every entry is stamped with the clock; Target is stored in normalized form when
    /// normalization yields text, otherwise the raw value is kept, so cooldown comparisons use
    /// normalized addresses.
    /// </summary>
    private async Task LogAsync(
        Guid? ruleId,
        Guid? scheduledId,
        Guid? messageId,
        string target,
        string summary,
        bool success,
        CancellationToken ct)
    {
        await using var db = _dbFactory();
        // The new entry is saved first, so it is included in the count below.
        db.AutomationLog.Add(new AutomationLogEntry
        {
            At = _clock(),
            RuleId = ruleId,
            ScheduledId = scheduledId,
            MessageId = messageId,
            Target = MailAddresses.Normalize(target).Length > 0 ? MailAddresses.Normalize(target) : target,
            Summary = summary,
            Success = success
        });
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        // Trimming runs after each insert, so the log exceeds the limit only briefly.
        var count = await db.AutomationLog.CountAsync(ct).ConfigureAwait(false);
        if (count > MaxLogEntries)
        {
            var stale = await db.AutomationLog.AsNoTracking()
                .Select(e => new { e.Id, e.At })
                .ToListAsync(ct).ConfigureAwait(false);
            // The oldest surplus entries are removed, e.g. 1003 rows delete the 3 with the
            // earliest timestamps.
            var staleIds = stale.OrderBy(e => e.At).Take(count - MaxLogEntries).Select(e => e.Id).ToList();
            await db.AutomationLog.Where(e => staleIds.Contains(e.Id)).ExecuteDeleteAsync(ct).ConfigureAwait(false);
        }
    }
}
