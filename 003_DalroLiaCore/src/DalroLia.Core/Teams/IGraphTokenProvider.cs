using DalroLia.Core.Email;

namespace DalroLia.Core.Teams;

/// <summary>Zugriffstoken für Microsoft Graph zu den Zugangsdaten eines Mailkontos.</summary>
public interface IGraphTokenProvider
{
    Task<string> GetGraphTokenAsync(
        EmailAccountCredentials credentials,
        IReadOnlyList<string> scopes,
        bool interactiveIfNeeded,
        CancellationToken cancellationToken = default);
}
