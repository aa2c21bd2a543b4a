using DalroLia.Core.Email;

namespace DalroLia.Infrastructure.Email;

/// <summary>
/// Erzeugt den MSAL-Anmelder erst beim ersten Token-Abruf für IMAP/SMTP und nicht schon beim Aufbau der
/// Abhängigkeiten (wie <see cref="Teams.LazyGraphTokenProvider"/> für Graph).
/// </summary>
public sealed class LazyEmailOAuthTokenProvider : IEmailOAuthTokenProvider
{
    private readonly Lazy<IEmailOAuthTokenProvider> _inner;

    public LazyEmailOAuthTokenProvider(Func<IEmailOAuthTokenProvider> factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        _inner = new Lazy<IEmailOAuthTokenProvider>(factory, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public Task<string> GetAccessTokenAsync(
        EmailAccountCredentials credentials, bool interactive, CancellationToken cancellationToken = default)
    {
        IEmailOAuthTokenProvider inner;
        try
        {
            inner = _inner.Value;
        }
        catch (Exception ex)
        {
            throw new MailServerException("Microsoft-Anmeldung nicht verfügbar: " + ex.Message, ex);
        }

        return inner.GetAccessTokenAsync(credentials, interactive, cancellationToken);
    }
}
