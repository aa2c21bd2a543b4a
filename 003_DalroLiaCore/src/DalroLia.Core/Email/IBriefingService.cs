namespace DalroLia.Core.Email;

/// <summary>Tagesüberblick der Heute-Seite.</summary>
public interface IBriefingService
{
    Task<IReadOnlyList<BriefingLine>> LoadAsync(DateTimeOffset now, CancellationToken cancellationToken = default);

    Task MarkHeldShownAsync(CancellationToken cancellationToken = default);
}
