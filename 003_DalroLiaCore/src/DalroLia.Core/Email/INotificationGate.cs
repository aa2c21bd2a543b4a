/*
 * Contract that filters notifications: mail and Teams batches go in as lists and come back as the
 * lists to notify, while WhatsApp is judged one title and body at a time.
 */
using DalroLia.Core.Teams;

namespace DalroLia.Core.Email;

/// <summary>Filtert Benachrichtigungen (Ruhezeiten, nur VIP, gesperrte Absender).</summary>
public interface INotificationGate
{
    Task<IReadOnlyList<NewMailInfo>> FilterMailAsync(IReadOnlyList<NewMailInfo> mails, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TeamsNewMessage>> FilterTeamsAsync(IReadOnlyList<TeamsNewMessage> messages, CancellationToken cancellationToken = default);

    Task<bool> AllowWhatsAppAsync(string title, string body, CancellationToken cancellationToken = default);
}
