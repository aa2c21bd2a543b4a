namespace DalroLia.Core.Bulk;

/// <summary>Stand einer Serienmail.</summary>
public enum BulkCampaignStatus
{
    Draft,
    Scheduled,
    Running,
    Paused,
    Completed,
    Cancelled,
}

/// <summary>Stand eines Empfängers einer Serienmail.</summary>
public enum BulkRecipientStatus
{
    Pending,
    Sent,
    Failed,
    Skipped,
}

/// <summary>Versandtempo: Mails pro Minute, begrenzt, damit das Konto nicht gesperrt wird.</summary>
public static class BulkRates
{
    public const int MinPerMinute = 1;
    public const int MaxPerMinute = 60;

    public static int Clamp(int perMinute) => Math.Clamp(perMinute, MinPerMinute, MaxPerMinute);

    /// <summary>Dauer für die noch offenen Empfänger beim gewählten Tempo.</summary>
    public static TimeSpan EstimateRemaining(int pending, int perMinute) =>
        pending <= 0 ? TimeSpan.Zero : TimeSpan.FromMinutes(pending / (double)Clamp(perMinute));
}

/// <summary>Eine eingelesene Tabelle: Kopfzeile und Zeilen, jede Zeile so lang wie die Kopfzeile.</summary>
public sealed record ImportedTable(IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<string>> Rows);

/// <summary>Serienmails: anlegen, testen, planen, senden, pausieren, abbrechen, Fehlgeschlagene erneut senden.</summary>
public interface IBulkMailService
{
    /// <summary>Eine Kampagne hat sich geändert (Stand oder Fortschritt).</summary>
    event Action<Guid>? Changed;

    Task<IReadOnlyList<BulkCampaignInfo>> ListAsync(CancellationToken cancellationToken = default);
    Task<BulkCampaignInfo?> GetAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BulkRecipientInfo>> GetRecipientsAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Legt die Kampagne als Entwurf an.</summary>
    Task<Guid> CreateAsync(BulkCampaignDraft draft, IReadOnlyList<PlannedRecipient> recipients, CancellationToken cancellationToken = default);

    /// <summary>Bereitet das Konto auf den Versand vor (bei Microsoft 365 etwa die Freigabe).</summary>
    Task PrepareAccountAsync(Guid accountId, CancellationToken cancellationToken = default);

    /// <summary>Sendet die erste Zeile als Testmail an <paramref name="address"/>.</summary>
    Task SendTestAsync(Guid id, string address, CancellationToken cancellationToken = default);

    Task ScheduleAsync(Guid id, DateTimeOffset startAt, CancellationToken cancellationToken = default);
    Task StartAsync(Guid id, CancellationToken cancellationToken = default);
    Task PauseAsync(Guid id, CancellationToken cancellationToken = default);
    Task CancelAsync(Guid id, CancellationToken cancellationToken = default);
    Task RetryFailedAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Löscht die Kampagne; eine laufende nicht (<see cref="InvalidOperationException"/>).</summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Nach einem Neustart: unterbrochene Läufe wieder aufnehmen.</summary>
    Task RecoverAsync(CancellationToken cancellationToken = default);

    /// <summary>Die Versandschleife: arbeitet laufende und fällige geplante Kampagnen ab, bis abgebrochen wird.</summary>
    Task RunAsync(CancellationToken cancellationToken);
}
