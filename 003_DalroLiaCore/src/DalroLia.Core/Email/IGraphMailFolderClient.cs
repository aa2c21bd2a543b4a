namespace DalroLia.Core.Email;

/// <summary>Ordnerpflege über Microsoft Graph (Microsoft-Konten).</summary>
public interface IGraphMailFolderClient
{
    /// <summary>Ob Graph für dieses Konto Ordner verwalten darf (Token mit Mail-Schreibrecht).</summary>
    Task<bool> CanManageAsync(EmailAccountCredentials credentials, CancellationToken cancellationToken = default);

    Task CreateAsync(EmailAccountCredentials credentials, string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// Rename and delete find the folder by display name, not by id. Create takes only the new
    /// name.
    /// </summary>
    Task RenameAsync(EmailAccountCredentials credentials, string displayName, string newName, CancellationToken cancellationToken = default);

    Task DeleteAsync(EmailAccountCredentials credentials, string displayName, CancellationToken cancellationToken = default);
}
