namespace DalroLia.Core.Email;

/// <summary>Port: Versand (SMTP).</summary>
public interface IEmailTransport
{
    /// <summary>Versendet die Nachricht; liefert ihre Message-Id.</summary>
    Task<string> SendAsync(
        EmailAccountCredentials credentials,
        string fromAddress,
        string fromDisplay,
        ComposeMessageRequest request,
        string effectiveBcc,
        CancellationToken cancellationToken = default);
}
