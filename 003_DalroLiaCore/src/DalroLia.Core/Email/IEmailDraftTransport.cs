namespace DalroLia.Core.Email;

/// <summary>Port: Entwürfe im Entwurfsordner des Servers ablegen und entfernen.</summary>
public interface IEmailDraftTransport
{
    /// <summary>Legt den Entwurf im Entwurfsordner ab; liefert seine Server-UID oder <c>null</c>.</summary>
    Task<string?> AppendDraftAsync(
        EmailAccountCredentials credentials,
        string fromAddress,
        string fromDisplay,
        ComposeMessageRequest draft,
        CancellationToken cancellationToken = default);

    Task DeleteDraftsAsync(
        EmailAccountCredentials credentials,
        IReadOnlyList<string> serverUids,
        CancellationToken cancellationToken = default);
}
