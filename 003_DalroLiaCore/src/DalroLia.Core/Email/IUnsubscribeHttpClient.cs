namespace DalroLia.Core.Email;

/// <summary>HTTP-Seite des One-Click-Abbestellens (RFC 8058).</summary>
public interface IUnsubscribeHttpClient
{
    /// <summary>Sendet den One-Click-POST an <paramref name="url"/>; liefert, ob der Server ihn angenommen hat, und eine Beschreibung.</summary>
    Task<(bool Accepted, string Detail)> PostOneClickAsync(string url, CancellationToken cancellationToken = default);
}
