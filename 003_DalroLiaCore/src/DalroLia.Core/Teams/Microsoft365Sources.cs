using DalroLia.Core.Email;

namespace DalroLia.Core.Teams;

/// <summary>Die Microsoft-365-Konten, unter denen Teams laufen kann.</summary>
public interface IMicrosoft365AccountSource
{
    Task<IReadOnlyList<TeamsM365Account>> ListAsync(CancellationToken cancellationToken = default);
}

/// <summary>Die Zugangsdaten hinter einem Microsoft-365-Konto; null, wenn keine gespeichert sind.</summary>
public interface IMicrosoft365CredentialSource
{
    Task<EmailAccountCredentials?> GetCredentialsAsync(TeamsM365Account account, CancellationToken cancellationToken = default);
}
