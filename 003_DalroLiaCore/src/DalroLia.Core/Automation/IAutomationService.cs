/*
 * Declares the automation contract: create, list and delete rules and scheduled messages, schedule
 * a composed message for a given time, read and clear the log, and two processing entry points.
 * IAutomationAiDrafts supplies a rule's AI-written text for a new mail.
 */
using DalroLia.Core.Email;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Automation;

/// <summary>Regeln auf neue Mail, geplante Nachrichten und das Protokoll.</summary>
public interface IAutomationService
{
    Task<IReadOnlyList<AutomationRule>> ListRulesAsync(CancellationToken cancellationToken = default);
    Task<AutomationRule> SaveRuleAsync(AutomationRule rule, CancellationToken cancellationToken = default);
    Task DeleteRuleAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ScheduledMessage>> ListScheduledAsync(CancellationToken cancellationToken = default);
    Task<ScheduledMessage> SaveScheduledAsync(ScheduledMessage message, CancellationToken cancellationToken = default);
    Task DeleteScheduledAsync(Guid id, CancellationToken cancellationToken = default);
    Task<ScheduledMessage> ScheduleComposedAsync(ComposeMessageRequest request, DateTimeOffset sendAt, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AutomationLogEntry>> GetLogAsync(int take = 100, CancellationToken cancellationToken = default);
    Task ClearLogAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Both processing methods take their input per call, a batch of new mails or an optional
    /// instant, and return an int.
    /// </summary>
    Task<int> ProcessNewMailAsync(IReadOnlyList<NewMailInfo> mails, CancellationToken cancellationToken = default);
    Task<int> RunDueScheduledAsync(DateTimeOffset? now = null, CancellationToken cancellationToken = default);
}

/// <summary>Schreibt den Text eines KI-Entwurfs für eine Regel; null, wenn kein echter Vorschlag entsteht.</summary>
public interface IAutomationAiDrafts
{
    /// <summary>
    /// Callers must handle a null result.
    /// </summary>
    Task<string?> WriteAsync(NewMailInfo mail, string instruction, CancellationToken cancellationToken = default);
}
