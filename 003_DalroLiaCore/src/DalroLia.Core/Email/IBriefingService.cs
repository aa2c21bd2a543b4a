namespace DalroLia.Core.Email;

/// <summary>Tagesüberblick der Heute-Seite.</summary>
public interface IBriefingService
{
    Task<IReadOnlyList<BriefingLine>> LoadAsync(DateTimeOffset now, CancellationToken cancellationToken = default);

    /// <summary>True beim ersten Aufruf eines Tages (merkt sich den Tag); danach false bis morgen.</summary>
    Task<bool> ConsumeFirstLaunchAsync(DateTimeOffset now, CancellationToken cancellationToken = default);

    Task MarkHeldShownAsync(CancellationToken cancellationToken = default);
}
